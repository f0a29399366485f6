/*
 * Runs a computer-controlled team in the classic zeppelin-capture skirmish mode. It catalogues
 * every zeppelin on the map into zeppelin groups, sorts the team's unit groups into main,
 * capturer, guard and support roles, and decides which group attacks or defends which zeppelin.
 * The constructor and AddUnitGroup build the shared lists, and ServerStart then fixes the AI
 * strength, creates capturer groups and seeds priorities. Each ServerUpdate steers capturers on
 * every call; once a countdown runs out it also handles towing units, refills empty capturers,
 * recomputes priorities, issues capture and defense commands, recalls guards and calls in
 * aircraft. Callbacks for captures, towing arrivals and paratrooper landings feed results back
 * into the same lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Kite;
using UnityEngine;

/// <summary>
/// Skirmish AI for one team. Every group it tracks sits in allGroups; the main, capturer and
/// support lists hold subsets of it, while guard groups are kept only in allGroups and are found by
/// scanning it for the Guard type.
/// </summary>
public class ClassicSkirmishAI: SkirmishAI {
    /// <summary>
    /// Master list of every tracked group. GetBestGroupForZeppelin, GetCapturerGroup, GetGuardGroup
    /// and the debug snapshot all scan it in insertion order, so that order decides ties, such as
    /// which infantry-preferring capturer is picked first.
    /// </summary>
    internal ObservableList<GroupInfo> allGroups;
    // Group types are divided into sub lists for easier searching later.
    private List<GroupInfo> mainGroups;
    /// <summary>
    /// Filled only by InitCapturerGroups. These groups are refilled from main groups when empty and
    /// are steered every frame by UpdateCapturerMoveCommands.
    /// </summary>
    private List<GroupInfo> capturerGroups;
    /// <summary>
    /// Filled from Support unit groups in AddUnitGroup; used only to answer
    /// GetSupportGroupToReinforce.
    /// </summary>
    private List<GroupInfo> supportGroups;
    /// <summary>
    /// Static, so the count is shared by every instance of this AI. InitCapturerGroups lowers it to
    /// 2 locally for Easy strength without changing this field.
    /// </summary>
    internal static int numberOfCapturerGroups = 4;
    /// <summary>
    /// One entry per distinct UnitGroup that owns zeppelins. Both sort methods reorder this list in
    /// place on every slow tick, so indexes into it are only meaningful right after a sort.
    /// </summary>
    internal List<ZeppelinGroup> zeppelinGroups = new List<ZeppelinGroup>();
    /// <summary>
    /// Flat list of every zeppelin found at construction. Each entry is also listed in its
    /// ZeppelinGroup's own list.
    /// </summary>
    internal List<ZeppelinInfo> zeppelins = new List<ZeppelinInfo>();
    /// <summary>
    /// Latch set by UpdateZeppelinPriorities once every zeppelin group reports
    /// reinforcementDispensed for this team. It is never cleared again, and from then on capture
    /// priorities are re-rolled on each slow tick.
    /// </summary>
    private bool areAllZeppelinGroupDispensed = false;
    // Update tracking.
    private float timeToNextUpdate = 0f;
    /// <summary>
    /// Value the slow-update countdown is reset to. ServerUpdate subtracts 0.05 per call, so a
    /// value of 1 means roughly twenty calls between slow ticks.
    /// </summary>
    private float updateFrequency = 1f;
    /// <summary>
    /// Maps each paratrooper dropped on behalf of a group to that group. OnParatroopersArrived uses
    /// it to place landing units. Dictionary.Add throws if the same unit is registered twice.
    /// </summary>
    private Dictionary<ServerUnit, GroupInfo> arrivingParachuters = new Dictionary<ServerUnit, GroupInfo>();
    // List of units being towed.
    private List<ServerUnit> towingUnits = new List<ServerUnit>();
    // Maximum distance between a guard group and the zeppelin it guards.
    private const float reactingDefenseThreshold = 1f;
    // Comparers used for sorting.
    private ZeppelinGroupPriorityComparer zeppelinGroupPriorityComparer = new ZeppelinGroupPriorityComparer();
    /// <summary>
    /// Sorts zeppelin groups by descending defensePriority, with the group name as the tiebreak.
    /// </summary>
    private ZeppelinGroupDefensePriorityComparer zeppelinGroupDefensePriorityComparer = new ZeppelinGroupDefensePriorityComparer();
    /// <summary>
    /// Sorts the flat zeppelins list by descending priority, then by descending distanceFromStart.
    /// </summary>
    private ZeppelinPriorityComparer zeppelinPriorityComparer = new ZeppelinPriorityComparer();
    /// <summary>
    /// Orders the zeppelins inside one group by descending distanceFromStart, with the x position
    /// as the tiebreak.
    /// </summary>
    private ZeppelinDistanceComparer zeppelinDistanceComparer = new ZeppelinDistanceComparer();

    /// <summary>
    /// Capacity of the debug snapshot array. UpdateDebugInfo fills at most this many slots.
    /// </summary>
    private const int maxNumberOfGroups = 24;
    /// <summary>
    /// Snapshot read by the debug getters. It only changes when UpdateDebugInfo runs.
    /// </summary>
    private DebugInfo debugInfo = new DebugInfo();

    /// <summary>
    /// Builds the zeppelin catalogue first, then the group lists, then registers the given unit
    /// groups. This order matters because Defender groups are matched to zeppelins by position, and
    /// the group lists must exist before any group is added.
    /// </summary>
    internal ClassicSkirmishAI(TeamId team, List<UnitGroup> unitGroups): base(team) {
        // Sift through active units on the map to add to the zeppelins list.
        for (int i = 0, count = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < count; ++i) {
            // Only units already active on the map at construction are catalogued. Zeppelins
            // spawned later never enter zeppelins or zeppelinGroups.
            ServerUnit serverUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
            if (serverUnit.IsZeppelin()) {
                // Group belonging to the zeppelin.
                ZeppelinGroup zeppelinGroup = null;
                // Linear search for an existing ZeppelinGroup with the same UnitGroup, so that
                // zeppelins sharing a UnitGroup end up in one ZeppelinGroup. A zeppelin whose
                // unitGroup is null still gets a group keyed on null.
                foreach (ZeppelinGroup existingZeppelinGroup in zeppelinGroups) {
                    if (existingZeppelinGroup.unitGroup == serverUnit.unitGroup) {
                        zeppelinGroup = existingZeppelinGroup;
                        break;
                    }
                }
                if (zeppelinGroup == null) {
                    zeppelinGroup = new ZeppelinGroup(serverUnit.unitGroup, team);
                    zeppelinGroups.Add(zeppelinGroup);
                }

                // The ZeppelinInfo constructor appends itself to zeppelinGroup.zeppelins, so only
                // the flat list needs an explicit Add here.
                ZeppelinInfo zeppelinInfo = new ZeppelinInfo(serverUnit, zeppelinGroup, team);

                zeppelins.Add(zeppelinInfo);
            }
        }

        // Initialize the group lists.
        mainGroups = new List<GroupInfo>();
        capturerGroups = new List<GroupInfo>();
        supportGroups = new List<GroupInfo>();

        // Assign AI players.
        AIPlayers = new List<Player>();

        allGroups = new ObservableList<GroupInfo>();
        // allGroups must be handed to InitializeGroupInfos before any group is added to it.
        InitializeGroupInfos(allGroups);

        // Runs last, once the zeppelins list and all group lists exist.
        AddUnitGroups(unitGroups);
    }

    public override GameType GameType {
        get {
            return GameType.Classic;
        }
    }

    /// <summary>
    /// Sorts an incoming unit group into a role. Freelancers become main groups. Scouts are merged
    /// into the main group of the same player and are not tracked themselves. Defenders become
    /// guards bound to a zeppelin, and Support groups are tracked as support. Any other type is not
    /// tracked, but is still retyped below.
    /// </summary>
    internal override void AddUnitGroup(UnitGroup unitGroup) {
        base.AddUnitGroup(unitGroup);

        if (unitGroup.type == UnitGroup.UnitGroupType.Freelancer) {
            GroupInfo groupInfo = new GroupInfo(unitGroup);
            groupInfo.groupType = SkirmishGroupType.Main;

            allGroups.Add(groupInfo);
            mainGroups.Add(groupInfo);
        } else if (unitGroup.type == UnitGroup.UnitGroupType.Scout) {
            // Scout groups are folded in to the main group (same team and playerId).
            foreach (GroupInfo groupInfo in allGroups) {
                // Takes the first main group in allGroups whose UnitGroup has the same player id.
                // A scout group added before its player's Freelancer group finds no match, and its
                // units are not moved.
                if (groupInfo.groupType == SkirmishGroupType.Main
					&& groupInfo.unitGroup.GetPlayerID() == unitGroup.GetPlayerID()) {
                    groupInfo.unitGroup.BeginAddUnits();
                    // Use vehicles since we may need to have vehicles ready right away in Skirmish
                    groupInfo.unitGroup.vehicleUsage = true;
                    // Walks the scout units backwards, so index i stays valid whether or not
                    // AddUnit removes the unit from the scout group's list. The Begin/End pair
                    // brackets the whole batch.
                    for (int i = unitGroup.units.Count - 1; i >= 0; --i)
                        groupInfo.unitGroup.AddUnit(unitGroup.units[i], false);
                    groupInfo.unitGroup.EndAddUnits();
                    break;
                }
            }
        } else if (unitGroup.type == UnitGroup.UnitGroupType.Defender) {
            // A guard group gets TargetZeppelin only if its UnitGroup sits within
            // reactingDefenseThreshold of a zeppelin. The check compares squared distances, so a
            // threshold of 1 needs sqrMagnitude below 1. Guards without a match keep a null target
            // and are skipped by UpdateGuardGroups.
            GroupInfo guardGroupInfo = new GroupInfo(unitGroup);
            guardGroupInfo.groupType = SkirmishGroupType.Guard;

            // Assign the zeppelin the guard group is placed at.
            for (int i = 0, count = zeppelins.Count; i < count; ++i) {
                if ((unitGroup.transform.position - zeppelins[i].unit.ServerPosition).sqrMagnitude < Utils.Sqr(reactingDefenseThreshold)) {
                    guardGroupInfo.TargetZeppelin = zeppelins[i];
                    break;
                }
            }

            allGroups.Add(guardGroupInfo);
        } else if (unitGroup.type == UnitGroup.UnitGroupType.Support) {
            GroupInfo groupInfo = new GroupInfo(unitGroup);
            groupInfo.groupType = SkirmishGroupType.Support;

            supportGroups.Add(groupInfo);
            allGroups.Add(groupInfo);
        }

        // Every non-Support group, including the now-empty scout group and any untracked type, is
        // turned into a Freelancer. Its help-asking and help-giving behaviour is switched off
        // because the AI issues its commands directly.
        if (unitGroup.type != UnitGroup.UnitGroupType.Support) { 
            // Transform any other group (such as Attackers or Defenders of the map) to Freelancers
            unitGroup.type = UnitGroup.UnitGroupType.Freelancer;

            // For these groups, we don't need the following settings anyway since they are changed by the AI to Capture, Defend, etc.
            unitGroup.helpAskingCourage = UnitGroup.CourageLevel.Fanatic;
            unitGroup.helpGivingRadius = 0f;
        }
    }

    internal override bool IsClassic() {
        return true;
    }

    /// <summary>
    /// Must run before the first slow tick. It collects the computer players, raises AIStrength to
    /// the highest among them, seeds transporter unload timers, creates the capturer groups and
    /// only then seeds zeppelin priorities, because both of those read AIStrength.
    /// </summary>
    internal override void ServerStart() {
        base.ServerStart();

        // Initialize update frequency to have slightly different update times for each team.
        // This is so the AI's behaviour are not in perfect sync, so they do not do things at the same time.
        this.timeToNextUpdate = ((int)Team * 0.2f) + 6f;

        // We get the highest AIStrenth among all its players.
        this.AIStrength = Player.AIStrength.Easy;
        // AIStrength starts at Easy and only goes up, so a team whose groups belong only to human
        // players stays Easy. Each computer player is added to AIPlayers once, however many groups
        // it owns.
        foreach (GroupInfo groupInfo in allGroups) {
            Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(groupInfo.unitGroup.GetPlayerID());
            if (player.control == Player.ControlType.Computer && !AIPlayers.Contains(player)) {
                AIPlayers.Add(player);
                if (player.aiStrength > AIStrength)
                    AIStrength = player.aiStrength;

            }
            // Initialize transporter unload countdown
            foreach (ServerUnit serverUnit in groupInfo.unitGroup.units) {
                // Every transporter in a tracked group gets a random unload countdown between 5
                // and 15, so the transporters do not all unload at the same moment.
                if (serverUnit.prototype.subtype == Subtype.Transporter)
                    serverUnit.SetUnloadCountdown(ServerRandom.Range(5f, 15f), null);
            }
        }

        Debug.Log("ClassicSkirmishAI ServerStart aiStrenght: " + AIStrength.ToString());

        // Runs after the AIStrength loop, because Easy reduces the number of capturer groups
        // created.
        InitCapturerGroups();

        // Initialize the priority for each zeppelin group after AIStrength is set.
        foreach (ZeppelinGroup zeppelinGroup in zeppelinGroups)
            zeppelinGroup.InitCapturePriority(this.Team, this.AIStrength);

    }

    /// <summary>
    /// Creates capturer groups from the capturer prefab and assigns their owning player ids
    /// round-robin over the distinct main-group player ids. For example, with ids A, B and C and
    /// four groups, the owners are A, B, C, A. With no main groups, no capturer groups are created.
    /// </summary>
    private void InitCapturerGroups() {
        int capturerGroupCount = numberOfCapturerGroups;
        if (AIStrength == Player.AIStrength.Easy) {
            // Easy lowers the count for this AI only.
            capturerGroupCount = 2;
        }
        // Player id for the capturer groups are based on main groups.
        List<PlayerId> mainGroupPlayerIds = new List<PlayerId>();
        // Keeps the player ids in first-seen order of mainGroups, so the round-robin is
        // deterministic for a given group order.
        foreach (GroupInfo mainGroupInfo in mainGroups) {
            if (!mainGroupPlayerIds.Contains(mainGroupInfo.playerId)) {
                mainGroupPlayerIds.Add(mainGroupInfo.playerId);
            }
        }
        if (mainGroupPlayerIds.Count == 0) {
            return;
        }
        int mainGroupPlayerIdIdx = 0;

        for (int i = 0; i < capturerGroupCount; ++i) {
            // The name is built from team, owning player id and a 1-based index, for example
            // UG_<team>_<player>_Capturer_3 for the third group. The same string names the
            // GameObject, the UnitGroup and the GameLogic registration.
            string groupName = "UG_" + this.Team + "_" + mainGroupPlayerIds[mainGroupPlayerIdIdx] + "_Capturer_" + (i + 1);

            GameObject capturerGroupGo = (GameObject)GameObject.Instantiate(MultiplayerPrototype.instance.capturerUnitGroupPrefab);
            capturerGroupGo.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
            capturerGroupGo.name = groupName;

            UnitGroup capturerUnitGroup = capturerGroupGo.GetComponent<UnitGroup>();
            capturerUnitGroup.name = groupName;

            MonoBehaviourSingleton<GameLogic>.instance.AddUnitGroup(groupName, capturerUnitGroup);

            GroupInfo capturerGroupInfo = new GroupInfo(capturerUnitGroup);
            capturerGroupInfo.groupType = SkirmishGroupType.Capturer;
            capturerGroupInfo.playerId = mainGroupPlayerIds[mainGroupPlayerIdIdx];
            // When the map has infantry-only capturables, only the first capturer group is flagged
            // as infantry-preferring. GetBestGroupForZeppelin then sends that group, and no other,
            // to infantry-only zeppelins.
            if (hasInfantryOnlyCapturable && i == 0)
                capturerGroupInfo.preferInfantryUnits = true;
           
            allGroups.Add(capturerGroupInfo);
            capturerGroups.Add(capturerGroupInfo);
            capturerUnitGroup.InitializeForSkirmishAI(this);

            ++mainGroupPlayerIdIdx;

            // Wraps the index so the next group starts again at the first player id.
            if (mainGroupPlayerIdIdx == mainGroupPlayerIds.Count) {
                mainGroupPlayerIdIdx = 0;
            }
        }
    }
        
    /// <summary>
    /// Runs on every server update. Capturer move checks happen on each call; everything else waits
    /// for the countdown, which drops by 0.05 per call and is reset to updateFrequency once it is
    /// no longer positive.
    /// </summary>
    internal override void ServerUpdate() {
        base.ServerUpdate();

        // These need to be updated every frame for precision.
        UpdateCapturerMoveCommands();

        // The first countdown comes from ServerStart (6 plus 0.2 per team index), which offsets
        // each team's slow ticks from the others.
        if (this.timeToNextUpdate > 0f) {
            this.timeToNextUpdate -= 0.05f;
            return;
        }

        // Restart the countdown.
        this.timeToNextUpdate = this.updateFrequency;

        // The slow steps run in a fixed order. Priorities are recomputed before UpdateGroupTargets
        // reads them, and air support runs last because it reads the TargetZeppelin values that
        // targeting has just set.
        UpdateTowingUnits();

        MaintainCapturerGroups();

        UpdateZeppelinPriorities();

        // Send units where they need to go.
        UpdateGroupTargets();

        UpdateGuardGroups();

        // Handle air support requests ( including regular air strike events).
        UpdateAirSupport();
    }

    /// <summary>
    /// Refills capturer groups that have no active units. It first tries the main group of the
    /// capturer's own player, then any other main group (taking over that group's player id), and
    /// finally asks for paratroopers over the capturer's target zeppelin if none are already in
    /// flight there.
    /// </summary>
    private void MaintainCapturerGroups() {
        foreach (GroupInfo capturerGroupInfo in capturerGroups) {
            // Capturer groups that still have any active unit are left alone. Refilling only
            // happens once a group is completely empty.
            if (capturerGroupInfo.unitGroup.GetActiveUnitCount(false) != 0) {
                continue;
            }
            bool wasAssigned = false;
            PlayerId playerId = capturerGroupInfo.playerId;
            GroupInfo sameIdMainGroupInfo = null;
            //  Try to add to same player id main group.
            foreach (GroupInfo mainGroupInfo in mainGroups) {
                if (mainGroupInfo.playerId == playerId) {
                    sameIdMainGroupInfo = mainGroupInfo;
                    break;
                }
            }
            if (sameIdMainGroupInfo != null) {
                wasAssigned = AddUnitsToCapturerGroup(capturerGroupInfo, sameIdMainGroupInfo);
            }
            // The second pass skips the same-player main group, since it has already failed.
            if (!wasAssigned) {
                // Try to add to any main group.
                foreach (GroupInfo mainGroupInfo in mainGroups) {
                    if (mainGroupInfo == sameIdMainGroupInfo)
                        continue;

                    if (AddUnitsToCapturerGroup(capturerGroupInfo, mainGroupInfo)) {
                        capturerGroupInfo.playerId = mainGroupInfo.playerId;
                        wasAssigned = true;
                        break;
                    }
                }
                // Paratroopers are requested only if the empty group still has a target zeppelin
                // and that zeppelin has no paratrooper plane recorded. The per-zeppelin slot is
                // shared with UpdateParatrooperSupport.
                if (!wasAssigned && capturerGroupInfo.TargetZeppelin != null
                    && capturerGroupInfo.TargetZeppelin.currentParatrooperUnit == null) {
                    // Try to get some paratroopers, because they can.
                    foreach (Player fromPlayer in AIPlayers) {
                        if (fromPlayer.IsAircraftAvaliable(AircraftType.ParatrooperPlane)
						    && fromPlayer.CanCallAirSupport(AircraftType.ParatrooperPlane)) {

                            ServerUnit airStrikeUnit = fromPlayer.CallAirStrike(AircraftType.ParatrooperPlane,
                                capturerGroupInfo.TargetZeppelin.unit.ServerPosition, 0f, null, OnParatroopersArrived);
                            // Crew entries from index crewNumber onward are registered for the
                            // capturer group, and those below it are skipped. For example, with
                            // crewNumber 2 and 8 crew units, indexes 2 to 7 are registered, so six
                            // units join on landing.
                            if (airStrikeUnit != null) {
                                // Since these paratroopers has no group yet we need to register them
                                for (int i = airStrikeUnit.prototype.crewNumber, count = airStrikeUnit.crewManager.units.Count; i < count; i++) {
                                    ServerUnit paraUnit = airStrikeUnit.crewManager.units[i];
                                    // Add to dictionary
                                    arrivingParachuters.Add(paraUnit, capturerGroupInfo);
                                }
                                capturerGroupInfo.TargetZeppelin.currentParatrooperUnit = airStrikeUnit;

                                Debug.Log(" *** Called ParatrooperPlane to maintain group "
                                    + capturerGroupInfo.unitGroup.name + " to zeppelin: " + capturerGroupInfo.TargetZeppelin.unit.name);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives an empty capturer group either one light vehicle or exactly four infantry taken from a
    /// source group. It returns true if units were added. A vehicle wins unless the capturer
    /// prefers infantry; an infantry-preferring capturer with fewer than four infantry available
    /// gets nothing.
    /// </summary>
    private bool AddUnitsToCapturerGroup(GroupInfo capturerGroup, GroupInfo sourceGroup) {
        const int capturerInfantryCount = 4;
        List<ServerUnit> infantryUnits = new List<ServerUnit>();
        ServerUnit lightTankUnit = null;
        ServerUnit reconCarUnit = null;
        // Units still joining the source group are searched first. It collects up to four
        // infantry, the first light tank and the first recon car; a recon car is used only when no
        // light tank turns up.
        foreach (ServerUnit serverUnit in sourceGroup.unitGroup.joiningUnits) {
            if (infantryUnits.Count < capturerInfantryCount && serverUnit.IsInfantry()) {
                infantryUnits.Add(serverUnit);
            } else if (serverUnit.prototype.subtype == Subtype.LightTank) {
                if (lightTankUnit == null)
                    lightTankUnit = serverUnit;
            } else if (serverUnit.prototype.subtype == Subtype.ReconCar) {
                if (reconCarUnit == null)
                    reconCarUnit = serverUnit;
            }
        }
        if (lightTankUnit == null)
            lightTankUnit = reconCarUnit;
        // look into existing units if needed
        if (lightTankUnit == null && infantryUnits.Count < capturerInfantryCount) {
            // The group's existing units are searched only when the joining units gave no vehicle
            // and fewer than four infantry. Infantry found here are added to those already found;
            // for example, 2 joining plus 2 existing gives the four needed.
            foreach (ServerUnit serverUnit in sourceGroup.unitGroup.units) {
                if (infantryUnits.Count < capturerInfantryCount && serverUnit.IsInfantry()) {
                    infantryUnits.Add(serverUnit);
                } else if (serverUnit.prototype.subtype == Subtype.LightTank) {
                    if (lightTankUnit == null)
                        lightTankUnit = serverUnit;
                } else if (serverUnit.prototype.subtype == Subtype.ReconCar) {
                    if (reconCarUnit == null)
                        reconCarUnit = serverUnit;
                }
            }
        }
        if (lightTankUnit == null)
            lightTankUnit = reconCarUnit;

        // Four infantry are added as one Begin/End batch, while a single vehicle is added
        // directly.
        if (lightTankUnit != null && !capturerGroup.preferInfantryUnits) {
            capturerGroup.unitGroup.AddUnit(lightTankUnit, true);
            return true;
        } else if (infantryUnits.Count == capturerInfantryCount) {
            capturerGroup.unitGroup.BeginAddUnits();
            foreach (ServerUnit serverUnit in infantryUnits)
                capturerGroup.unitGroup.AddUnit(serverUnit, true);
            capturerGroup.unitGroup.EndAddUnits();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Refreshes capture priorities, defense priorities, group claims on zeppelins and each
    /// zeppelin's own priority, in that order, because CalculatePriority copies the group priority
    /// computed first.
    /// </summary>
    private void UpdateZeppelinPriorities() {
        // Until every zeppelin group has been dispensed for this team as reinforcement, dispensed
        // groups are zeroed and the others keep their priority from ServerStart.
        if (!areAllZeppelinGroupDispensed) {
            bool allDispensed = true;
            // Check for zeppelin groups no longer being dispensed for reinforcements.
            foreach (ZeppelinGroup zeppelinGroup in zeppelinGroups) {
                if (zeppelinGroup.unitGroup.reinforcementDispensed[(int)this.Team]) {
                    zeppelinGroup.priority = 0;
                } else {
                    allDispensed = false;
                }
            }

            if (allDispensed) {
                areAllZeppelinGroupDispensed = true;
            }
        }

        // Once the latch is set, a group with any zeppelin not on this team gets a freshly rolled
        // capture priority on each slow tick, so the random scatter changes between ticks. A fully
        // owned group drops to zero.
        if (areAllZeppelinGroupDispensed) {
            // Update all zeppelin groups.
            foreach (ZeppelinGroup zeppelinGroup in zeppelinGroups) {
                bool hasAnyZeppelinsTeamNotControlled = false;
                foreach (ZeppelinInfo zeppelin in zeppelinGroup.zeppelins) {
                    if (zeppelin.unit.team != this.Team) {
                        hasAnyZeppelinsTeamNotControlled = true;
                    }
                }
                if (hasAnyZeppelinsTeamNotControlled) {
                    zeppelinGroup.InitCapturePriority(this.Team, this.AIStrength);
                } else {
                    zeppelinGroup.priority = 0;
                }
            }
        }

        // A positive defense priority is cleared once any zeppelin of the group is this team's and
        // fully captured (captureState exactly 1). A zero defense priority is raised to the
        // group's per-team value while another team is capturing it with a running timer.
        foreach (ZeppelinGroup zeppelinGroup in zeppelinGroups) {
            if (zeppelinGroup.defensePriority > 0) {
                foreach (ZeppelinInfo zeppelin in zeppelinGroup.zeppelins) {
                    if (zeppelin.unit.team == this.Team && zeppelin.unit.state.captureState == 1.0f) {
                        zeppelinGroup.defensePriority = 0;
                        break;
                    }
                }
            } else {
                if (zeppelinGroup.unitGroup.capturingTeam != this.Team && zeppelinGroup.unitGroup.captureTimer > 0f) {
                    zeppelinGroup.defensePriority = zeppelinGroup.unitGroup.defensePriorityPerTeam[(int)this.Team];
                } else {
                    zeppelinGroup.defensePriority = 0;
                }
            }
        }

        // Set priority for all zeppelins and check if the target is taken by another group.
        foreach (var zeppelin in zeppelins) {
            // Releases a zeppelin's capture claim when the claiming group's current command no
            // longer targets this zeppelin, or when the group has no active units left. In the
            // second case the group's own target is cleared as well, so it counts as idle again.
            if (zeppelin.occupyingGroup != null) {
                ServerUnit targetUnit = zeppelin.occupyingGroup.unitGroup.GetCurrentCommandTargetUnit();
                // Check if occupying group has carried out the command.
                if (targetUnit != zeppelin.unit) {
                    zeppelin.occupyingGroup = null;
                } else {
                    // Check if occupying group no longer has any active units.
                    if (zeppelin.occupyingGroup.unitGroup.GetActiveUnitCount(false) == 0) {
                        zeppelin.occupyingGroup.TargetZeppelin = null;
                        zeppelin.occupyingGroup = null;
                    }
                }
            }
            // Same release rules for the defending group. A group that finished or replaced its
            // DefendFlagWithMove command stops counting as this zeppelin's defender.
            if (zeppelin.defendingGroup != null) {
                ServerUnit targetUnit = zeppelin.defendingGroup.unitGroup.GetCurrentCommandTargetUnit();
                // Check if defending group has completed its back to defense point command.
                if (targetUnit != zeppelin.unit) {
                    zeppelin.defendingGroup = null;
                } else {
                    // Check if defending group no longer has any active units.
                    if (zeppelin.defendingGroup.unitGroup.GetActiveUnitCount(false) == 0) {
                        zeppelin.defendingGroup.TargetZeppelin = null;
                        zeppelin.defendingGroup = null;
                    }
                }
            }
            CalculatePriority(zeppelin);
        }
    }

    /// <summary>
    /// Sets a zeppelin's priority to its group's priority, or to zero when it has no group, when
    /// its group has been dispensed as reinforcement while other groups have not, or when it is
    /// fully captured by a player of this team.
    /// </summary>
    private void CalculatePriority(ZeppelinInfo zeppelinInfo) {
        if (zeppelinInfo.unit.unitGroup != null) {
            // After the all-dispensed latch is set, the per-group dispensed flag no longer zeroes
            // the zeppelin here; the group priority has already been set from ownership in
            // UpdateZeppelinPriorities.
            if (areAllZeppelinGroupDispensed || !zeppelinInfo.unit.unitGroup.reinforcementDispensed[(int)Team]) {
                Player capturingPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(zeppelinInfo.unit.state.player);
                // The capturing player is looked up from the zeppelin's state. If no player is
                // found, the zeppelin is treated as not owned and keeps the group priority.
                if (zeppelinInfo.unit.state.captureState == 1f && capturingPlayer != null && capturingPlayer.team == Team) {
                    // Set priority to zero if already captured by this team.
                    zeppelinInfo.priority = 0;
                } else {
                    zeppelinInfo.priority = zeppelinInfo.zeppelinGroup.priority;
                }
            } else {
                // Set priority to zero if sent as reinforcements.
                zeppelinInfo.priority = 0;
            }
        } else {
            // Set priority to zero if it has no group.
            zeppelinInfo.priority = 0;
        }
    }

    /// <summary>
    /// Main groups whose defended zeppelin group has dropped back to zero defense priority get a
    /// DefensePoint command and lose both their defended group and their target, which makes them
    /// available for capture work again.
    /// </summary>
    private void UpdateFinishedDefenseCommands() {
        foreach (GroupInfo mainGroupInfo in mainGroups) {
            if (mainGroupInfo.defendedZeppelinGroup != null && mainGroupInfo.defendedZeppelinGroup.defensePriority == 0) {
                // Seize defense
                mainGroupInfo.unitGroup.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefensePoint));
                mainGroupInfo.defendedZeppelinGroup = null;
                mainGroupInfo.TargetZeppelin = null;
            }
        }
    }

    /// <summary>
    /// Sends main groups to defend the two zeppelin groups with the highest positive defense
    /// priority. It does nothing while timeUntilCaptureZeppelin is under 60 or when there is
    /// exactly one main group.
    /// </summary>
    private void UpdateDefenseTargets() {
        // No defense allowed during the weapons grace period
        if (Multiplayer.instance.timeUntilCaptureZeppelin < 60.0f)
            return;

        // No defense when there is only a single main group
        if (mainGroups.Count == 1)
            return;
        // We remove defense targets that has ended.
        UpdateFinishedDefenseCommands();

        // First sort the zeppelin groups according to priority.
        zeppelinGroups.Sort(zeppelinGroupDefensePriorityComparer);

        // Next, send one main group to defend for each of the top-most zeppelin priority
        for (int i = 0; i < 2 && i < zeppelinGroups.Count; i++) {
            // Only the first two entries after the descending sort are examined. Zero marks the
            // end of the positive part of the order, so the loop stops there.
            ZeppelinGroup zeppelinGroup = zeppelinGroups[i];

            // Defense priority zero means no defense needed
            if (zeppelinGroup.defensePriority == 0) {
                break;
            }

            // Check if the group already has a defending group.
            bool alreadyHasDefender = false;
            foreach (ZeppelinInfo zeppelinInfo in zeppelinGroup.zeppelins) {
                if (zeppelinInfo.defendingGroup != null) {
                    // Check for defenders.
                    alreadyHasDefender = true;
                    break;
                }
            }

            // A zeppelin group that already has a defender on any of its zeppelins gets no second
            // one.
            if (alreadyHasDefender) {
                continue;
            }

            // Searches every pair of zeppelin and main group for the closest one. Infantry-only
            // zeppelins, empty main groups and groups already defending a group of equal or higher
            // defense priority are left out.
            float bestDistSqr = float.MaxValue;
            ZeppelinInfo bestZeppelinInfo = null;
            GroupInfo bestGroupInfo = null;
            foreach (ZeppelinInfo zeppelinInfo in zeppelinGroup.zeppelins) {

                // Skip zeppelin that is vulnerable to infantry only
                if (zeppelinInfo.isInfantryOnly)
                    continue;

                foreach (GroupInfo mainGroupInfo in mainGroups) {
                    if (mainGroupInfo.unitGroup.GetActiveUnitCount(false) == 0) {
                        continue;
                    }

                    // Don't allow a group to move if its defended group has higher priority
                    if (mainGroupInfo.defendedZeppelinGroup != null && mainGroupInfo.defendedZeppelinGroup.defensePriority >= zeppelinGroup.defensePriority) {
                        // This also keeps the group sent to the first, higher-priority target from
                        // being pulled to the second one. For example, a group defending priority
                        // 5 is not moved to a target of priority 3, but may move to a target of
                        // priority 7.
                        continue;
                    }

                    // Compares squared distances between the group centre and the zeppelin's
                    // ground position to avoid a square root. The smallest value seen so far wins,
                    // and ties keep the earlier pair.
                    float distSqr = (mainGroupInfo.unitGroup.center - (Vec2)zeppelinInfo.unit.ServerPosition).sqrMagnitude;
                    if (distSqr < bestDistSqr) {
                        bestDistSqr = distSqr;
                        bestZeppelinInfo = zeppelinInfo;
                        bestGroupInfo = mainGroupInfo;
                    }
                }
            }
            if (bestGroupInfo != null) {
                Debug.Log("===================================================");
       
                ExecuteGroupCommand(bestGroupInfo, UnitGroup.GroupAICommandType.DefendFlagWithMove, bestZeppelinInfo);
            }
        }
    }

    /// <summary>
    /// Issues a group command aimed at a zeppelin unit and records the target on the group. For
    /// capture and defend-with-move commands it also updates the zeppelin's claim fields. Any other
    /// command type only sets TargetZeppelin. The command is returned for the caller's use.
    /// </summary>
    internal UnitGroup.GroupAICommand ExecuteGroupCommand(GroupInfo groupInfo, UnitGroup.GroupAICommandType commandType, ZeppelinInfo targetZeppelin) {
        UnitGroup.GroupAICommand groupCommand = new UnitGroup.GroupAICommand(commandType);
        groupCommand.targetUnit = targetZeppelin.unit;
        groupInfo.unitGroup.ExecuteCommand(groupCommand);
        groupInfo.TargetZeppelin = targetZeppelin;
  
        Debug.Log("Command: " + commandType.ToString() + 
            " - Team: " + Team 
            + " group: " + groupInfo.unitGroup.name + " targetZeppelin: " + targetZeppelin.unit.name
            + " in group: " + targetZeppelin.unit.unitGroup.name
            + " with priority: " + targetZeppelin.priority
            + " x, z: " + targetZeppelin.unit.ServerPosition.x + ", " + targetZeppelin.unit.ServerPosition.z
        );

        // A capture command makes the group the zeppelin's occupier and clears any defender entry.
        // A defend command does the opposite and also records the zeppelin group being defended. A
        // group's previous zeppelin keeps its stale claim until UpdateZeppelinPriorities sees the
        // command target change.
        if (commandType == UnitGroup.GroupAICommandType.CaptureFlag || commandType == UnitGroup.GroupAICommandType.CaptureFlagWithMove) {
            // Assign a groupInfo as the occupying groupInfo for the targetZeppelin.
            groupInfo.defendedZeppelinGroup = null;
            targetZeppelin.occupyingGroup = groupInfo;
            targetZeppelin.defendingGroup = null;
        } else if (commandType == UnitGroup.GroupAICommandType.DefendFlagWithMove) {
            // Assign a groupInfo as the defending groupInfo for the zeppelinGroup.
            groupInfo.defendedZeppelinGroup = targetZeppelin.zeppelinGroup;
            targetZeppelin.occupyingGroup = null;
            targetZeppelin.defendingGroup = groupInfo;
        }

        return groupCommand;
    }

    /// <summary>
    /// Assigns idle groups to zeppelins. Defense is handled first, then the zeppelins and the
    /// zeppelin groups are sorted by priority, and capture commands are handed out across at most
    /// six of the top zeppelin groups.
    /// </summary>
    private void UpdateGroupTargets() {
        // Uses reinforcement groups for defense right away - to strengthen it
        UpdateDefenseTargets();

        // Sort the priority for all zeppelins.
        zeppelins.Sort(zeppelinPriorityComparer);

        // Sort the zeppelin groups according to priority.
        zeppelinGroups.Sort(zeppelinGroupPriorityComparer);

        // Caps how many zeppelin groups, taken from the top of the priority order, are examined on
        // one tick.
        const int zeppelinGroupToMainGroupAssignLimit = 6;
        bool onlyGoAfterMainGroups = true;

        // Only the first, highest-priority zeppelin group uses the main-group branch;
        // onlyGoAfterMainGroups is cleared at the end of the first pass. Every later group is
        // served by capturer groups only.
        for (int zeppelinGroupCounter = 0, maxGroupIterations = zeppelinGroupToMainGroupAssignLimit; zeppelinGroupCounter < maxGroupIterations && zeppelinGroupCounter < zeppelinGroups.Count; zeppelinGroupCounter++) {
            ZeppelinGroup zeppelinGroup = zeppelinGroups[zeppelinGroupCounter];

            // Sort the zeppelins in each group according to distance to start/spawn.
            zeppelinGroup.zeppelins.Sort(zeppelinDistanceComparer);

            // Walks the group's zeppelins in distance order. It assigns the closest idle main
            // group to each positive-priority zeppelin until a main-group lookup fails for an
            // unclaimed zeppelin; from then on only capturer groups are tried.
            if (onlyGoAfterMainGroups) {
                bool mainGroupFound = false;
                bool allowInfantryGroups = true;

                int zeppelinProcessCount = zeppelinGroup.zeppelins.Count;
                int zeppelinIdx = 0;

                // If no capturer fallback happened, the zeppelins are walked a second time.
                // allowInfantryGroups only records that this second pass has started, so the loop
                // ends after it.
                while (true) {
                    ZeppelinInfo zeppelinInfo = zeppelinGroup.zeppelins[zeppelinIdx];
                    if (zeppelinInfo.priority > 0) {
                        GroupInfo groupInfo = null;
                        
                        if (!mainGroupFound) {
                            // Favor main attack groups first
                            groupInfo = GetBestGroupForZeppelin(zeppelinInfo, SkirmishGroupType.Main);
                        }
                       
                        // Only need one main group per zeppelin group. If no main group is available and the zeppelin is not taken, let a capturer group go for it
                        if (groupInfo == null && zeppelinInfo.occupyingGroup == null && zeppelinInfo.defendingGroup == null) {
                            // Set only when the main-group lookup failed (or was already switched
                            // off) and the zeppelin is unclaimed. After this, main groups are no
                            // longer tried for later zeppelins in this group.
                            mainGroupFound = true;

                            // Now we let the capture group to go for the job
                            groupInfo = GetBestGroupForZeppelin(zeppelinInfo, SkirmishGroupType.Capturer);

                        }
                        // Main groups get the move-capture variant. Capturers get plain
                        // CaptureFlag in this branch, but the move variant in the later branch,
                        // where UpdateCapturerMoveCommands switches them to plain capture once
                        // they are close.
                        if (groupInfo != null && groupInfo.unitGroup.GetCurrentCommandTargetUnit() != zeppelinInfo.unit) {
                            var commandType = UnitGroup.GroupAICommandType.CaptureFlag;
                            if (groupInfo.groupType == SkirmishGroupType.Main) {
                                commandType = UnitGroup.GroupAICommandType.CaptureFlagWithMove;
                            } 
                            
                            ExecuteGroupCommand(groupInfo, commandType, zeppelinInfo);
                        }
                    }

                    zeppelinIdx++;
                    if (zeppelinIdx == zeppelinProcessCount) {
                        if (mainGroupFound || !allowInfantryGroups) {
                            break;
                        } else {
                            // Repeat loop with infantry groups
                            allowInfantryGroups = false;
                            zeppelinIdx = 0;
                        }
                    }
                }
            } else {
                // Later zeppelin groups: every unclaimed zeppelin with a nonzero priority gets the
                // closest idle capturer group, if there is one.
                foreach (ZeppelinInfo zeppelinInfo in zeppelinGroup.zeppelins) {
                    // Skip zeppelins that have zero priority.
                    if (zeppelinInfo.priority == 0) {
                        continue;
                    }

                    // Skip zeppelins that already has an occupying groupInfo.
                    if (zeppelinInfo.occupyingGroup != null || zeppelinInfo.defendingGroup != null) {
                        continue;
                    }

                    GroupInfo bestGroupInfo = GetBestGroupForZeppelin(zeppelinInfo, SkirmishGroupType.Capturer);
 
                    if (bestGroupInfo != null) {
                        var commandType = UnitGroup.GroupAICommandType.CaptureFlagWithMove;
                        
                        ExecuteGroupCommand(bestGroupInfo, commandType, zeppelinInfo);
                 
                    }
                }
            }
            // For next iteration.
            onlyGoAfterMainGroups = false;
        }
    }

    /// <summary>
    /// Returns the idle, non-empty group of the given type that suits the zeppelin, or null. A
    /// group with any current command target counts as busy.
    /// </summary>
    private GroupInfo GetBestGroupForZeppelin(ZeppelinInfo zeppelinInfo, SkirmishGroupType groupType) {
        float bestDistSqr = float.MaxValue;
        GroupInfo bestGroupInfo = null;
        foreach (GroupInfo groupInfo in allGroups) {
            // Skip different skirmish group types.
            if (groupInfo.groupType != groupType) {
                continue;
            }
            // Skip if group is already assigned a target.
            if (groupInfo.unitGroup.GetCurrentCommandTargetUnit() != null) {
                continue;
            }
            if (groupInfo.unitGroup.GetActiveUnitCount(false) == 0) {
                continue;
            }

            // For infantry-only zeppelins, the first infantry-preferring group in allGroups order
            // is returned at once, whatever its distance. Groups without that flag are never
            // chosen, which in practice rules out main groups.
            if (zeppelinInfo.isInfantryOnly) {
                
                // Prefer capturer group with infantry only units.
                if (groupInfo.preferInfantryUnits) {
                    bestGroupInfo = groupInfo;
                    break;
                }
               
                // Skip if there are only non-infantry units.
                continue;
            }
            
            // Select the closest group to the center of the zeppelin.
            float distSqr = (groupInfo.unitGroup.center - (Vec2)zeppelinInfo.unit.ServerPosition).sqrMagnitude;
            // For other zeppelins the nearest group centre wins by squared distance.
            // Infantry-preferring capturers can be picked here too.
            if (distSqr < bestDistSqr) {
                bestDistSqr = distSqr;
                bestGroupInfo = groupInfo;
            }
        }
        return bestGroupInfo;
    }

    internal UnitGroup GetMainGroupToReinforce(Player player) {
        return GetGroupByPlayer(mainGroups, player);
    }

    internal UnitGroup GetSupportGroupToReinforce(Player player) {
        return GetGroupByPlayer(supportGroups, player);
    }

    /// <summary>
    /// Returns the first group in the list owned by the player, skipping entries without a
    /// UnitGroup, or null when none matches. The player must not be null.
    /// </summary>
    internal UnitGroup GetGroupByPlayer(List<GroupInfo> groups, Player player) {
        foreach (GroupInfo groupInfo in groups) {
            if (groupInfo.unitGroup == null) {
                continue;
            }
            if (groupInfo.playerId == player.ident) {
                return groupInfo.unitGroup;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs on every ServerUpdate call, not just on slow ticks. A capturer on a move-capture order
    /// switches to plain CaptureFlag once its centre is within skirmishAttackMoveRange of the
    /// target zeppelin, with squared distances compared.
    /// </summary>
    private void UpdateCapturerMoveCommands() {
        // Iterate over all capturer groups.
        foreach (GroupInfo capturerGroupInfo in capturerGroups) {
            if (capturerGroupInfo.unitGroup == null) {
                continue;
            }
            if (capturerGroupInfo.unitGroup.GetCurrentCommandType() == UnitGroup.GroupAICommandType.CaptureFlagWithMove
                && capturerGroupInfo.TargetZeppelin != null
                && capturerGroupInfo.TargetZeppelin.unit != null) {
                // Check if capturer group has moved close enough to target and then send the regular capture command.
                float distSqr = ((Vec2)capturerGroupInfo.TargetZeppelin.unit.ServerPosition - capturerGroupInfo.unitGroup.center).sqrMagnitude;
                if (distSqr < Utils.Sqr(MultiplayerPrototype.instance.skirmishAttackMoveRange)) {
                    // Going through ExecuteGroupCommand also renews the zeppelin's occupyingGroup
                    // entry, so the claim stays in place while the command changes.
                    ExecuteGroupCommand(capturerGroupInfo, UnitGroup.GroupAICommandType.CaptureFlag,
                        capturerGroupInfo.TargetZeppelin);
                }
            }
        }
    }

    /// <summary>
    /// Keeps guard groups at their zeppelin. Each one is checked at most once per random interval:
    /// if its centre is farther than captureRange it gets DefendFlag again, and otherwise its
    /// standing infantry are told to lie down.
    /// </summary>
    private void UpdateGuardGroups() {
        foreach (GroupInfo groupInfo in allGroups) {
            if (groupInfo.groupType != SkirmishGroupType.Guard) {
                continue;
            }

            // Skip until the next guard range check is due.
            if (groupInfo.nextGuardRangeCheckFrameCount > MonoBehaviourSingleton<GameLogic>.instance.frameCount) {
                continue;
            }

            // Empty groups and groups without a target are skipped before their next check frame
            // is set, so they are looked at again on every slow tick.
            if (groupInfo.unitGroup.GetActiveUnitCount(false) == 0) {
                continue;
            }

            // Skip in case there's no guarded zeppelin. Shouldn't happen really.
            if (groupInfo.TargetZeppelin == null) {
                continue;
            }

            // Uses the true distance, not the squared one, because captureRange is compared
            // directly.
            float distance = (groupInfo.unitGroup.center - (Vec2)groupInfo.TargetZeppelin.unit.ServerPosition).magnitude;
            if (distance > DamageSystemPrototype.instance.captureRange) {
                // Re issue the command to Defend the zeppelin if we've moved away;
                var command = new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefendFlag);
                command.targetUnit = groupInfo.TargetZeppelin.unit;
                groupInfo.unitGroup.ExecuteCommand(command);

                Debug.Log(" >>>>>>> " + groupInfo.unitGroup.name + " Moving back to guarded zeppelin: " + groupInfo.TargetZeppelin.unit.name);
            } else {
                // We are right at the guarded zeppelin!
                // Lay down all infantries. Until a new command comes, they won't be getting up.
                foreach (ServerUnit serverUnit in groupInfo.unitGroup.units) {
                    if (serverUnit.IsInfantry() && serverUnit.state.stance != UnitState.Stance.Lying) {
                        serverUnit.ExecuteCommand(new UnitCommand(UnitCommandType.SetLay));
                    }
                }
            }

            // Schedules the next check Range(10, 20) times 20 frames ahead, for example 15 times
            // 20 is 300 frames later. Whether 20 itself can be drawn depends on
            // ServerRandom.Range.
            groupInfo.nextGuardRangeCheckFrameCount = MonoBehaviourSingleton<GameLogic>.instance.frameCount + (ServerRandom.Range(10, 20)*20); // around 10-20s

        }
    }

    /// <summary>
    /// Reacts to a zeppelin capture. Main and capturer groups aimed at it either hold position (if
    /// within capture range) or attack-move onto its position, and their target is cleared. A guard
    /// is then left at the zeppelin and a capture event is queued for this team.
    /// </summary>
    internal void OnCaptureZeppelin(ServerUnit zeppelin, bool wasNeutralBefore = false) {
        Debug.Log(" ************************* OnFinishedCapture " + zeppelin.name + " by team: " + this.Team.ToString());
        foreach (GroupInfo groupInfo in allGroups) {
            // Checking only main and capturer groups
            if (groupInfo.groupType != SkirmishGroupType.Main && groupInfo.groupType != SkirmishGroupType.Capturer) {
                continue;
            }
            // Groups are matched by their current command target, not by TargetZeppelin, so a
            // group that has already been given another order is left alone.
            if (groupInfo.unitGroup.GetCurrentCommandTargetUnit() == zeppelin) {
                // Check range to determine which kind of command to issue.
                float distSqr = (groupInfo.unitGroup.center - (Vec2)zeppelin.ServerPosition).sqrMagnitude;
                if (distSqr < Utils.Sqr(DamageSystemPrototype.instance.captureRange)) {
                    // Seize defense
                    Debug.Log(" OnCaptureZeppelin DefensePoint " + zeppelin.name + " by group: " + groupInfo.unitGroup.name);
                    groupInfo.unitGroup.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefensePoint));
                } else {
                    // Seize attack move
                    Debug.Log(" *** OnCaptureZeppelin AttackMove to " + zeppelin.name + " by group: " + groupInfo.unitGroup.name + " distSqr " + distSqr);
                    var command = new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.AttackMove);
                    command.targetPoint = zeppelin.ServerPosition;
                    groupInfo.unitGroup.ExecuteCommand(command);
                }
                // Set the target zeppelin to null.
                groupInfo.TargetZeppelin = null;
            }
        }
        // Runs after the group loop, so the nearest group chosen to give up a guard already has
        // its new command.
        LeaveUnitsAtCapturableUnit(zeppelin);

        // The event type depends only on wasNeutralBefore. It is raised with weight 1 and picked
        // up later by UpdateAircraftEventHandling, which may send an airstrike at the captured
        // unit's position.
        SkirmishEventType eventType = wasNeutralBefore ? SkirmishEventType.NeutralZeppelinCapturedByEnemy : SkirmishEventType.ZeppelinLost;
        var skirmishEvent =
            new CaptureSkirmishEvent(eventType, SkirmishEvent.GetInterestByTeam(this.Team), zeppelin, 1f);
        this.SkirmishEventManager.AddEvent(skirmishEvent);
    }

    /// <summary>
    /// Makes sure the zeppelin's guard group is not empty. When it has no active units, the nearest
    /// main or capturer group gives up one unit via AddGuardToGroup. The guard group is then
    /// anchored at the zeppelin and set to DefensePoint. Nothing happens if the zeppelin has no
    /// guard group or its guards are still alive.
    /// </summary>
    internal void LeaveUnitsAtCapturableUnit(ServerUnit capturableUnit) {
        GroupInfo guardGroup = GetGuardGroup(capturableUnit);
        if (guardGroup == null) {
            return;
        }
        // Check if there are no guards, then add one unit from the capturer group.
        int guardCount = guardGroup.unitGroup.GetActiveUnitCount(false);
        // A guard group with even one active unit is left as it is, with no new base position or
        // command.
        if (guardCount > 0) {
            return;
        }
        // The nearest group is chosen by centre distance, whether or not it has any units. An
        // empty donor simply provides no guard.
        GroupInfo capturerGroup = GetCapturerGroup(capturableUnit);
        if (capturerGroup != null && (capturerGroup.groupType == SkirmishGroupType.Main || capturerGroup.groupType == SkirmishGroupType.Capturer)) {
            Debug.Log("LeaveUnitsAtCapturedUnit from group: " + capturerGroup.unitGroup.name);
            AddGuardToGroup(capturerGroup, guardGroup);
        }
        guardGroup.unitGroup.basePosition = (Vec2)capturableUnit.ServerPosition;
        guardGroup.unitGroup.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefensePoint));
    }

    private GroupInfo GetCapturerGroup(ServerUnit capturableUnit) {
        float shortestCapturerDistSqr = float.MaxValue;
        GroupInfo shortestCapturerGroupInfo = null;
        foreach (GroupInfo groupInfo in allGroups) {
            if (groupInfo.groupType == SkirmishGroupType.Main || groupInfo.groupType == SkirmishGroupType.Capturer) {
                float distSqr = (groupInfo.unitGroup.center - (Vec2)capturableUnit.ServerPosition).sqrMagnitude;
                if (distSqr < shortestCapturerDistSqr) {
                    shortestCapturerDistSqr = distSqr;
                    shortestCapturerGroupInfo = groupInfo;
                }
            }
        }
        return shortestCapturerGroupInfo;
    }

    /// <summary>
    /// Sends an arrived towing unit to a zeppelin that is not infantry-only. The first zeppelin
    /// owned by this team wins outright, and after that only own-team zeppelins are compared,
    /// nearest first. The tower leaves its group and is tracked in towingUnits until it arrives.
    /// </summary>
    internal override void OnTowingUnitArrived(ServerUnit towingUnit) {
        float bestDistSqr = float.MaxValue;
        bool bestZeppelinIsOwnTeam = false;
        ZeppelinInfo bestZeppelinInfo = null;
        foreach (ZeppelinInfo zeppelinInfo in zeppelins) {
            // Skip zeppelins that can only be captured by infantry units.
            if (zeppelinInfo.isInfantryOnly) {
                continue;
            }
            // Skip if already has owner and this zeppelin is not owned by this team
            if (bestZeppelinIsOwnTeam && zeppelinInfo.unit.team != this.Team) {
                continue;
            }
            // isOwnTeam is true only for the first own-team zeppelin met. For example, with [enemy
            // at 10, own at 50, own at 30] the enemy is taken first, own 50 replaces it because of
            // the flag, and own 30 then wins on distance.
            bool isOwnTeam = !bestZeppelinIsOwnTeam && zeppelinInfo.unit.team == this.Team;
            // Distance to target zeppelin.
            float currentDistSqr = (zeppelinInfo.unit.ServerPosition - towingUnit.ServerPosition).sqrMagnitude;
            if (currentDistSqr < bestDistSqr || isOwnTeam) {
                // If isOwnTeam then this zeppelin is prioritized before the others.
                bestDistSqr = currentDistSqr;
                bestZeppelinInfo = zeppelinInfo;
                if (isOwnTeam) {
                    bestZeppelinIsOwnTeam = true;
                }
            }
        }
        // With no suitable zeppelin the unit is left in its group with its current orders.
        if (bestZeppelinInfo != null) {
            // Remove from group.
            if (towingUnit.unitGroup != null && towingUnit.unitGroup.HasUnit(towingUnit)) {
                towingUnit.unitGroup.RemoveUnit(towingUnit);
            }

            var command = new UnitCommand(UnitCommandType.MoveToPoint);
            command.targetPoint = bestZeppelinInfo.unit.ServerPosition;
            command.targetUnit = bestZeppelinInfo.unit;

            towingUnit.ExecuteCommand(command);
            towingUnits.Add(towingUnit);
        }
    }

    /// <summary>
    /// Completes tow deliveries once the tower is within 10 units of its command's target point.
    /// The towed unit is stopped, handed to the zeppelin's guard group and released, and the tower
    /// rejoins the nearest main group.
    /// </summary>
    private void UpdateTowingUnits() {
        const float closeDistance = 10f;
        const float closeDistanceSqr = closeDistance * closeDistance;
        // Iterates backwards because finished entries are removed with RemoveAt during the loop.
        for (int i = towingUnits.Count - 1; i >= 0; --i) {
            ServerUnit serverUnit = towingUnits[i];
            // Towers with no current command stay in the list and are checked again on the next
            // slow tick.
            if (serverUnit.currentCommand == null) {
                continue;
            }
            // Measures full 3D distance to the target point of whatever command the tower
            // currently runs, compared squared against 100.
            float distSqr = (serverUnit.ServerPosition - serverUnit.currentCommand.targetPoint).sqrMagnitude;
            if (distSqr < closeDistanceSqr) {
                // The towed unit is only placed in a guard group if the target unit has one. It is
                // untowed either way, so it follows its usual commands afterwards.
                if (serverUnit.state.slaveUnit != null) {
                    serverUnit.state.slaveUnit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop));
                    GroupInfo guardGroupInfo = GetGuardGroup(serverUnit.currentCommand.targetUnit);
                    if (guardGroupInfo != null) {
                        guardGroupInfo.unitGroup.AddUnit(serverUnit.state.slaveUnit);
                    }
                    // UnTow the towed unit so it gets its regular commands again
                    serverUnit.ExecuteCommand(new UnitCommand(UnitCommandType.UnTow));
                }
                towingUnits.RemoveAt(i);

                // Add towing units to an appropriate group.
                float shortestMainDistSqr = float.MaxValue;
                GroupInfo shortestGroupInfo = null;
                // The tower joins whichever main group centre is closest, whether or not that
                // group has active units, and joins none if there are no main groups.
                foreach (GroupInfo mainGroupInfo in mainGroups) {
                    float mainDistSqr = ((Vec2)serverUnit.ServerPosition - mainGroupInfo.unitGroup.center).sqrMagnitude;
                    if (mainDistSqr < shortestMainDistSqr) {
                        shortestMainDistSqr = mainDistSqr;
                        shortestGroupInfo = mainGroupInfo;
                    }
                }
                if (shortestGroupInfo != null) {
                    shortestGroupInfo.unitGroup.AddUnit(serverUnit);
                }
            }
        }
    }

    /// <summary>
    /// Moves one unit from a main or capturer group into a guard group. Per category it keeps the
    /// unit nearest to the guard group's centre, picks by a fixed preference order, lays infantry
    /// down, and sends the unit on an attack-move to the guard group's base position.
    /// </summary>
    private void AddGuardToGroup(GroupInfo sourceGroup, GroupInfo targetGroup) {
        // First we sort the units into categories with shortest distance
        ServerUnit nearestInfantryUnit = null;
        ServerUnit nearestLightTankUnit = null;
        ServerUnit nearestMediumTankUnit = null;
        ServerUnit nearestHeavyTankUnit = null;
        ServerUnit nearestVehicleUnit = null;
        float nearestInfantryUnitDistSqr = float.MaxValue;
        float nearestLightTankUnitDistSqr = float.MaxValue;
        float nearestMediumTankUnitDistSqr = float.MaxValue;
        float nearestHeavyTankUnitDistSqr = float.MaxValue;
        float nearestVehicleUnitDistSqr = float.MaxValue;

        // Only main groups track medium tanks, heavy tanks and other vehicles. A capturer group
        // can give up only infantry or a light tank.
        foreach (ServerUnit serverUnit in sourceGroup.unitGroup.units) {
            float distSqr = ((Vec2)serverUnit.ServerPosition - targetGroup.unitGroup.center).sqrMagnitude;
            if (serverUnit.IsInfantry() && distSqr < nearestInfantryUnitDistSqr) {
                nearestInfantryUnit = serverUnit;
                nearestInfantryUnitDistSqr = distSqr;
            } else if (serverUnit.prototype.subtype == Subtype.LightTank && distSqr < nearestLightTankUnitDistSqr) {
                nearestLightTankUnit = serverUnit;
                nearestLightTankUnitDistSqr = distSqr;
            } else if (sourceGroup.groupType == SkirmishGroupType.Main && serverUnit.prototype.subtype == Subtype.MediumTank && distSqr < nearestMediumTankUnitDistSqr) {
                nearestMediumTankUnit = serverUnit;
                nearestMediumTankUnitDistSqr = distSqr;
            } else if (sourceGroup.groupType == SkirmishGroupType.Main && serverUnit.prototype.subtype == Subtype.HeavyTank && distSqr < nearestHeavyTankUnitDistSqr) {
                nearestHeavyTankUnit = serverUnit;
                nearestHeavyTankUnitDistSqr = distSqr;
            } else if (sourceGroup.groupType == SkirmishGroupType.Main && serverUnit.prototype.type == UnitType.Vehicle && distSqr < nearestVehicleUnitDistSqr) {
                nearestVehicleUnit = serverUnit;
                nearestVehicleUnitDistSqr = distSqr;
            }
        }

        // Preference for main groups is infantry, light tank, other vehicle, medium tank, heavy
        // tank; for capturers it is light tank, then infantry. If no category has a unit, nothing
        // is moved.
        ServerUnit selectedGuardUnit = null;

        // Select any unit to be added
        if (sourceGroup.groupType == SkirmishGroupType.Main) {
            if (nearestInfantryUnit != null) {
                selectedGuardUnit = nearestInfantryUnit;
            } else if (nearestLightTankUnit != null) {
                selectedGuardUnit = nearestLightTankUnit;
            } else if (nearestVehicleUnit != null) {
                selectedGuardUnit = nearestVehicleUnit;
            } else if (nearestMediumTankUnit != null) {
                selectedGuardUnit = nearestMediumTankUnit;
            } else if (nearestHeavyTankUnit != null) {
                selectedGuardUnit = nearestHeavyTankUnit;
            } 
        } else if (sourceGroup.groupType == SkirmishGroupType.Capturer) {
            if (nearestLightTankUnit != null) {
                selectedGuardUnit = nearestLightTankUnit;
            } else if (nearestInfantryUnit != null) {
                selectedGuardUnit = nearestInfantryUnit;
            }
        }

        // Add the selected guard to the guard group.
        if (selectedGuardUnit != null) {
            if (selectedGuardUnit.IsInfantry()) {
                selectedGuardUnit.ExecuteCommand(new UnitCommand(UnitCommandType.SetLay));
            }

            // The target is the guard group's basePosition at the moment of this call.
            UnitCommand guardMoveCommand = new UnitCommand(UnitCommandType.AttackMoveToPoint);
            guardMoveCommand.targetPoint = (Vector3)targetGroup.unitGroup.basePosition;
            selectedGuardUnit.ExecuteCommand(guardMoveCommand);

            targetGroup.unitGroup.AddUnit(selectedGuardUnit);
        }
    }

    /// <summary>
    /// Returns the first guard group whose TargetZeppelin is this unit, or null. Guard groups whose
    /// zeppelin was not matched in AddUnitGroup are never returned.
    /// </summary>
    private GroupInfo GetGuardGroup(ServerUnit defendedZeppelin) {
        for (int i = 0, count = allGroups.Count; i < count; ++i) {
            if (allGroups[i].groupType != SkirmishGroupType.Guard) {
                continue;
            }
            if (allGroups[i].TargetZeppelin != null && allGroups[i].TargetZeppelin.unit == defendedZeppelin) {
                return allGroups[i];
            }
        }
        return null;
    }

    /// <summary>
    /// List.Find returns null when the player owns no main group.
    /// </summary>
    internal override GroupInfoBase TryGetMainGroupInfoOfPlayer(Player player) {
        return mainGroups.Find(m => m.playerId == player.ident);
    }

    /// <summary>
    /// Must run before UpdateDebugInfo, which writes into the slots and expects them to exist.
    /// </summary>
    private void InitDebugInfo() {
        for (int i = 0; i < maxNumberOfGroups; ++i) {
            debugInfo.groupDebugInfos[i] = new GroupDebugInfo();
        }
    }

    /// <summary>
    /// Rebuilds the debug text with each zeppelin group's capture and defense priorities and each
    /// zeppelin's priority, then copies per-group details into the first maxNumberOfGroups slots.
    /// Slots for groups without a UnitGroup keep their previous values.
    /// </summary>
    private void UpdateDebugInfo() {
        // First clear the UI text.
        debugInfo.infoText = "ClassicSkirmishAI - team: " + Team.ToString();
        foreach (ZeppelinGroup zeppelinGroup in zeppelinGroups) {
            debugInfo.infoText += "\nZeppelinGroup: " + zeppelinGroup.unitGroup.name
                + " - priority: " + zeppelinGroup.priority
                + " defensePriority: " + zeppelinGroup.defensePriority;
            foreach (ZeppelinInfo zeppelin in zeppelinGroup.zeppelins) {                    
                debugInfo.infoText += "\n    Zeppelin: " + zeppelin.unit.name + " - priority: " + zeppelin.priority;
            }
        }
        debugInfo.groupCount = allGroups.Count;
        for (int i = 0, count = allGroups.Count; i < count && i < maxNumberOfGroups; ++i) {
            GroupInfo groupInfo = allGroups[i];
            if (groupInfo.unitGroup == null) {
                continue;
            }
            debugInfo.groupDebugInfos[i].groupName = groupInfo.unitGroup.name;
            debugInfo.groupDebugInfos[i].commandDesc = groupInfo.unitGroup.GetCurrentCommandDescription();
            debugInfo.groupDebugInfos[i].targetDesc = groupInfo.TargetZeppelin != null ? groupInfo.TargetZeppelin.unit.name : "none";
            if (groupInfo.groupType == SkirmishGroupType.Guard && groupInfo.TargetZeppelin != null) {
                debugInfo.groupDebugInfos[i].commandDesc += " t: " + groupInfo.TargetZeppelin.unit.name;
            }
            // Each count is right-aligned to four characters, for example "   3 (units:    5
            // joining:    1)" for 3 active, 5 units and 1 joining.
            debugInfo.groupDebugInfos[i].unitCounts = string.Format("{0,4}", groupInfo.unitGroup.GetActiveUnitCount(false)) +
                " (units: " + string.Format("{0,4}", groupInfo.unitGroup.units.Count)
                + " joining: " + string.Format("{0,4}", groupInfo.unitGroup.joiningUnits.Count) + ")";
            if (groupInfo.unitGroup.helpedGroup != null) {
                debugInfo.groupDebugInfos[i].helpedGroupName = groupInfo.unitGroup.helpedGroup.name;
            }
        }
    }

    public override string GetSkirmishInfoText() {
        return debugInfo.infoText;
    }

    public override int GetGroupCount() {
        return debugInfo.groupCount;
    }

    /// <summary>
    /// Reads from the last snapshot rather than live groups. All outputs start empty, and an index
    /// outside the snapshot's group count leaves them empty.
    /// </summary>
    public override void GetGroupInfoText(int groupIdx, out string groupName, out string commandDesc, out string targetDesc, out string unitCounts,
        out string helpedGroupName) {
        // Set to empty strings first.
        groupName = string.Empty;
        commandDesc = string.Empty;
        targetDesc = string.Empty;
        unitCounts = string.Empty;
        helpedGroupName = string.Empty;

        if (groupIdx < 0 || groupIdx >= debugInfo.groupCount) {
            return;
        }

        GroupDebugInfo groupDebugInfo = debugInfo.groupDebugInfos[groupIdx];
        groupName = groupDebugInfo.groupName;
        commandDesc = groupDebugInfo.commandDesc;
        targetDesc = groupDebugInfo.targetDesc;
        unitCounts = groupDebugInfo.unitCounts;
    }
    /// <summary>
    /// Lets each AI player react to queued events with its available aircraft, then handles the
    /// per-zeppelin recon and paratrooper support for main groups.
    /// </summary>
    private void UpdateAirSupport() {
        foreach (Player player in AIPlayers) {
            var availableAircrafts = player.GetAvailableAircrafts();
            UpdateAircraftEventHandling(player, availableAircrafts);
        }

        UpdateReconSupport();
        UpdateParatrooperSupport();
    }

    /// <summary>
    /// The base picks an event and an aircraft type for it. Events that are missing or already
    /// being handled give null. Capture events send an airstrike at the captured unit, support
    /// requests send one at the requested point with its completion callback, and other types are
    /// returned without a strike.
    /// </summary>
    protected override SkirmishEvent UpdateAircraftEventHandling(Player player, List<AircraftType> availableAircrafts) {
        var skirmishEvent = base.UpdateAircraftEventHandling(player, availableAircrafts);
        if (skirmishEvent == null || skirmishEvent.IsBeingHandled) {
            return null;
        }

        ServerUnit airstrikeUnit = null;
        switch (skirmishEvent.EventType) {
            // Only respond to capture events and air support requests.
            case SkirmishEventType.ZeppelinLost:
            case SkirmishEventType.NeutralZeppelinCapturedByEnemy:
                CaptureSkirmishEvent captureSkirmishEvent = skirmishEvent as CaptureSkirmishEvent;
                if (captureSkirmishEvent != null) {
                    airstrikeUnit = CallAirstrikeOnPosition(player, skirmishEvent.HandledByAircraftType, captureSkirmishEvent.CapturedUnit.ServerPosition,
                        skirmishEvent.EventType.ToString());
                }
                break;

            case SkirmishEventType.AirSupportRequested:
                var airSupportRequestSkirmishEvent = skirmishEvent as AirSupportRequestSkirmishEvent;
                if (airSupportRequestSkirmishEvent != null) {
                    airstrikeUnit = CallAirstrikeOnPosition(player, skirmishEvent.HandledByAircraftType, airSupportRequestSkirmishEvent.TargetPosition,
                        skirmishEvent.EventType.ToString(), airSupportRequestSkirmishEvent.onAirSupportCompleted);
                }
                break;
        }

        // A reaction naming the aircraft type is recorded only when a unit was actually launched.
        // The event is returned either way.
        if (airstrikeUnit != null) {
            var aiReaction = new SkirmishEventReaction(player) { sentAircraft = skirmishEvent.HandledByAircraftType };
            skirmishEvent.Reactions.Add(aiReaction);
            Debug.Log(string.Format("[SkirmishAI] Sending aircraft {0} to event {1}.", airstrikeUnit.aircraftType, skirmishEvent.EventType));
        }
        return skirmishEvent;
    }

    /// <summary>
    /// True if any AI player has the aircraft type available. Whether it can be called right now is
    /// checked separately with CanCallAirSupport.
    /// </summary>
    private bool IsAvailableAirSupport(AircraftType aircraftType) {
        foreach (Player player in AIPlayers) {
            if (player.IsAircraftAvaliable(aircraftType)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Drops paratroopers on main groups' target zeppelins. Each zeppelin allows one plane in
    /// flight and a cooldown after it is gone, so main groups sharing a target share these limits.
    /// </summary>
    private void UpdateParatrooperSupport() {

        // Early out all groups if not available.
        if (!IsAvailableAirSupport(AircraftType.ParatrooperPlane)) {
            return;
        }

        // Update paratrooper support.
        foreach (GroupInfo groupInfo in mainGroups) {
            if (groupInfo.unitGroup == null || groupInfo.TargetZeppelin == null) {
                continue;
            }

            // Skip paratroopers for armor-only zeppelins
            if (hasInfantryOnlyCapturable && !groupInfo.TargetZeppelin.isInfantryOnly)
                continue;

            // When the recorded plane is no longer alive, the slot is freed and the next call is
            // held back by 20 times aiClassicModeParatrooperDelay frames; for example, a delay of
            // 30 gives 600 frames.
            if (groupInfo.TargetZeppelin.currentParatrooperUnit != null && !groupInfo.TargetZeppelin.currentParatrooperUnit.IsAlive()) {
                groupInfo.TargetZeppelin.currentParatrooperUnit = null;
                groupInfo.TargetZeppelin.nextParatrooperCallFrameCount = MonoBehaviourSingleton<GameLogic>.instance.frameCount + (int)(20f * MultiplayerPrototype.instance.aiClassicModeParatrooperDelay);
            }

            if (groupInfo.TargetZeppelin.currentParatrooperUnit != null) {
                // Don't call in new air strikes as long as the last one has not returned.
                continue;
            }

            if (groupInfo.TargetZeppelin.nextParatrooperCallFrameCount > MonoBehaviourSingleton<GameLogic>.instance.frameCount) {
                // Check if the AI is not allowed to call paratroopers yet.
                continue;
            }

            // Request paratrooper support.
            foreach (Player fromPlayer in AIPlayers) {
                // AI players are tried in order. If a call returns null the next player is tried,
                // and the first success stops the search.
                if (fromPlayer.IsAircraftAvaliable(AircraftType.ParatrooperPlane)
					&& fromPlayer.CanCallAirSupport(AircraftType.ParatrooperPlane)) {
                    
                    ServerUnit airStrikeUnit = CallAirstrike(fromPlayer, AircraftType.ParatrooperPlane,
                        groupInfo.TargetZeppelin.unit.ServerPosition, false, "Capturer Paratroopers", null, OnParatroopersArrived);
                    // Crew from index crewNumber onward are mapped to this main group, so they
                    // join it when OnParatroopersArrived fires on landing.
                    if (airStrikeUnit != null) {
                        // Since these paratroopers has no group yet we need to register them
                        for (int i = airStrikeUnit.prototype.crewNumber, count = airStrikeUnit.crewManager.units.Count; i < count; i++ ) {
                            ServerUnit paraUnit = airStrikeUnit.crewManager.units[i];
                            // Add to dictionary
                            arrivingParachuters.Add(paraUnit, groupInfo);
                        }
                        groupInfo.TargetZeppelin.currentParatrooperUnit = airStrikeUnit;

                        Debug.Log(" *** Called ParatrooperPlane support by group "
                            + groupInfo.unitGroup.name + " to zeppelin: " + groupInfo.TargetZeppelin.unit.name);
                        break;
                    }           
                }
            }
        }
    }

    /// <summary>
    /// Landing callback for paratroopers. Non-infantry units are ignored, and infantry join the
    /// group they were registered for. Units not in the dictionary stay out of any group here.
    /// </summary>
    internal void OnParatroopersArrived(ServerUnit arrivingUnit, UnitCommand unitCommand) {
        Debug.Log("OnParatroopersArrived arrivingUnit: " + arrivingUnit.name);
        if (!arrivingUnit.prototype.IsInfantry()) {
            return;
        }
        // Check if in dictionary of arriving paratroopers.
        if (this.arrivingParachuters.ContainsKey(arrivingUnit)) {
            GroupInfo groupInfo = this.arrivingParachuters[arrivingUnit];
            UnitGroup unitGroup = groupInfo.unitGroup;

            unitGroup.AddUnit(arrivingUnit, false);
            Debug.Log("OnParatroopersArrived arrivingUnit: " + arrivingUnit.name + " added to group: " + unitGroup.name);
        }
    }

    /// <summary>
    /// Calls reconnaissance for main groups whose target is the first zeppelin of its group and who
    /// are close enough. Each zeppelin allows one recon plane at a time and has a cooldown of 20
    /// times aiClassicModeReconDelay frames after the plane is gone.
    /// </summary>
    private void UpdateReconSupport() {

        // Early out all groups if no recon available.
        if (!IsAvailableAirSupport(AircraftType.Recon)) {
            return;
        }

        // Update recon support.
        foreach (GroupInfo groupInfo in mainGroups) {
            if (groupInfo.unitGroup == null) {
                continue;
            }
            if (groupInfo.TargetZeppelin == null) {
                continue;
            }
            if (groupInfo.TargetZeppelin.currentReconUnit != null && !groupInfo.TargetZeppelin.currentReconUnit.IsAlive()) {
                // Recon unit does not exist anymore.
                groupInfo.TargetZeppelin.currentReconUnit = null;
                // No new recons before some time has passed.
                groupInfo.TargetZeppelin.nextReconCallFrameCount = MonoBehaviourSingleton<GameLogic>.instance.frameCount + (int)(20f * MultiplayerPrototype.instance.aiClassicModeReconDelay);
            }
            if (groupInfo.TargetZeppelin.currentReconUnit != null) {
                // Don't call in new air strikes as long as the last one has not returned.
                continue;
            }
            if (groupInfo.TargetZeppelin.nextReconCallFrameCount > MonoBehaviourSingleton<GameLogic>.instance.frameCount) {
                // Check if the AI is not allowed to recon yet.
                continue;
            }
            // zeppelins[0] is the entry with the largest distanceFromStart after
            // UpdateGroupTargets sorts the group; only zeppelin groups reached by that loop are
            // re-sorted.
            if (groupInfo.TargetZeppelin.zeppelinGroup != null && groupInfo.TargetZeppelin.zeppelinGroup.zeppelins[0] != groupInfo.TargetZeppelin) {
                // Skip recon unless it's heading to the first zeppelin in the group
                continue;
            }
            // Ensure main group is close enough target before calling in recon.
            if (groupInfo.unitGroup.units.Count > 0) {
                // Takes the movement group of the first unit that has one. The distance is its
                // path estimate called with the group centre, or the straight-line distance from
                // centre to zeppelin when no unit has one. Groups with no units skip the distance
                // gate.
                MovementGroup movementGroup = null;
                foreach (ServerUnit serverUnit in groupInfo.unitGroup.units) {
                    movementGroup = serverUnit.movementGroup;
                    if (serverUnit.movementGroup != null) {
                        break;
                    }

                }
                float dist;
                if (movementGroup != null) {
                    dist = movementGroup.EstimateGroupPathDistance(groupInfo.unitGroup.center);
                } else {
                    dist = (groupInfo.unitGroup.center - (Vec2)groupInfo.TargetZeppelin.unit.ServerPosition).magnitude;
                }

                if (dist > MultiplayerPrototype.instance.aiClassicModeReconDistance) {
                    continue;
                }
            }
            
            // Request support for recon.
            foreach (Player fromPlayer in AIPlayers) {
                if (fromPlayer.IsAircraftAvaliable(AircraftType.Recon)
					&& fromPlayer.CanCallAirSupport(AircraftType.Recon)) {
                    // The first player that can call recon is used, and the search stops there
                    // even if CallAirstrike returns null. In that case the slot stays empty and
                    // the call can be repeated on the next tick.
                    groupInfo.TargetZeppelin.currentReconUnit = CallAirstrike(fromPlayer, AircraftType.Recon,
                        groupInfo.TargetZeppelin.unit.ServerPosition, false, "Ordered by group " + groupInfo.unitGroup.name);

                    Debug.Log(" *** Called recon support by group "
                        + groupInfo.unitGroup.name + " to zeppelin: " + groupInfo.TargetZeppelin.unit.name);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Flattens the zeppelin groups into their zeppelin units, in the current order of both lists.
    /// </summary>
    public override List<ServerUnit> GetCapturableUnits() {
        return this.zeppelinGroups.SelectMany(z => z.zeppelins).Select(z => z.unit).ToList();
    }

    /// <summary>
    /// Returns a new list with the same ZeppelinInfo objects viewed as the base capturable type.
    /// </summary>
    public override List<SkirmishAI.CapturableInfo> GetCapturables() {
        return this.zeppelins.Cast<SkirmishAI.CapturableInfo>().ToList();
    }

    /// <summary>
    /// Per-group AI state layered on GroupInfoBase: the role, the zeppelin group being defended
    /// (cleared when defense ends or a capture is ordered), and the next frame at which a guard
    /// group may be checked.
    /// </summary>
    internal class GroupInfo : GroupInfoBase {
        internal SkirmishGroupType groupType;
        internal ZeppelinGroup defendedZeppelinGroup;
        /// <summary>
        /// Starts at zero, so a guard group's first range check happens on the first slow tick.
        /// </summary>
        internal int nextGuardRangeCheckFrameCount;

        public GroupInfo(UnitGroup unitGroup)
            : base(unitGroup) {
        }

        /// <summary>
        /// Typed view of the base targetCapturable. Any capturable that is not a ZeppelinInfo reads
        /// as null here.
        /// </summary>
        internal ZeppelinInfo TargetZeppelin {
            get {
                return this.targetCapturable as ZeppelinInfo;
            }
            set {
                this.targetCapturable = value;
            }
        }
    }

    /// <summary>
    /// All zeppelins sharing one UnitGroup, with a capture priority (set by InitCapturePriority or
    /// zeroed) and a defense priority driven by UpdateZeppelinPriorities.
    /// </summary>
    internal class ZeppelinGroup {
        internal UnitGroup unitGroup;
        internal int priority;
        /// <summary>
        /// Zero means no defense is needed, and UpdateDefenseTargets stops at the first zero after
        /// sorting.
        /// </summary>
        internal int defensePriority;
        internal List<ZeppelinInfo> zeppelins = new List<ZeppelinInfo>();

        internal ZeppelinGroup(UnitGroup unitGroup, TeamId team) {
            this.unitGroup = unitGroup;
        }

        /// <summary>
        /// Sets priority to the UnitGroup's capture priority for the team plus a random offset
        /// whose spread depends on AI strength. For example, a base of 10 with a scatter of 3 gives
        /// a value around 7 to 13. Any strength other than Easy or Normal uses the Hard scatter.
        /// </summary>
        internal void InitCapturePriority(TeamId team, Player.AIStrength aiStrength) {
            int randomPriorityScatter = 0;
            if (aiStrength == Player.AIStrength.Easy) {
                randomPriorityScatter = MultiplayerPrototype.instance.aiClassicEasyRandomPriorityScatter;
            } else if (aiStrength == Player.AIStrength.Normal) {
                randomPriorityScatter = MultiplayerPrototype.instance.aiClassicNormalRandomPriorityScatter;
            } else {
                randomPriorityScatter = MultiplayerPrototype.instance.aiClassicHardRandomPriorityScatter;
            }
            int randomPriorityOffset = ServerRandom.Range(-randomPriorityScatter, randomPriorityScatter);
            Debug.Log("ZeppelinGroup: " + this.unitGroup.name + " randomPriorityOffset " + randomPriorityOffset);

            this.priority = unitGroup.capturePriorityPerTeam[(int)team] + randomPriorityOffset;
        }
    }

    /// <summary>
    /// Per-zeppelin AI state: its group, computed priority, which group is capturing or defending
    /// it, and the in-flight aircraft and cooldown frames for recon and paratroopers.
    /// </summary>
    internal class ZeppelinInfo : CapturableInfo {
        // The zeppelin group it belongs to.
        internal ZeppelinGroup zeppelinGroup;
        // The calculated capture/defense priority.
        internal int priority;
        // The taking and defending groups
        internal GroupInfo occupyingGroup;
        internal GroupInfo defendingGroup;
        // Airsupport values.
        internal ServerUnit currentReconUnit;
        internal int nextReconCallFrameCount;
        internal ServerUnit currentParatrooperUnit;
        internal int nextParatrooperCallFrameCount;

        /// <summary>
        /// Registers itself in the zeppelin group's list, which is the only way shown here for that
        /// list to be filled.
        /// </summary>
        internal ZeppelinInfo(ServerUnit unit, ZeppelinGroup zeppelinGroup, TeamId team) {
            this.unit = unit;
            this.zeppelinGroup = zeppelinGroup;
            this.zeppelinGroup.zeppelins.Add(this);
        }
    }

    /// <summary>
    /// Descending capture priority. Equal priorities fall back to ascending UnitGroup name, which
    /// keeps the order of tied groups stable across the repeated in-place sorts.
    /// </summary>
    private class ZeppelinGroupPriorityComparer : IComparer<ZeppelinGroup> {
        public int Compare(ZeppelinGroup x, ZeppelinGroup y) {
            // Ugly, but it's the simplest in C# for creating reverse compare.
            int comp = -x.priority.CompareTo(y.priority);
            if (comp == 0) {
                return x.unitGroup.name.CompareTo(y.unitGroup.name);
            }
            return comp;
        }
    }

    /// <summary>
    /// Same ordering as above but on defensePriority, so groups needing defense most come first and
    /// zeros follow.
    /// </summary>
    private class ZeppelinGroupDefensePriorityComparer : IComparer<ZeppelinGroup> {
        public int Compare(ZeppelinGroup x, ZeppelinGroup y) {
            // Ugly, but it's the simplest in C# for creating reverse compare.
            int comp = -x.defensePriority.CompareTo(y.defensePriority);
            if (comp == 0) {
                return x.unitGroup.name.CompareTo(y.unitGroup.name);
            }
            return comp;
        }
    }

    /// <summary>
    /// Descending priority, then descending distanceFromStart; for example, two zeppelins of
    /// priority 5 at distances 40 and 90 sort as 90, then 40.
    /// </summary>
    private class ZeppelinPriorityComparer : IComparer<ZeppelinInfo> {
        public int Compare(ZeppelinInfo x, ZeppelinInfo y) {
            // Ugly, but it's the simplest in C# for creating reverse compare.
            int comp = -x.priority.CompareTo(y.priority);
            if (comp == 0) {
                // Reverse the sorting by distance from start.
                return -x.distanceFromStart.CompareTo(y.distanceFromStart);
            }
            return comp;
        }
    }

    /// <summary>
    /// Descending distanceFromStart, then ascending x; for example, (90, x 5), (90, x 2), (40, x 1)
    /// sort as (90, 2), (90, 5), (40, 1).
    /// </summary>
    private class ZeppelinDistanceComparer : IComparer<ZeppelinInfo> {
        public int Compare(ZeppelinInfo x, ZeppelinInfo y) {
            // Ugly, but it's the simplest in C# for creating reverse compare.
            int comp = -x.distanceFromStart.CompareTo(y.distanceFromStart);
            if (comp == 0) {
                return x.unit.ServerPosition.x.CompareTo(y.unit.ServerPosition.x);
            }
            return comp;
        }
    }

    /// <summary>
    /// Role of a tracked group. Main and Capturer groups take capture work, Guard groups stay at
    /// one zeppelin, and Support groups are only returned for reinforcement.
    /// </summary>
    internal enum SkirmishGroupType {
        Main,
        Capturer,
        Guard,
        Support
    }

    /// <summary>
    /// One slot of the debug snapshot.
    /// </summary>
    private class GroupDebugInfo {
        internal string groupName;
        internal string commandDesc;
        internal string targetDesc;
        internal string unitCounts;
        internal string helpedGroupName;
    }

    /// <summary>
    /// Debug snapshot: the summary text, the number of tracked groups when it was taken, and a
    /// fixed-size slot array. The slots are null until InitDebugInfo fills them.
    /// </summary>
    private class DebugInfo {
        internal string infoText;
        internal int groupCount = 0;
        /// <summary>
        /// Sized by maxNumberOfGroups.
        /// </summary>
        internal GroupDebugInfo[] groupDebugInfos = new GroupDebugInfo[maxNumberOfGroups];
    }
}
