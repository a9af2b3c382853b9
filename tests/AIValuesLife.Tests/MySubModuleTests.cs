/*
 * Checks the mod's battle behavior through the Program helpers. The tests cover who surrenders,
 * which lord dies, and what happens to a dead lord's ties and party. They also check that a
 * surrender decided at battle start outlives a save and load. Each test gets a fresh campaign,
 * with console output captured and the random roll pinned. Tests run one at a time because the
 * console, MBRandom, the campaign events and the main party are all static.
 */
using System;
using System.IO;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIValuesLife.Tests
{
    public class MySubModuleTests
    {
        private readonly StringWriter notifications = new StringWriter();
        private readonly MBSubModuleBase module = Program.LoadModule();
        private readonly CampaignGameStarter starter;

        public MySubModuleTests()
        {
            Console.SetOut(notifications);
            // Every MBRandom roll returns .05 unless a test swaps in another value; at .05 a
            // 100-man, valor 0 defender facing 300 surrenders, but at .4 he does not.
            MBRandom.Random = new FixedRandom(.05);
            starter = Program.StartCampaign(module);
        }

        private class FixedRandom : Random
        {
            private readonly double value;

            public FixedRandom(double value) => this.value = value;

            /// <summary>
            /// MBRandom.RandomFloat reads NextDouble, so this fixes every float roll.
            /// </summary>
            public override double NextDouble() => value;
        }

        private static MapEvent Fight(Hero attacker, Hero defender, MapEvent.BattleTypes type = MapEvent.BattleTypes.FieldBattle)
        {
            MapEvent mapEvent = Program.StartBattle(attacker.PartyBelongedTo, defender.PartyBelongedTo, type);
            CampaignEvents.MapEventEnded.Invoke(mapEvent);
            return mapEvent;
        }

        [Fact]
        public void ModuleAddsItsBehaviorToACampaignOnly()
        {
            var other = new CampaignGameStarter();
            // The GameType is left null, and the module must add nothing for such a game.
            module.OnGameStart(new Game(), other);

            Assert.Equal("MapEventBehavior", Assert.Single(starter.CampaignBehaviors).GetType().Name);
            Assert.Empty(other.CampaignBehaviors);
        }

        [Fact]
        public void OutnumberedDefenderSurrendersAndABraveOneIsKilled()
        {
            Hero coward = Program.Lord("Coward", 100, 0);
            Hero brave = Program.Lord("Brave", 150, 1);

            Assert.True(Fight(Program.Lord("Attacker", 300, 0), coward).DefenderSide.IsSurrendered);
            // Facing the same 300 attackers, 150 defenders with valor 1 do not surrender, and at
            // roll .05 their lord dies instead.
            Assert.False(Fight(Program.Lord("Attacker", 300, 0), brave).DefenderSide.IsSurrendered);
            Assert.Equal(Hero.CharacterStates.Active, coward.HeroState);
            Assert.Equal(Hero.CharacterStates.Dead, brave.HeroState);
            Assert.Equal("Coward surrendered to Attacker\nBrave was killed in battle against the army of Attacker\n", notifications.ToString());
        }

        /// <summary>
        /// Every row faces 300 attackers: valor -1 still surrenders with 299 men at roll .3, valor
        /// 0 holds with 150, and valor 1 holds even with 100; valor 0 with 100 men, which
        /// surrenders at .05, holds at roll .4.
        /// </summary>
        [Theory]
        [InlineData(-1, 299, .3, true)]
        [InlineData(0, 150, .3, false)]
        [InlineData(1, 100, .3, false)]
        [InlineData(0, 100, .4, false)]
        public void ValorMovesTheSurrenderThreshold(int valor, int defenders, double random, bool surrenders)
        {
            MBRandom.Random = new FixedRandom(random);

            Assert.Equal(surrenders, Fight(Program.Lord("A", 300, 0), Program.Lord("D", defenders, valor)).DefenderSide.IsSurrendered);
        }

        [Fact]
        public void NoSurrenderInThePlayersBattlesNoPlayerDeathAndNothingInABattleOfTypeNone()
        {
            Hero player = Program.Lord("Player", 300, 0);
            Hero defender = Program.Lord("D", 50, 1);
            MobileParty.MainParty = player.PartyBelongedTo;

            // The player attacks, and the defender does not surrender although 50 valor 0 men face
            // 300.
            Assert.False(Fight(player, Program.Lord("D", 50, 0)).DefenderSide.IsSurrendered);
            // In a battle of type None, a valor 1 lord with 50 men neither surrenders nor dies.
            Assert.False(Fight(Program.Lord("A", 300, 0), defender, MapEvent.BattleTypes.None).DefenderSide.IsSurrendered);
            // The player defends against 900 and is still not killed.
            Assert.False(Fight(Program.Lord("A", 900, 0), player).DefenderSide.IsSurrendered);
            Assert.All(new[] { defender, player }, hero => Assert.Equal(Hero.CharacterStates.Active, hero.HeroState));
        }

        /// <summary>
        /// With the roll at .05, a valor 1 attacker outnumbered two to one dies, and a valor 1
        /// defender dies at even numbers or when outnumbered two to one; lords of valor 0 or below
        /// live in every row.
        /// </summary>
        [Theory]
        [InlineData(100, 1, 200, 0, true, false)]
        [InlineData(100, 0, 200, 1, false, false)]
        [InlineData(100, 1, 100, 1, false, true)]
        [InlineData(100, 0, 100, -1, false, false)]
        [InlineData(300, 1, 150, 1, false, true)]
        public void ValorAndTroopRatioSetTheRiskOfDeath(int attackers, int attackerValor, int defenders, int defenderValor, bool attackerDies, bool defenderDies)
        {
            Hero attacker = Program.Lord("A", attackers, attackerValor);
            Hero defender = Program.Lord("D", defenders, defenderValor);

            Fight(attacker, defender);
            Assert.Equal(attackerDies, attacker.HeroState == Hero.CharacterStates.Dead);
            Assert.Equal(defenderDies, defender.HeroState == Hero.CharacterStates.Dead);
        }

        [Fact]
        public void APartyWithoutALeaderHeroIsPassedOver()
        {
            // The bandits have men but no leader hero, since ChangePartyLeader is never called;
            // the valor 1 attacker, outnumbered two to one, still dies, and the message names the
            // party.
            var bandits = new MobileParty(new TextObject("Bandits"));
            bandits.AddElementToMemberRoster(new CharacterObject(), 200, false);

            CampaignEvents.MapEventEnded.Invoke(Program.StartBattle(Program.Lord("Attacker", 100, 1).PartyBelongedTo, bandits));
            Assert.Equal("Attacker was killed in battle against the army of Bandits\n", notifications.ToString());
        }

        [Fact]
        public void AKilledLeaderLosesHisTiesAndHisPartyPassesToAnotherHeroOrIsDisbandedUnlessACaravanAndIsRemovedWhenEmpty()
        {
            CampaignTime.Now = new CampaignTime { ToDays = 40 };
            Hero chief = Program.Lord("Chief", 150, 1);
            var son = new Hero("Son");
            // The son, not the daughter listed before him, must succeed; he is also the only other
            // hero in the chief's party.
            var clan = new Clan { Heroes = { chief, new Hero("Daughter") { IsFemale = true }, son } };
            clan.SetLeader(chief);
            chief.Clan = chief.CompanionOf = clan;
            chief.IsMinorFactionHero = true;
            chief.Spouse = new Hero("Wife");
            chief.PartyBelongedToAsPrisoner = new MobileParty(null).Party;
            MobileParty party = chief.PartyBelongedTo;
            // This brings the party to 151 men, so the expected 150 afterward shows the dead chief
            // removed from the roster.
            party.AddElementToMemberRoster(son.CharacterObject, 1, false);
            Hero trader = Program.Lord("Trader", 150, 1);
            MobileParty caravan = trader.PartyBelongedTo;
            // A caravan whose leader dies is neither disbanded nor removed, even though no other
            // hero is in it.
            caravan.IsCaravan = true;
            // In a one-man party the lord's death leaves it empty, so it must be disbanded and
            // removed.
            Hero alone = Program.Lord("Alone", 1, 1);
            MobileParty empty = alone.PartyBelongedTo;

            Fight(Program.Lord("A", 300, 0), chief);
            Fight(Program.Lord("A", 300, 0), trader);
            Fight(alone, Program.Lord("D", 300, 0));
            Assert.Equal(40, chief.DeathDay.ToDays);
            Assert.All(new object[] { chief.Spouse, chief.PartyBelongedToAsPrisoner, chief.CompanionOf }, Assert.Null);
            Assert.Same(son, clan.Leader);
            Assert.Same(son, party.LeaderHero);
            Assert.Equal(150, party.MemberRoster.TotalManCount);
            Assert.Equal(new[] { false, false, true }, new[] { party.IsDisbanding, caravan.IsDisbanding, empty.IsDisbanding });
            Assert.Equal(new[] { true, true, false }, new[] { party.IsActive, caravan.IsActive, empty.IsActive });
        }

        [Fact]
        public void ASurrenderSurvivesASaveAndLoad()
        {
            // At roll .05, 50 valor 1 men facing 300 surrender and 150 do not; both battles start
            // before the save, so the choice is made by behaviors that are then replaced.
            Hero surrendered = Program.Lord("Surrendered", 50, 1);
            Hero fought = Program.Lord("Fought", 150, 1);
            MapEvent first = Program.StartBattle(Program.Lord("A", 300, 0).PartyBelongedTo, surrendered.PartyBelongedTo);
            MapEvent second = Program.StartBattle(Program.Lord("A", 300, 0).PartyBelongedTo, fought.PartyBelongedTo);

            // The returned starter is not needed, because its behaviors already listen on the new
            // event objects.
            Program.SaveAndLoad(module, starter);
            CampaignEvents.MapEventEnded.Invoke(first);
            CampaignEvents.MapEventEnded.Invoke(second);
            Assert.Equal(Hero.CharacterStates.Active, surrendered.HeroState);
            Assert.Equal(Hero.CharacterStates.Dead, fought.HeroState);
        }
    }
}
