// Stands in for the TaleWorlds assemblies of Mount & Blade II: Bannerlord.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.SaveSystem;

[assembly: InternalsVisibleTo("Example")]
[assembly: InternalsVisibleTo("AIValuesLife.Tests")]

namespace TaleWorlds.Core
{
    public class Game
    {
        public GameType GameType { get; set; }
    }

    public abstract class GameType
    {
    }

    public interface IGameStarter
    {
    }

    public static class MBRandom
    {
        public static Random Random { get; set; } = new Random();

        public static float RandomFloat => (float)Random.NextDouble();
    }

    public static class InformationManager
    {
        /// <summary>
        /// This stub only writes the message text to the console and ignores the priority,
        /// announcer and sound path, unlike the game, which shows the message in its interface.
        /// </summary>
        public static void AddQuickInformation(TextObject message, int priority, object announcer, string soundEventPath) => Console.WriteLine(message);

        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
    }

    public class InformationMessage
    {
        public InformationMessage(string information) => Information = information;

        /// <summary>
        /// The colour is dropped here, whereas the game draws the message in that colour.
        /// </summary>
        public InformationMessage(string information, Color color) : this(information)
        {
        }

        public string Information { get; }
    }
}

namespace TaleWorlds.Library
{
    public struct Color
    {
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string value;

        /// <summary>
        /// The attributes are ignored here; the game's TextObject fills its text variables from
        /// them.
        /// </summary>
        public TextObject(string value, Dictionary<string, object> attributes = null) => this.value = value;

        public override string ToString() => value;
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }
    }
}

namespace TaleWorlds.SaveSystem
{
    public class SaveableFieldAttribute : Attribute
    {
        /// <summary>
        /// The save ids in these attributes are discarded in this stub, while the game's save
        /// system uses them to identify saved fields and classes.
        /// </summary>
        public SaveableFieldAttribute(int localSaveId)
        {
        }
    }

    public class SaveablePropertyAttribute : Attribute
    {
        public SaveablePropertyAttribute(int localSaveId)
        {
        }
    }

    public class SaveableClassAttribute : Attribute
    {
        public SaveableClassAttribute(int saveId)
        {
        }
    }

    public abstract class SaveableTypeDefiner
    {
        private readonly List<Type> types = new List<Type>();

        protected SaveableTypeDefiner(int saveBaseId)
        {
        }

        protected abstract void DefineClassTypes();

        protected abstract void DefineContainerDefinitions();

        protected void AddClassDefinition(Type type, int saveId) => types.Add(type);

        protected void ConstructContainerDefinition(Type type) => types.Add(type);

        internal List<Type> Define()
        {
            DefineClassTypes();
            DefineContainerDefinitions();
            return types;
        }
    }
}

namespace TaleWorlds.CampaignSystem
{
    public class Campaign : GameType
    {
        public Campaign()
        {
            CampaignEvents.MapEventStarted = new MbEvent<Action<MapEvent, PartyBase, PartyBase>>();
            CampaignEvents.MapEventEnded = new MbEvent<Action<MapEvent>>();
        }
    }

    public class CampaignGameStarter : IGameStarter
    {
        public List<CampaignBehaviorBase> CampaignBehaviors { get; } = new List<CampaignBehaviorBase>();

        public void AddBehavior(CampaignBehaviorBase behavior)
        {
            CampaignBehaviors.Add(behavior);
            behavior.RegisterEvents();
        }
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    public interface IDataStore
    {
        void SyncData<T>(string key, ref T data);
    }

    public class CampaignBehaviorDataStore : IDataStore
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<Type> saveableTypes;

        public CampaignBehaviorDataStore(Assembly module) => saveableTypes = module.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(SaveableTypeDefiner)))
            .SelectMany(type => ((SaveableTypeDefiner)Activator.CreateInstance(type)).Define()).ToList();

        public bool IsSaving { get; set; }

        public void SyncData<T>(string key, ref T data)
        {
            if (IsSaving)
            {
                if (!saveableTypes.Contains(typeof(T)))
                {
                    throw new InvalidOperationException(typeof(T).Name);
                }
                values[key] = data;
            }
            else if (values.TryGetValue(key, out object value))
            {
                data = (T)value;
            }
        }
    }

    public class MbEvent<T> where T : Delegate
    {
        private readonly List<T> listeners = new List<T>();

        /// <summary>
        /// The owner is ignored here; in the game it lets an owner's listeners be cleared later.
        /// </summary>
        public void AddNonSerializedListener(object owner, T action) => listeners.Add(action);

        public void Invoke(params object[] args) => listeners.ForEach(listener => listener.DynamicInvoke(args));
    }

    public static class CampaignEvents
    {
        public static MbEvent<Action<MapEvent, PartyBase, PartyBase>> MapEventStarted { get; internal set; }

        public static MbEvent<Action<MapEvent>> MapEventEnded { get; internal set; }
    }

    public class MapEvent
    {
        public enum BattleTypes
        {
            None,
            FieldBattle
        }

        private static int lastId;

        public MapEvent(BattleTypes eventType, PartyBase attacker, PartyBase defender)
        {
            Id = ++lastId;
            EventType = eventType;
            AttackerSide = new MapEventSide(attacker);
            DefenderSide = new MapEventSide(defender);
        }

        public int Id { get; }

        public BattleTypes EventType { get; }

        public MapEventSide AttackerSide { get; }

        public MapEventSide DefenderSide { get; }
    }

    public class MapEventSide
    {
        public MapEventSide(params PartyBase[] parties) => Parties = parties;

        public IReadOnlyCollection<PartyBase> Parties { get; }

        public PartyBase LeaderParty => Parties.FirstOrDefault();

        public int TroopCount => Parties.Sum(party => party.MobileParty.MemberRoster.TotalManCount);

        public bool IsSurrendered { get; private set; }

        public void Surrender() => IsSurrendered = true;
    }

    public class PartyBase
    {
        public PartyBase(MobileParty mobileParty) => MobileParty = mobileParty;

        public static PartyBase MainParty => MobileParty.MainParty?.Party;

        public MobileParty MobileParty { get; }

        public Hero LeaderHero => MobileParty.LeaderHero;

        public TextObject Name => MobileParty.Name;
    }

    public class MobileParty
    {
        public MobileParty(TextObject name)
        {
            Name = name;
            Party = new PartyBase(this);
        }

        public static MobileParty MainParty { get; set; }

        public TextObject Name { get; }

        public PartyBase Party { get; }

        public Hero LeaderHero { get; private set; }

        public TroopRoster MemberRoster { get; } = new TroopRoster();

        public bool IsCaravan { get; set; }

        public bool IsActive { get; private set; } = true;

        public bool IsDisbanding { get; internal set; }

        public void ChangePartyLeader(CharacterObject newLeader, bool isBesiegerParty) => LeaderHero = newLeader.HeroObject;

        public void AddElementToMemberRoster(CharacterObject element, int numberToAdd, bool insertAtFront)
        {
            TroopRosterElement troop = MemberRoster.Find(x => x.Character == element);
            if (troop == null)
            {
                MemberRoster.Add(troop = new TroopRosterElement { Character = element });
            }
            troop.Number += numberToAdd;
            MemberRoster.RemoveAll(x => x.Number == 0);
            if (element.IsHero)
            {
                element.HeroObject.PartyBelongedTo = numberToAdd > 0 ? this : null;
            }
        }

        public void RemoveParty() => IsActive = false;
    }

    public class TroopRoster : List<TroopRosterElement>
    {
        public int TotalManCount => this.Sum(element => element.Number);
    }

    public class TroopRosterElement
    {
        public CharacterObject Character { get; set; }

        public int Number { get; set; }
    }

    public class CharacterObject
    {
        public Hero HeroObject { get; set; }

        public bool IsHero => HeroObject != null;
    }

    public class Hero
    {
        public enum CharacterStates
        {
            Active,
            Dead
        }

        private readonly Dictionary<TraitObject, int> traitLevels = new Dictionary<TraitObject, int>();

        public Hero(string name)
        {
            Name = new TextObject(name);
            CharacterObject = new CharacterObject { HeroObject = this };
        }

        public static Hero MainHero { get; set; }

        public TextObject Name { get; }

        public CharacterObject CharacterObject { get; }

        public CharacterStates HeroState { get; private set; }

        public CampaignTime DeathDay { get; set; }

        public Hero Spouse { get; set; }

        public MobileParty PartyBelongedTo { get; internal set; }

        public PartyBase PartyBelongedToAsPrisoner { get; set; }

        public bool IsHumanPlayerCharacter => this == MainHero;

        public Clan CompanionOf { get; set; }

        public bool IsMinorFactionHero { get; set; }

        public Clan Clan { get; set; }

        public bool IsFemale { get; set; }

        public int GetTraitLevel(TraitObject trait) => traitLevels.TryGetValue(trait, out int level) ? level : 0;

        public void SetTraitLevel(TraitObject trait, int level) => traitLevels[trait] = level;

        public void ChangeState(CharacterStates newState) => HeroState = newState;
    }

    public class Clan
    {
        public Hero Leader { get; private set; }

        public List<Hero> Heroes { get; } = new List<Hero>();

        public void SetLeader(Hero leader) => Leader = leader;
    }

    public class TraitObject
    {
    }

    public static class DefaultTraits
    {
        public static TraitObject Valor { get; } = new TraitObject();
    }

    public struct CampaignTime
    {
        public static CampaignTime Now { get; set; }

        public double ToDays { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class EndCaptivityAction
    {
        public static void ApplyByDeath(Hero prisoner) => prisoner.PartyBelongedToAsPrisoner = null;
    }

    public static class DisbandPartyAction
    {
        public static void ApplyDisband(MobileParty disbandParty) => disbandParty.IsDisbanding = true;
    }

    public static class RemoveCompanionAction
    {
        public static void ApplyByDeath(Clan clan, Hero companion) => companion.CompanionOf = null;
    }
}
