/*
 * Runs one mission objective in which the player defends the east attack target against the wave
 * G_wave1 and a staged tank convoy. OnStart hands the right-side forces to Player1 and sends
 * G_wave1 toward a preparation point. The wave's arrival there starts a countdown in
 * OnServerUpdate, which then releases convoy tanks one at a time at fixed tick offsets. Progress
 * lives in stateObj8: positive values keep the update, death and wave logic active, success moves
 * it to -1, and each OnChatterEnded steps it down until the left-side forces are handed over and
 * AL06_Obj9 is created. Shared mission state is read and written through the AL06 instance m.
 */
using UnityEngine;

[System.Serializable]
public class AL06_Obj8 : ObjectiveLogic {
    AL06 m = null;
    Marker markerObj8;
    /// <summary>
    /// Phase is 1 after start, 2 once the wave is in position and 3 once the attack launches; -1,
    /// -2 and -3 form the chatter chain after success, and every handler except OnChatterEnded acts
    /// only while it is positive.
    /// </summary>
    int stateObj8 = 0; 
    int minT, secT;

    bool tcInPosition;
    /// <summary>
    /// Convoy release counter in update ticks, where 0 means idle; each active tick adds one, and
    /// the values 8, 16, 24, 32 and 48 release the next tank.
    /// </summary>
    uint tankDelay;
    const uint DelayAtom = 2;
    /// <summary>
    /// Counted in update ticks from the first tick after start, not from the wave's arrival.
    /// </summary>
    int giveAirDelay = 10;
    /// <summary>
    /// Countdown in update ticks that runs only once tcInPosition is set; the first value shown
    /// after a decrement is 64.
    /// </summary>
    int wave1AttackDelay = 65;

    /// <summary>
    /// Callback passed in OnStart and run when G_wave1 reaches L_wave1firstHere; it chains the
    /// second leg to L_wave1prep, whose arrival OnUnitEnteredLocation handles.
    /// </summary>
    void Wave1AtFirstLoc(UnitGroup unitGroup) {
        DisableLocation("L_wave1firstHere");
        AttackMoveToLocation("G_wave1", "L_wave1prep", MoveMode.Directional);
    }

    public override void OnStart() {
        stateObj8 = 1;
        // Every later handler reads m, so it must be set here before they run.
        m = (AL06)MonoBehaviourSingleton<Mission>.instance;
 
        markerObj8 = objective.AddMarker("L_eastAttackTarget", MarkerType.Defend, MarkerSize.Large);

        AttackMoveToLocation("G_wave1", "L_wave1firstHere", MoveMode.Normal, Wave1AtFirstLoc);

        // Each group below goes to Player1 with offensive behaviour, and all of them except
        // G_rightMain also get a fixed control group from 3 to 6.
        SetPlayerForUnitGroup("G_rightMain", PlayerId.Player1);
        foreach (ServerUnit unit in GetUnitGroup("G_rightMain").units) {
            unit.state.behaviour = UnitState.Behaviour.Offensive;
        }
        SetPlayerForUnitGroup("G_rightLongToms", PlayerId.Player1); 
        foreach (ServerUnit unit in GetUnitGroup("G_rightLongToms").units) {
            unit.state.controlGroupID = ControlGroupID.Group3;
            unit.state.behaviour = UnitState.Behaviour.Offensive;
        }
        SetPlayerForUnitGroup("G_rightTanks", PlayerId.Player1);
        foreach (ServerUnit unit in GetUnitGroup("G_rightTanks").units) {
            unit.state.controlGroupID = ControlGroupID.Group4;
            unit.state.behaviour = UnitState.Behaviour.Offensive;
        }
        SetPlayerForUnitGroup("G_rightInfantry", PlayerId.Player1);
        foreach (ServerUnit unit in GetUnitGroup("G_rightInfantry").units) {
            unit.state.controlGroupID = ControlGroupID.Group5;
            unit.state.behaviour = UnitState.Behaviour.Offensive;
        }

        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
        foreach (ServerUnit unit in GetUnitGroup("G_player1_Core").units) {
            unit.state.controlGroupID = ControlGroupID.Group6;
            unit.state.behaviour = UnitState.Behaviour.Offensive;
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
        // Only the first G_wave1 unit to reach L_wave1prep counts, because tcInPosition blocks
        // repeats; the unitGroup test skips units that have no group.
        if (tcInPosition == false && unit.unitGroup && unit.unitGroup.name == "G_wave1" && locationName == "L_wave1prep") {
            DisableLocation("L_wave1prep");
            ChangeUnitGroupType("G_wave1", UnitGroup.UnitGroupType.Dumb);
            GetUnitGroup("G_wave1").defenseRadius = 2.0f;
            tcInPosition = true;
            // Empty slots in the convoy array are skipped here.
            foreach (ServerUnit tcm in m.tankConvoyMember) {
                if (tcm != null) {
                    tcm.state.isInvulnerable = false;
                }
            }
            // Setting tcInPosition above is what lets the countdown in OnServerUpdate start
            // decrementing.
            stateObj8 = 2;
            CallAirStrike(AircraftType.Recon, "L_wave1_recon", PlayerId.Player3);
            int j;
            // Spawns five rifle units at L_infCreate1 through L_infCreate5.
            for (j = 1; j <= 5; j++) {
                ServerUnit u = CreateUnit(m.geRifle, "L_infCreate" + j, PlayerId.Player2);
                u.state.behaviour = UnitState.Behaviour.Defensive;
            }
            m.eastCreateTimer = 1;

        }
    }
    public override void OnServerUpdate() {
        // All timers below count these ticks, one for every 20 server frames.
        if (m.serverFrameCount % 20u != 0uL)
            return;
        // The flag is cleared before this objective removes itself, so the request is handled
        // once.
        if (m.hideObj == 8) {
            m.hideObj = 0;
            DeleteObjective();
            DestroyObjective();
        }
        if (0 < stateObj8) {
            if (tcInPosition == true && 0 < wave1AttackDelay) {
                wave1AttackDelay--;
                // For example, 64 gives minT 1 and secT 4.
                minT = wave1AttackDelay / 60;
                secT = wave1AttackDelay % 60;
                UpdateObjectiveText("al06_obj08b", minT, secT);
                if (wave1AttackDelay == 0) {
                    UpdateObjectiveText("al06_obj08c");
                    stateObj8 = 3;
                    // The block below raises the counter to 2 in this same tick, so member 5
                    // follows six ticks later.
                    tankDelay = 1;
                    if (m.tankConvoyMember[3].IsAlive()) {
                        m.tankConvoyMember[3].state.trackDamaged = false;
                        m.tankConvoyMember[3].state.engineDamaged = false;
                        AttackMoveOnPath(m.tankConvoyMember[3], "PathTC3");
                    } else {
                        // Set to 5, the counter becomes 6 in this tick and reaches 8 two ticks
                        // later, shortening the wait when this tank is dead.
                        tankDelay = 5;      //in place of step 2
                    }
                }
            }
            if (0uL < tankDelay) {
                tankDelay++;
                if (tankDelay == 8) {         //step 2
                    if (m.tankConvoyMember[5].IsAlive()) {
                        m.tankConvoyMember[5].state.trackDamaged = false;
                        m.tankConvoyMember[5].state.engineDamaged = false;
                        AttackMoveOnPath(m.tankConvoyMember[5], "PathTC3");
                    } else {
                        // After the earlier increment the counter is 13, so it reaches 16 three
                        // ticks later instead of eight; steps 4 and 6 use the same shortcut.
                        tankDelay += 5;       //in place of step 4
                    }
                } else if (tankDelay == 16) {      //step 4
                    if (m.tankConvoyMember[4].IsAlive()) {
                        m.tankConvoyMember[4].state.trackDamaged = false;
                        m.tankConvoyMember[4].state.engineDamaged = false;
                        AttackMoveOnPath(m.tankConvoyMember[4], "PathTC2");
                    } else {
                        tankDelay += 5;
                    }
                } else if (tankDelay == 24) {      //step 6
                    if (m.tankConvoyMember[2].IsAlive()) {
                        m.tankConvoyMember[2].state.trackDamaged = false;
                        m.tankConvoyMember[2].state.engineDamaged = false;
                        AttackMoveOnPath(m.tankConvoyMember[2], "PathTC3");
                    } else {
                        tankDelay += 5;
                    }
                } else if (tankDelay == 32) {      //step 8
                    // This recon strike fires whether or not member 1 is alive.
                    CallAirStrike(AircraftType.Recon, "L_east_air_recon", PlayerId.Player3);
                    if (m.tankConvoyMember[1].IsAlive()) {
                        m.tankConvoyMember[1].state.trackDamaged = false;
                        m.tankConvoyMember[1].state.engineDamaged = false;
                        AttackMoveOnPath(m.tankConvoyMember[1], "PathTC2");
                    } else {
                        // 32 plus 13 gives 45, so step 13 runs three ticks later instead of
                        // sixteen.
                        tankDelay += 13;       //in place of step 13
                    }
                } else if (tankDelay == 48) {     //step 13
                    AttackMoveToLocation("G_wave1", "L_eastAttackTarget");
                    if (m.tankConvoyMember[6].IsAlive()) {
                        m.tankConvoyMember[6].state.trackDamaged = false;
                        m.tankConvoyMember[6].state.engineDamaged = false;
                        AttackMoveToLocation(m.tankConvoyMember[6], "L_eastAttackTarget");
                    }
                    if (m.tankConvoyMember[0].IsAlive()) {
                        m.tankConvoyMember[0].state.trackDamaged = false;
                        m.tankConvoyMember[0].state.engineDamaged = false;
                        AttackMoveOnPath(m.tankConvoyMember[0], "PathTC1");
                    }
                    // Zero stops the increment and ends the sequence; the indices used here need
                    // tankConvoyMember to hold at least seven entries.
                    tankDelay = 0;      //last step - no follow on
                }
            }
            //Commander airstrikes
            if (0 < giveAirDelay) {
                // Fires once, because after reaching zero the guard above stays false.
                giveAirDelay--;
                if (giveAirDelay == 0) {
                    AddAirSupport(PlayerId.Player1, AircraftType.Recon);
                    MissionChatter(Portrait.US_Commander, "cmd_generic07");
                }
            }
        }

    }

    public override void OnUnitDied(ServerUnit unit) {
        if (0 < stateObj8) { 
            // Failure leaves stateObj8 positive, so the other handlers keep running.
            if (unit == m.eastHq) {
                SetObjectiveFailed();
                m.missionFailed = true;
                MissionChatter(Portrait.US_Commander, "al06_cmdr08");
            }
            // Losing any G_wave1 unit cuts the countdown to 1, so the next tick after the wave is
            // in position launches the attack; if the wave has not arrived yet, the 1 waits for
            // tcInPosition.
            if (0 < wave1AttackDelay && unit.unitGroup && unit.unitGroup.name == "G_wave1") {
                wave1AttackDelay = 1;
            }
        }
    }
	public override void OnUnitGroupWipedOut (UnitGroup unitgroup) {
		// Success sets -1, which turns off every positive-state branch and arms OnChatterEnded.
		if (0 < stateObj8 && unitgroup.name == "G_wave1") {
			stateObj8 = -1;
			markerObj8.Destroy();
			SetObjectiveSuccess();
			MissionChatter(Portrait.US_Commander, "cmd_generic02");
		}
	}
	public override void OnChatterEnded() {
        // Each step waits for the previous chatter to end: first generic02 from the wipe-out, then
        // al06_cmdr03.
        if (stateObj8 == -1) {
			stateObj8 = -2;
			MissionChatter(Portrait.US_Commander, "al06_cmdr03", 2.0f);
		} else if (stateObj8 == -2) {
			stateObj8 = -3;
			// Repeats the OnStart handover for the left side, using control groups 3, 7 and 8.
			SetPlayerForUnitGroup("G_main_left", PlayerId.Player1);
			foreach (ServerUnit unit in GetUnitGroup("G_main_left").units) {
				unit.state.behaviour = UnitState.Behaviour.Offensive;
			}
			SetPlayerForUnitGroup("G_leftLongToms", PlayerId.Player1); 
			foreach (ServerUnit unit in GetUnitGroup("G_leftLongToms").units) {
				unit.state.controlGroupID = ControlGroupID.Group3;
				unit.state.behaviour = UnitState.Behaviour.Offensive;
			}
			SetPlayerForUnitGroup("G_leftTanks", PlayerId.Player1);
			foreach (ServerUnit unit in GetUnitGroup("G_leftTanks").units) {
				unit.state.controlGroupID = ControlGroupID.Group7;
				unit.state.behaviour = UnitState.Behaviour.Offensive;
			}
			SetPlayerForUnitGroup("G_leftInfantry", PlayerId.Player1);
			foreach (ServerUnit unit in GetUnitGroup("G_leftInfantry").units) {
				unit.state.controlGroupID = ControlGroupID.Group8;
				unit.state.behaviour = UnitState.Behaviour.Offensive;
			}
			// The next objective is created only after both chatters have ended and the left
			// forces have been handed over.
			CreateObjective<AL06_Obj9>("al06_obj08a");
			m.hideObj = 7;
		}
	}
}
