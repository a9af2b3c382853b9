/*
 * Loads the mod named in SubModule.xml next to the executable and starts a campaign so the mod can
 * add its behaviors. It then plays one battle for each command-line argument. For each battle it
 * builds both lords, starts the battle, saves and reloads the campaign, and only then ends the
 * battle. Any decision a behavior takes at battle start must therefore survive the reload. The
 * fate of both lords and whether the defenders surrendered are printed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

public static class Program
{
    public static int Main(string[] args)
    {
        MBSubModuleBase module = LoadModule();
        CampaignGameStarter starter = StartCampaign(module);
        for (int n = 1; n <= args.Length; n++)
        {
            // Expects four integers separated by '/' or ':', as in "300/0:100/1", giving attacker
            // troops, attacker valor, defender troops and defender valor; any other input throws
            // from int.Parse or from the indexing below.
            int[] sides = args[n - 1].Split('/', ':').Select(int.Parse).ToArray();
            Hero attacker = Lord("Attacker " + n, sides[0], sides[1]);
            Hero defender = Lord("Defender " + n, sides[2], sides[3]);
            MapEvent mapEvent = StartBattle(attacker.PartyBelongedTo, defender.PartyBelongedTo);
            // Starting a new campaign replaces the static event objects, so from here on only the
            // reloaded behaviors hear MapEventEnded.
            starter = SaveAndLoad(module, starter);
            CampaignEvents.MapEventEnded.Invoke(mapEvent);
            Console.WriteLine($"Battle {n}: {attacker.Name} {Fate(attacker)}, {defender.Name} {Fate(defender)}, " +
                (mapEvent.DefenderSide.IsSurrendered ? "defenders surrendered" : "defenders fought"));
        }
        return 0;
    }

    private static string Fate(Hero hero) => hero.HeroState == Hero.CharacterStates.Dead ? "dead" : "alive";

    public static MBSubModuleBase LoadModule()
    {
        // Only the first SubModule entry is read.
        XElement subModule = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "SubModule.xml")).Root.Element("SubModules").Element("SubModule");
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, subModule.Element("DLLName").Attribute("value").Value));
        return (MBSubModuleBase)assembly.CreateInstance(subModule.Element("SubModuleClassType").Attribute("value").Value);
    }

    public static CampaignGameStarter StartCampaign(MBSubModuleBase module)
    {
        var starter = new CampaignGameStarter();
        module.OnGameStart(new Game { GameType = new Campaign() }, starter);
        return starter;
    }

    public static Hero Lord(string name, int troops, int valor)
    {
        var hero = new Hero(name);
        hero.SetTraitLevel(DefaultTraits.Valor, valor);
        var party = new MobileParty(hero.Name);
        party.AddElementToMemberRoster(hero.CharacterObject, 1, false);
        // The troop count includes the hero, so troops 1 adds a zero entry that the roster drops
        // at once.
        party.AddElementToMemberRoster(new CharacterObject(), troops - 1, false);
        party.ChangePartyLeader(hero.CharacterObject, false);
        return hero;
    }

    public static MapEvent StartBattle(MobileParty attacker, MobileParty defender, MapEvent.BattleTypes type = MapEvent.BattleTypes.FieldBattle)
    {
        var mapEvent = new MapEvent(type, attacker.Party, defender.Party);
        CampaignEvents.MapEventStarted.Invoke(mapEvent, attacker.Party, defender.Party);
        return mapEvent;
    }

    public static CampaignGameStarter SaveAndLoad(MBSubModuleBase module, CampaignGameStarter starter)
    {
        var store = new CampaignBehaviorDataStore(module.GetType().Assembly) { IsSaving = true };
        starter.CampaignBehaviors.ForEach(behavior => behavior.SyncData(store));
        store.IsSaving = false;
        CampaignGameStarter loaded = StartCampaign(module);
        loaded.CampaignBehaviors.ForEach(behavior => behavior.SyncData(store));
        return loaded;
    }
}
