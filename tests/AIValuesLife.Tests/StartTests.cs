using System;
using System.IO;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIValuesLife.Tests
{
    public class StartTests
    {
        private class CustomBattle : GameType
        {
        }

        [Fact]
        public void ModuleAddsItsBehaviorToACampaignOnly()
        {
            MBSubModuleBase module = Program.LoadModule();

            Assert.Equal("MapEventBehavior", Assert.Single(Program.StartCampaign(module).CampaignBehaviors).GetType().Name);
            var starter = new CampaignGameStarter();
            module.OnGameStart(new Game { GameType = new CustomBattle() }, starter);
            Assert.Empty(starter.CampaignBehaviors);
        }
    }
}
