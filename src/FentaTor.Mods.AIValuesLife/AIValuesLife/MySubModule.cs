/*
 * Adds a campaign behavior that, in battles fought without the player's party, may make a badly
 * outnumbered defending side surrender as the battle starts, and may kill party-leading heroes
 * when it ends. On MapEventStarted the surrender roll runs at once and its result is stored in a
 * MapEventInfo in a list that is saved with the campaign. On MapEventEnded the matching record is
 * looked up. If no surrender was recorded, each party on both sides gets a death roll based on its
 * leader's valor and the troop ratio, and then the record is removed. MakeDead kills the hero and
 * tidies party, captivity, companion and clan-leader state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;

namespace AIValuesLife
{
    public class MySubModule : MBSubModuleBase
    {

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            base.OnGameStart(game, gameStarterObject);

            // The behavior is registered only for campaign games, so the cast to
            // CampaignGameStarter is expected to succeed here.
            if (game.GameType is Campaign)
            {
                CampaignGameStarter cgs = gameStarterObject as CampaignGameStarter;
                LoadCampaignBehaviors(cgs);
            }
        }
       

        private void LoadCampaignBehaviors(CampaignGameStarter cgs)
        {
            cgs.AddBehavior(new MapEventBehavior());
        }
    }

    internal class MapEventBehavior : CampaignBehaviorBase
    {

        [SaveableField(1)]
        private List<MapEventInfo> mapEvents = new List<MapEventInfo>();

        public override void RegisterEvents()
        {
            // A battle is tracked only if it has a real battle type, is not already in the list
            // (matched by Id), and neither of the two initiating parties is the player's. The
            // surrender decision is made now, before any fighting.
            CampaignEvents.MapEventStarted.AddNonSerializedListener(this, (mapEvent, attackerParty, defenderParty) =>
            {
                if (mapEvent.EventType != MapEvent.BattleTypes.None 
                    && !mapEvents.Any(x => x.MapEvent.Id == mapEvent.Id)
                    && attackerParty != PartyBase.MainParty && defenderParty != PartyBase.MainParty)
                {
                    var mapEventInfo = new MapEventInfo(mapEvent, AIEvaluateSurrender(mapEvent));
                    mapEvents.Add(mapEventInfo);
                }
            });

            CampaignEvents.MapEventEnded.AddNonSerializedListener(this, (mapEvent) =>
            {
                // Finds the record for this battle by Id. If none is found, surrendered stays
                // false and indexToRemove stays -1.
                bool surrendered = false;
                MapEventInfo mapEventInfo = null;
                int indexToRemove = -1;

                if (mapEvents != null)
                {
                    for (int i = 0; i < mapEvents.Count; i++)
                    {
                        mapEventInfo = mapEvents[i];
                        if (mapEvent.Id == mapEventInfo.MapEvent.Id)
                        {
                            indexToRemove = i;
                            surrendered = mapEventInfo.Surrendered;
                            break;
                        }
                    }

                    // This also runs for battles that were never tracked, such as ones involving
                    // the player. In those, every party except the main party still gets a death
                    // roll. Defenders are marked with true and attackers with false, which sets
                    // their starting risk.
                    if (!surrendered && mapEvent.EventType != MapEvent.BattleTypes.None)
                    {
                        IReadOnlyCollection<PartyBase> defenderSideParties = mapEvent.DefenderSide.Parties;
                        for (int i = 0; i < defenderSideParties.Count; ++i)
                        {
                            AIEvaluateDeathInBattle(defenderSideParties.ElementAt(i),
                                mapEvent, true);
                        }

                        IReadOnlyCollection<PartyBase> attackerSideParties = mapEvent.AttackerSide.Parties;
                        for (int i = 0; i < attackerSideParties.Count; ++i)
                        {
                            AIEvaluateDeathInBattle(attackerSideParties.ElementAt(i),
                                mapEvent, false);
                        }
                    }

                    // Removing the record after the rolls keeps the list from growing with
                    // finished battles.
                    if (indexToRemove != -1)
                    {
                        mapEvents.RemoveAt(indexToRemove);
                    }
                }
                else
                {
                    // If the list was left null, for example after a failed load in SyncData, a
                    // fresh empty list replaces it and this battle's end is otherwise ignored.
                    mapEvents = new List<MapEventInfo>();
                }
            });
        }

        private void AIEvaluateDeathInBattle(PartyBase partyBase, MapEvent mapEvent, bool isDefender)
        {
            if (partyBase == null || partyBase == PartyBase.MainParty)
            {
                return;
            }

            Hero hero = partyBase.LeaderHero;

            if (hero == null)
            {
                return;
            }

            // Lower means more danger, and death is possible only below zero. Defenders start at 0
            // and attackers at 1. Positive valor lowers the level by one and negative valor raises
            // it by one.
            int riskLevel = isDefender ? 0 : 1;

            if (hero.GetTraitLevel(DefaultTraits.Valor) > 0)
            {
                riskLevel--;
            }
            else if (hero.GetTraitLevel(DefaultTraits.Valor) < 0)
            {
                riskLevel++;
            }
            
            MapEventSide defenderMapSide = mapEvent.DefenderSide;
            MapEventSide attackerMapSide = mapEvent.AttackerSide;
            if (defenderMapSide == null || attackerMapSide == null)
            {
                return;
            }
            
            var defenderMapTroops = defenderMapSide.TroopCount;
            var attackerMapTroops = attackerMapSide.TroopCount;

            // Less troops among the defender
            if (isDefender)
            {
                // Integer division sets the threshold. With 100 attackers it is (100/3)*2 = 66, so
                // fewer than 66 defenders counts as outnumbered. With fewer than 3 troops the
                // threshold is 0, so no side can count as outnumbered. Example: a valorous
                // defender with 50 troops against 100 attackers ends at 0-1-1 = -2.
                if (defenderMapTroops < (attackerMapTroops / 3) * 2)
                {
                    riskLevel--;
                }
                else if (attackerMapTroops < (defenderMapTroops / 3) * 2)
                {
                    riskLevel++;
                }
            }
            // Less troops among the attacker
            else
            {
                // Same test as above with the roles swapped. An attacker needs both positive valor
                // and fewer troops (1-1-1 = -1) to be at risk.
                if (attackerMapTroops < (defenderMapTroops / 3) * 2)
                {
                    riskLevel--;
                }
                else if (defenderMapTroops < (attackerMapTroops / 3) * 2)
                {
                    riskLevel++;
                }
            }

            // Higher risk of death in battle
            if (riskLevel < 0 && MBRandom.RandomFloat < .1f)
            {
                // The hero dies with party disbanding allowed, before the notification is built.
                MakeDead(hero, true);
               
                string leaderName;
                if (isDefender)
                {
                    // The opponent's name is its leader hero's name, or the leader party's name if
                    // it has no hero, or "NULL" if there is no leader party.
                    leaderName = ((attackerMapSide.LeaderParty != null) ? 
                        (((attackerMapSide.LeaderParty.LeaderHero != null) 
                            ? attackerMapSide.LeaderParty.LeaderHero.Name : 
                            attackerMapSide.LeaderParty.Name).ToString())
                        : "NULL");
                }
                else
                {
                    leaderName = ((defenderMapSide.LeaderParty != null) ? 
                        (((defenderMapSide.LeaderParty.LeaderHero != null) 
                            ? defenderMapSide.LeaderParty.LeaderHero.Name : 
                            defenderMapSide.LeaderParty.Name).ToString())
                        : "NULL");

                }
                
                MessageHelper.DisplayNotification(string.Concat(hero.Name?.ToString(), " was killed in battle against the army of ", leaderName));
            }

        }

        private bool AIEvaluateSurrender(MapEvent mapEvent)
        {
            MapEventSide defenderSide = mapEvent.DefenderSide;
            if (defenderSide == null)
            {
                return false;
            }

            PartyBase partyBase = defenderSide.LeaderParty;

            if (partyBase == null)
            {
                return false;
            }

            Hero hero = partyBase.LeaderHero;

            if (hero == null)
            {
                return false;
            }

            MapEventSide attackerSide = mapEvent.AttackerSide;
            if (attackerSide == null)
            {
                return false;
            }

            // Here the level is a divisor for the attacker's troop count. With 90 attackers, a
            // cowardly leader (1) surrenders below 90, a neutral one (2) below 45, and a valorous
            // one (3) below 30, each with a 40% chance. The level stays between 1 and 3, so it is
            // never zero.
            int riskLevel = 2;

            if (hero.GetTraitLevel(DefaultTraits.Valor) < 0)
            {
                riskLevel--;
            }
            else if (hero.GetTraitLevel(DefaultTraits.Valor) > 0)
            {
                riskLevel++;
            }

            // Higher risk of surrender if defender has less troops
            if (defenderSide.TroopCount < attackerSide.TroopCount / riskLevel && MBRandom.RandomFloat < .4f)
            {
                var leaderParty = attackerSide.LeaderParty;
                MessageHelper.DisplayNotification(
                    string.Concat(
                        hero.Name.ToString(), 
                        " surrendered to ", 
                        (leaderParty == null) ? "Null" : leaderParty.Name.ToString())
                );
                    
                // Returning true stores the surrender, so the end-of-battle handler skips death
                // rolls for this battle.
                defenderSide.Surrender();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Puts a hero into the dead state and updates the objects that refer to it.
        /// disbandVictimParty decides whether a party left without a hero leader may be disbanded.
        /// </summary>
        private static void MakeDead(Hero victim, bool disbandVictimParty)
        {
            victim.ChangeState(Hero.CharacterStates.Dead);

            // The party is kept in a local so it can still be used for the leader handover and
            // roster removal below.
            MobileParty partyBelongedTo = victim.PartyBelongedTo;
            victim.DeathDay = CampaignTime.Now;
            if (victim.Spouse != null)
            {
                victim.Spouse = null;
            }

            if (victim.PartyBelongedToAsPrisoner != null)
            {
                TaleWorlds.CampaignSystem.Actions.EndCaptivityAction.ApplyByDeath(victim);
            }

            if (victim.PartyBelongedTo != null)
            {
                // If the victim led the party, the first other hero in the member roster takes
                // over.
                if (partyBelongedTo.LeaderHero == victim)
                {
                    bool newLeaderFound = false;
                    foreach (TroopRosterElement troopRosterElement in partyBelongedTo.MemberRoster)
                    {
                        if (troopRosterElement.Character.IsHero && troopRosterElement.Character != victim.CharacterObject)
                        {
                            partyBelongedTo.ChangePartyLeader(troopRosterElement.Character, true);
                            newLeaderFound = true;
                            break;
                        }
                    }

                    // The party is disbanded only if disbanding is allowed, it is not a caravan,
                    // it is still active, and either no successor was found or the victim is the
                    // player's hero.
                    if ((!newLeaderFound || victim == Hero.MainHero) && disbandVictimParty && !partyBelongedTo.IsCaravan &&
                        partyBelongedTo.IsActive)
                    {
                        TaleWorlds.CampaignSystem.Actions.DisbandPartyAction.ApplyDisband(partyBelongedTo);
                    }
                }

                // Takes one copy of the victim out of the roster. A party left with no members is
                // removed.
                partyBelongedTo.AddElementToMemberRoster(victim.CharacterObject, -1, false);
                if (partyBelongedTo.IsActive && partyBelongedTo.MemberRoster.TotalManCount == 0)
                {
                    partyBelongedTo.RemoveParty();
                }
            }
            else if (victim.IsHumanPlayerCharacter && !MobileParty.MainParty.IsActive)
            {
                MobileParty.MainParty.RemoveParty();
            }

            if (victim.CompanionOf != null)
            {
                TaleWorlds.CampaignSystem.Actions.RemoveCompanionAction.ApplyByDeath(victim.CompanionOf, victim);
            }

            // For a minor faction whose leader died, the first other male hero in the clan becomes
            // leader. If there is none, leadership is left unchanged.
            if (victim.IsMinorFactionHero && victim.Clan.Leader == victim)
            {
                foreach (Hero hero in victim.Clan.Heroes)
                {
                    if (hero != victim && !hero.IsFemale)
                    {
                        victim.Clan.SetLeader(hero);
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Any exception during save or load is swallowed. The end-of-battle handler copes with a
        /// null list.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            try
            {
                dataStore.SyncData("mapEvents", ref mapEvents);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Saved with class id 1, matching the registration in MySaveDefiner. Both the surrender flag
    /// and the MapEvent reference are persisted.
    /// </summary>
    [SaveableClass(1)]
    internal class MapEventInfo
    {
        internal MapEventInfo(MapEvent mapEvent, bool surrendered)
        {
            Surrendered = surrendered;
            MapEvent = mapEvent;
        }

        [SaveableProperty(1)]
        internal bool Surrendered { get; set; }
        [SaveableProperty(2)]
        internal MapEvent MapEvent { get; set; }
    }

    /// <summary>
    /// Registers MapEventInfo and List&lt;MapEventInfo&gt; with the save system so that the
    /// behavior's saved field can be written and read.
    /// </summary>
    public class MySaveDefiner : SaveableTypeDefiner
    {

        public MySaveDefiner() : base(-528932741)
        {
        }

        protected override void DefineClassTypes()
        {
            AddClassDefinition(typeof(MapEventInfo), 1);
        }

        protected override void DefineContainerDefinitions()
        {
            ConstructContainerDefinition(typeof(List<MapEventInfo>));
        }

    }

       internal static class MessageHelper
        {

            /// <summary>
            /// Shows the text as a quick on-screen notification rather than a log line.
            /// </summary>
            internal static void DisplayNotification(string msg)
            {
                InformationManager.AddQuickInformation(new TextObject(msg, null), 0, null, "");
            }


            /// <summary>
            /// Writes the text to the message log with the default color.
            /// </summary>
            internal static void DisplayMessage(string msg)
            {
                InformationManager.DisplayMessage(new InformationMessage(msg));
            }


            internal static void DisplayMessage(string msg, Color color)
            {
                InformationManager.DisplayMessage(new InformationMessage(msg, color));
            }

        }


}
