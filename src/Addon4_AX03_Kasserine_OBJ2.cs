/*
 * Runs the mission's second objective. On start it collects the live enemy "obj2" groups at the
 * north and south passages, marks both with attack markers and stages a scripted enemy
 * counterattack. A weather loop starts in HandleWeatherChange and reschedules itself through named
 * timers, switching between BeforeStorm and SandStorm, with m.weatherState holding the current
 * phase. During a sandstorm, OnServerUpdate rolls for engine breakdowns every ten mission seconds.
 * The objective completes once wipe-outs empty both passage lists, and several scheduled callbacks
 * stop once m.secondObjective becomes null.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

[System.Serializable]
public class Addon4_AX03_Kasserine_OBJ2 : ObjectiveLogic {

    /// <summary>
    /// Both phase counters are only read by the debug logs.
    /// </summary>
    private int sandStormCounter;
    private int beforeStormCounter;

    /// <summary>
    /// Transition lengths in seconds, passed to ChangeToWeather and used as the delay before each
    /// phase counts as reached.
    /// </summary>
    private int changeToBeforeStorm = 15;
    private int changeToSandStorm = 15;

    /// <summary>
    /// Hold times that follow each transition: before-storm lasts changeToBeforeStorm +
    /// beforeStormTimer = 135 s and a sandstorm 15 + 60 = 75 s, except the first before-storm,
    /// which is timed differently.
    /// </summary>
    private int beforeStormTimer = 120;
    private int sandStormTimer = 60;

    /// <summary>
    /// Stays false until a player unit enters a SandStorm_Advice location, and
    /// PlayRandomSandtormAdvice does nothing until then.
    /// </summary>
    private bool sandStormAdviceEnabled;

    /// <summary>
    /// The running mission cast to its concrete type; every other method depends on it, so it must
    /// be set in OnStart first.
    /// </summary>
    private Addon4_AX03_Kasserine m;
    // Define the target units for this objective
    private List<UnitGroup> passageNorth = new List<UnitGroup>();
    private List<UnitGroup> passageSouth = new List<UnitGroup>();

    /// <summary>
    /// Throttles the pilot chatter so at most one line plays per 10 s window.
    /// </summary>
    private bool aircraftChatterTurnedBackChatterEnabled = true;

    /// <summary>
    /// Counts the advice lines already played, which are capped at three.
    /// </summary>
    private int sandStormAdviceCounter;

    /// <summary>
    /// Limits engine breakdowns to one player vehicle per sandstorm; it is cleared only when a
    /// before-storm phase begins.
    /// </summary>
    private bool playerBrakeDownHappened;

    /// <summary>
    /// Sandstorm lines are removed after they play, so each one is heard at most once per mission.
    /// </summary>
    private Dictionary<string, List<Portrait>> sandStormChatters = new Dictionary<string, List<Portrait>>();
    private Dictionary<string, List<Portrait>> engineSandstormChatters = new Dictionary<string, List<Portrait>>();

    /// <summary>
    /// Index 0 holds the north passage marker and index 1 the south one; each slot is destroyed and
    /// nulled when its list empties.
    /// </summary>
    private Marker[] objectiveMarkers = new Marker[2];

    public override void OnStart() {

        // Miscellaneous
        Debug.Log(string.Format("{0} objective has been created!", objective.objectiveLogic.GetType()));
        // Registers this objective as the second one; later callbacks treat a null secondObjective
        // as a signal to stop.
        m = (Addon4_AX03_Kasserine) MonoBehaviourSingleton<Mission>.instance;
        m.secondObjective = objective;

        // Sandstorm advices
        var shortSandStormPortrait = new List<Portrait> { Portrait.GE_Rifleman_desert };
        sandStormChatters.Add("addon4_ax03_rifle_01", shortSandStormPortrait);
        sandStormChatters.Add("addon4_ax03_rifle_02", shortSandStormPortrait);
        sandStormChatters.Add("addon4_ax03_rifle_06", shortSandStormPortrait);
        sandStormChatters.Add("addon4_ax03_rifle_08", shortSandStormPortrait);

        var engineSandstormPortrait = new List<Portrait> { Portrait.GE_TkCmdr01_desert, Portrait.GE_TkCmdr02_desert, Portrait.GE_TkCmdr03_desert };
        engineSandstormChatters.Add("addon4_ax03_tnkcmdr_04", engineSandstormPortrait);
        engineSandstormChatters.Add("addon4_ax03_tnkcmdr_05", engineSandstormPortrait);
        engineSandstormChatters.Add("addon4_ax03_tnkcmdr_06", engineSandstormPortrait);

        // Only enemy groups that still have active units and have "obj2" in their name are
        // revealed; of those, only the Passage_North and Passage_South groups become targets that
        // must be wiped out.
        foreach (var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
            if (unitGroup.GetActiveUnitCount(true, false) <= 0) {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) {
                continue;
            }
            if (unitGroup.name.Contains("obj2")) {
                unitGroup.ShowUnitGroup(true);
                if (unitGroup.name.Contains("Passage_North")) {
                    passageNorth.Add(unitGroup);
                } else if (unitGroup.name.Contains("Passage_South")) {
                    passageSouth.Add(unitGroup);
                }

            }
        }

        // Markers sit at the centre of the collected groups, so these calls depend on the loop
        // above having filled both lists.
        objectiveMarkers[0] = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(passageNorth), MarkerType.Attack, MarkerSize.Large);
        objectiveMarkers[1] = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(passageSouth), MarkerType.Attack, MarkerSize.Large);

        DelayCall(2f, () => {
            // Player_C_1
            MissionChatter(Portrait.GE_TkCmdr01_desert, "addon4_ax03_tnkcmdr_01");
        });

        // SandStorm_1
        // NOTE: Made it change weather on 90 seconds rather than every 60 seconds.
        StartTimer("DelayCall_StartWeatherChange", 90f, () => {
            // The first weather change reads the state at fire time; from Normal it takes the
            // special 30 s before-storm branch.
            HandleWeatherChange(m.weatherState);

            // Moving this group so it can encounter with passage north
            AttackMoveToLocation("G_obj2_other_2", "L_obj2_MiddleGroup_MoveTo", MoveMode.Directional);
        });

        // PlayerAirSupport_1
        m.AddPlayerAirSupport(AircraftType.Recon, 4);

        // Passage attack setup - first group get's ready
        BigAttackScene();

        // Flanking groups will rise against enemy when player's groups enter here on time because they know we will use a recon
        AttackMoveToLocation("G_obj2_flank_3", "L_obj2_Flank3_MoveTo", MoveMode.Directional);
        // Both flank groups start moving at once, before the North trigger merges flank_3 into
        // flank_2.
        AttackMoveToLocation("G_obj2_flank_2", "L_obj2_Flank2_MoveTo", MoveMode.Directional);
    }

    /// <summary>
    /// Stages the enemy counterattack with timers: two backup tanks smoke and fortify at 1.2 s and
    /// 2 s, the first group stops and settles at 4 s, and the merged group attacks 7 s later.
    /// </summary>
    private void BigAttackScene() {
        var backUpGroup = GetUnitGroup("G_obj2_other_3");
        var backUpLocation = GetLocation("L_obj2_SmokeBackUp_1");
        var direction = backUpLocation.rotation.eulerAngles.y;

        // Start all defensive operations for enemy
        StartTimer("DelayCall_BackupAndSmoke_1", 1.2f, () => {
            // Targeting is enabled only in the first timer, once for the whole group; the group
            // needs at least two units because units[0] and units[1] are both read.
            backUpGroup.EnableTargeting(true);
            var unit = backUpGroup.units[0];
            // The two backup tanks are placed 10 units to either side on x of the same location
            // and face the location's yaw.
            m.SmokeBackUpAndFortify(unit, backUpLocation.position + new Vector3(10f, 0, 0), direction);
        });
        StartTimer("DelayCall_BackupAndSmoke_2", 2f, () => {
            var unit = backUpGroup.units[1];
            m.SmokeBackUpAndFortify(unit, backUpLocation.position + new Vector3(-10f, 0, 0), direction);

        });

        StartTimer("DelayCall_BigAttack_Prepare", 4f, () => {
            List<ServerUnit> movingTanks = GetUnitGroup("G_obj2_other_1").units;
            for (var i = (movingTanks.Count - 1); i >= 0; i--) {
                var unit = movingTanks[i];

                // Each tank turns defensive at once, but its stop is queued through m.AddCommand
                // rather than executed directly.
                unit.state.behaviour = UnitState.Behaviour.Defensive;

                m.AddCommand("StopUnit", () => {
                    var stopUnitCommand = new UnitCommand(UnitCommandType.Stop);

                    stopUnitCommand.CompletionDelegate += ( (a, b) => {

                        // When the stop completes, the hatch opens after a random 0–10 s delay, so
                        // the crews do not all appear at the same moment; the IsAlive check skips
                        // tanks destroyed in the meantime.
                        DelayCall(Kite.ServerRandom.Range(0f, 10f), () => {
                            m.AddCommand("OpenHatch", () => {
                                if (unit.IsAlive()) {
                                    var cmdHatch = new UnitCommand(UnitCommandType.OpenHatch);
                                    unit.ExecuteCommand(cmdHatch);
                                }
                            });
                        });
                    });

                    unit.ExecuteCommand(stopUnitCommand);
                });

            }

            // The backup group is merged into G_obj2_other_1, so the attack below also includes
            // the tanks that fortified earlier.
            MoveUnitsToAnotherGroup("G_obj2_other_3", "G_obj2_other_1");

            // Big attack starts after second tanks retreats back
            StartTimer("DelayCall_BigAttackStart", 7f, () => {
                AttackMoveToLocation("G_obj2_other_1", "L_obj2_Reinforcement_1", MoveMode.Normal);
                // Making the group Freelancer follows the attack-move order.
                ChangeUnitGroupType("G_obj2_other_1", UnitGroup.UnitGroupType.Freelancer);

                // Enemy releases air recon in the middle of the attack which player fences.
                CallAirStrike(AircraftType.Recon, "L_obj2_Reinforcement_1", PlayerId.Player2);

            });
        });
    }

    public override void OnServerUpdate() {
        // The check below passes only when serverFrameCount is 0 and missionTimerSec is a multiple
        // of 10 (0, 10, 20…), not on every frame.
        var mcs = m.serverFrameCount;
        var cts = m.missionTimerSec;

        if (mcs == 0 && (cts % 10) == 0) {
            HandleStormEngineDamage();
        }
    }

    internal override void OnAircraftCalledBack(ServerUnit unit) {
        // Only aircraft with state.player 0 trigger this, and only while the throttle flag is set.
        if (unit.state.player == 0 && aircraftChatterTurnedBackChatterEnabled) {

            // Set chatter control flags
            aircraftChatterTurnedBackChatterEnabled = false;

            // Generate random number
            var num = Kite.ServerRandom.Range(1, 3);

            // Generate chatter code
            var chatter = "addon4_ax03_pilot_0" + num;

            // Chatter
            MissionChatter(Portrait.GE_Pilot, chatter);

            // Add chatter to onGoingChatters list
            m.onGoingMonitoredChatters.Add(chatter);

            DelayCall(10f, () => {
                aircraftChatterTurnedBackChatterEnabled = true;
            });
        }
    }

    /// <summary>
    /// Each call skips abandoned, destroyed, non-combat and already damaged units; it can damage
    /// one player vehicle if none has broken down yet in this sandstorm, plus at most one enemy
    /// vehicle.
    /// </summary>
    private void HandleStormEngineDamage() {
        if (m.weatherState != Addon4_AX03_Kasserine.WeatherState.SandStorm) {
            return;
        }
        var enemyEngineDamaged = false;

        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits) {
            if (unit.IsAbandoned() || unit.isDestroyed) {
                continue;
            }
            if (!unit.prototype.IsCombatVehicle()) {
                continue;
            }
            if (unit.state.engineDamaged) {
                continue;
            }
            switch (unit.GetUnitAlignment(PlayerId.Player1)) {
                case Unit.UnitAlignment.Own:
                    // Player breakdowns are also skipped when the player has the PerpetumMobile2
                    // skill or an autotest is running; every other eligible player vehicle rolls
                    // Range(0, 10) below 2 until one breaks.
                    if (!playerBrakeDownHappened && !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.PerpetumMobile2) &&
                        !MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled) {
                        if (Kite.ServerRandom.Range(0, 10) < 2) {
                            unit.state.engineDamaged = true;
                            playerBrakeDownHappened = true;
                            // The engine chatter plays only if no monitored chatter is under way;
                            // the breakdown itself still happens.
                            if (m.onGoingMonitoredChatters.Count <= 0)
                                m.PlayRandomChatterFromDictionary(engineSandstormChatters);

                            Debug.Log($">>> <color=yellow>ENGINE BROKE DOWN</color>: {unit.name} AT {unit.ServerPosition} <<<");

                            // VISUAL WARNING (RESULTS ENGINE BREAK DOWN ON MOST OCCASIONS)
                            SendMinimapWarning(MinimapWarningType.Normal, unit.ServerPosition);
                        }
                    }

                    break;

                case Unit.UnitAlignment.Enemy:
                    // For enemies the roll is Range(0, 100) below 3, and the local flag limits
                    // damage to one enemy per call.
                    if (!enemyEngineDamaged && Kite.ServerRandom.Range(0, 100) < 3) {
                        enemyEngineDamaged = true;
                        unit.state.engineDamaged = true;
                        Debug.Log($">>> <color=yellow>ENGINE BROKE DOWN</color>: {unit.name} FROM UNITGROUP: {unit.unitGroup.name} <<<");
                    }

                    break;
            }
            // The scan stops early once both a player and an enemy breakdown have happened.
            if (enemyEngineDamaged && playerBrakeDownHappened) {
                break;
            }
        }
    }

    /// <summary>
    /// Sends at most the first two units to the same point, 10 units toward negative z from
    /// L_obj2_Retreat; any further units are ignored.
    /// </summary>
    private void IssueRetreatOperation(List<ServerUnit> unitList) {
        var retreat = GetLocation("L_obj2_Retreat");
        if (unitList.Count > 0)
            m.SmokeBackUpAndFortify(unitList[0], retreat.position + new Vector3(0, 0, -10f), retreat.rotation.eulerAngles.y, true);
        if (unitList.Count > 1)
            m.SmokeBackUpAndFortify(unitList[1], retreat.position + new Vector3(0, 0, -10f), retreat.rotation.eulerAngles.y, true);
    }

    public override void OnUnitDied(ServerUnit unit) {
        // Counts the alive combat vehicles of G_obj2_other_2 that don't need critical repair. Once
        // that count is at most 2, the retreat is issued again on each further death; for example,
        // four tanks with two lost leaves 2 and starts the retreat.
        if (unit.unitGroup &&  unit.unitGroup.name == "G_obj2_other_2") {
            var tanks = new List<ServerUnit>();
            tanks.AddRange(unit.unitGroup.units.Where(u => u.prototype.IsCombatVehicle() && (u.IsAlive() && !u.NeedCriticalRepair())).ToList());
            if (tanks.Count <= 2) {
                IssueRetreatOperation(tanks);
            }
        } else if (unit.unitGroup &&  passageSouth.Contains(unit.unitGroup)) {
            // A passage side loses its surrender courage only when IsAnyTankLeft reports no tanks
            // across every group on that side.
            if (!m.IsAnyTankLeft(passageSouth)) {
                m.ChangeUnitGroupsSurrenderCourage(passageSouth);
            }
        } else if (unit.unitGroup &&  passageNorth.Contains(unit.unitGroup)) {
            if (!m.IsAnyTankLeft(passageNorth)) {
                m.ChangeUnitGroupsSurrenderCourage(passageNorth);
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup) {
        // Check which objective group has wiped out
        if (passageNorth.Contains(unitGroup)) {

            // Removal keeps each list in step with the groups still standing, and the marker goes
            // away only when the last group of that side is wiped out.
            passageNorth.Remove(unitGroup);
            if (passageNorth.Count <= 0) {
                objectiveMarkers[0].Destroy();
                objectiveMarkers[0] = null;
            }
        } else if (passageSouth.Contains(unitGroup)) {
            passageSouth.Remove(unitGroup);
            if (passageSouth.Count <= 0) {
                objectiveMarkers[1].Destroy();
                objectiveMarkers[1] = null;
            }
        }

        // Count how many groups have wiped out, in order to fire an event when both are destroyed
        if (passageNorth.Count <= 0  &&  passageSouth.Count <= 0) {
            // This check runs after every wipe-out, whichever group it was.
            m.OnObjectiveCompleted(objective);
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
        // Aircraft never trigger locations, and only units with state.player 0 reach the branches
        // below.
        if (unit.GetUnitType() == UnitType.Aircraft) {
            return;
        }
        if (unit.state.player == 0) {
            if (locationName.Contains("SandStorm_Advice")) {
                // Disabling both advice locations makes the flag flip only once; the advice plays
                // at the start of later sandstorms, not here.
                DisableLocation("L_obj2_SandStorm_Advice_1");
                DisableLocation("L_obj2_SandStorm_Advice_2");
                sandStormAdviceEnabled = true;
            } else if (locationName == "L_obj2_North_Trigger") {
                DisableLocation(locationName);
                // flank_3 is merged into flank_2, and the merged group is read one frame later,
                // after the merge call has been issued.
                MoveUnitsToAnotherGroup("G_obj2_flank_3", "G_obj2_flank_2");

                DelayCallNextFrame(() => {
                    // Flank Operations
                    var group = GetUnitGroup("G_obj2_flank_2");
                    // If the flank group has no active units left, the flank, its chatter and its
                    // warning are all skipped.
                    if (group.GetActiveUnitCount(true, false) > 0) {
                        ChangeUnitGroupType(group, UnitGroup.UnitGroupType.Freelancer);
                        AttackMoveOnPath(group, "P_obj2_North_Flank");
                        MissionChatter(Portrait.GE_Sergeant_desert, "addon4_ax03_srgnt_04");
                        m.onGoingMonitoredChatters.Add("addon4_ax03_srgnt_04");
                        SendMinimapWarning(MinimapWarningType.Normal, MissionHelper.GetUnitsCenter(group.units));

                    }
                });
            } else if (locationName == "L_obj2_South_Trigger") {
                DisableLocation(locationName);

                // The south flank acts at once, with no merge and no chatter.
                var obj2FlankOneGroup = GetUnitGroup("G_obj2_flank_1");
                // Flank Operations
                if (obj2FlankOneGroup.GetActiveUnitCount(true, false) > 0) {
                    ChangeUnitGroupType("G_obj2_flank_1", UnitGroup.UnitGroupType.Freelancer);
                    AttackMoveOnPath("G_obj2_flank_1", "P_obj2_South_Flank");
                    SendMinimapWarning(MinimapWarningType.Normal, MissionHelper.GetUnitsCenter(obj2FlankOneGroup.units));
                }
            }
        }
    }

    public override void OnChatterEnded() {
        string chatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        // The opening tank commander line, played 2 s after start, hands the core group to
        // Player1; the handover waits until that line ends.
        if (chatter == "addon4_ax03_tnkcmdr_01") {
            // Activate tank core group for player
            SetPlayerForUnitGroup(m.player1Core, PlayerId.Player1);
            m.player1Core.EnableTargeting(true);
            SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(m.player1Core));
        }
    }

    // Just a random voice when player leaves the area so he will be scared for the coming sandstorm
    private void PlayRandomSandtormAdvice() {
        // if this method requested and there is no secondObjective, that means game ended.
        if (m.secondObjective == null) {
            return;
        }
        // While the advice flag is false the call simply returns without advancing the counter, so
        // the advice for that sandstorm is lost.
        if (!sandStormAdviceEnabled) {
            return;
        }
        if (sandStormAdviceCounter >= 3) {
            return;
        }
        // Each sandstorm start plays the next line in order, up to three in total.
        switch (sandStormAdviceCounter) {
            case 0:
                MissionChatter(Portrait.GE_Sergeant_desert, "addon4_ax03_srgnt_01");
                m.onGoingMonitoredChatters.Add("addon4_ax03_srgnt_01");
                break;

            case 1:
                MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_srgnt_10");
                m.onGoingMonitoredChatters.Add("addon4_ax03_srgnt_10");
                break;

            case 2:
                MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_srgnt_11");
                m.onGoingMonitoredChatters.Add("addon4_ax03_srgnt_11");
                break;
        }
        sandStormAdviceCounter++;
    }

    private void ChangeWeatherToSandStorm() {
        // The new phase is logged as reached only after the changeToSandStorm transition (15 s).
        m.ChangeToWeather((int) Addon4_AX03_Kasserine.WeatherState.SandStorm, changeToSandStorm);
        sandStormCounter++;

        DelayCall(changeToSandStorm, () => {
            Debug.Log($">>> <color=magenta>CURRENT WEATHER STATE IS: SANDSTORM #{sandStormCounter}</color> <<<");
        });
        // The state is set straight away, so engine damage checks treat the transition as
        // sandstorm too.
        m.weatherState = Addon4_AX03_Kasserine.WeatherState.SandStorm;

        // After 15 + 60 = 75 s this timer hands back to HandleWeatherChange, which switches to
        // before-storm.
        StartTimer("DelayCall_ChangeWeatherToBeforeSandstorm", changeToSandStorm + sandStormTimer, () => {
            HandleWeatherChange(m.weatherState);
        });

        Debug.Log($">>> <color=magenta>CHANGING WEATHER TO SANDSTORM #{sandStormCounter}</color> <<<");

        // Sandstorm advices starts right when weather changes
        StartTimer("DelayCall_RandomStormAdviceChatter", changeToSandStorm, PlayRandomSandtormAdvice);

        // Random sandstorm chatters add more flavor to the mission and atmosphere
        StartTimer("DelayCall_RandomStormChatter", changeToSandStorm + Kite.ServerRandom.Range(20, sandStormTimer), () => {
            if (m.secondObjective != null && sandStormChatters.Count > 0 && m.onGoingMonitoredChatters.Count <= 0) {
                var chatter = m.PlayRandomChatterFromDictionary(sandStormChatters);
                // The played key is removed, and once the dictionary is empty no more random lines
                // play.
                sandStormChatters.Remove(chatter);
            }
        });
    }

    private void ChangeWeatherToBeforeSandstorm(int changeTimer) {
        m.ChangeToWeather((int) Addon4_AX03_Kasserine.WeatherState.BeforeStorm, changeTimer);
        beforeStormCounter++;

        DelayCall(changeTimer, () => {
            Debug.Log($">>> <color=magenta>CURRENT WEATHER STATE IS: BEFORE-SANDSTORM #{beforeStormCounter}</color> <<<");
        });

        // Clearing the flag allows one new player breakdown in the next sandstorm.
        playerBrakeDownHappened = false;

        // This if condition is just for handling the very first weather state change
        if (m.weatherState == Addon4_AX03_Kasserine.WeatherState.Normal) {
            StartTimer("DelayCall_ChangeWeatherToSandstorm", changeTimer, () => {
                HandleWeatherChange(m.weatherState);
            });
        }
        else {
            StartTimer("DelayCall_ChangeWeatherToSandstorm", (changeTimer + beforeStormTimer), () => {
                HandleWeatherChange(m.weatherState);
            });
        }

        m.weatherState = Addon4_AX03_Kasserine.WeatherState.BeforeStorm;

        Debug.Log($">>> <color=magenta>CHANGING WEATHER TO BEFORE-SANDSTORM #{beforeStormCounter}</color> <<<");
    }

    // Handle the change of weather dependent on weather state
    private void HandleWeatherChange(Addon4_AX03_Kasserine.WeatherState weatherState) {
        // If there is no objective
        if (m.secondObjective == null) {
            return;
        }
        // if current state is beforestorm then change it to sandstorm
        if (weatherState == Addon4_AX03_Kasserine.WeatherState.BeforeStorm) {
            ChangeWeatherToSandStorm();
        }
        // if current state is sandstorm then change it to beforestorm
        else if (weatherState == Addon4_AX03_Kasserine.WeatherState.SandStorm) {
            ChangeWeatherToBeforeSandstorm(changeToBeforeStorm);
        } else if (weatherState == Addon4_AX03_Kasserine.WeatherState.Normal) {
            // This is a very special condition setup which is mostly executed by the first time game starts
            ChangeWeatherToBeforeSandstorm(30);
        }
    }

    /// <summary>
    /// Wipes every live enemy group with "obj2" in its name, including the flank and attack groups
    /// as well as the passage targets.
    /// </summary>
    public override void OnSkipObjective() {
        foreach (var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
            if (unitGroup.GetActiveUnitCount(true, false) <= 0) {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) {
                continue;
            }
            if (!unitGroup.name.Contains("obj2")) {
                continue;
            }
            MissionHelper.WipeUnitGroup(unitGroup);
        }
    }
}
