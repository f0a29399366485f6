/*
 * Objective logic for GE02's third objective: clearing the park and temple enemy groups held in
 * the mission's obj3Park and obj3Temple lists. OnUnitGroupWipedOut removes wiped groups from those
 * lists, and once both are empty it runs the victory sequence. That sequence marks success, hands
 * player1 groups to Player3, makes obj3 and surrender groups surrender, and calls a heavy bomber.
 * The bomber's entry into a trigger location drives a chained cutscene-camera path. Timers and
 * chatter callbacks order the rest: ships leave, prisoners are marked, and the commander's closing
 * line triggers ratings and destroys the objective. OnServerUpdate also launches a one-time
 * flanking attack on the park once the player is there in force.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Addon1_GE02_OBJ3 : ObjectiveLogic
{
    Addon1_GE02 m;
    Marker park, temple;

    /// <summary>
    /// Durations passed to the cutscene camera's MoveOnPath, ZoomTo and TurnTo calls. The final
    /// turn uses victorySceneCamera2 + victorySceneCamera3 so it spans both later path segments.
    /// </summary>
    float timeToSnapToSpline = 2;
    float victorySceneCamera1 = 10, victorySceneCamera2 = 10, victorySceneCamera3 = 10;

    /// <summary>
    /// Crew unloaded during the surrender. They are marked as prisoners only when the
    /// "unloadingSurender" timer, started at 2, ends.
    /// </summary>
    List<ServerUnit> unloadingSurrenderingUnits;

    UnitGroup surrenderGroup;

    /// <summary>
    /// True from CameraMoveStarted until the P_Camera_3 path finishes; while set, OnServerUpdate
    /// turns nearby surrendering infantry into prisoners.
    /// </summary>
    bool surrenderCamera;


    ServerUnit finalBomber;
    /// <summary>
    /// Stays 0 until victory; setting it to 1 makes OnUnitGroupWipedOut ignore all later wipeouts.
    /// </summary>
    int obj3State;
    /// <summary>
    /// Holds 0 until a park unit enters combat, 1 while the flanking check is pending, and 2 once
    /// that check has run.
    /// </summary>
    int playerArrivedToPark;

    public override void OnStart()
    {
        m = (Addon1_GE02)MonoBehaviourSingleton<Mission>.instance;

        m.ivanhoeReshootTime = 120;

        m.OnObjectiveActivated(objective);

        park = objective.AddMarker("L_obj3_park", MarkerType.Attack, MarkerSize.Large);
        temple = objective.AddMarker("L_obj3_temple", MarkerType.Attack, MarkerSize.Large);

        unloadingSurrenderingUnits = new List<ServerUnit>();

        IncreaseLevelLimits();

        foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            // Groups with no active units are skipped, so only living obj3 groups are revealed.
            if (ug.GetActiveUnitCount() <= 0) continue;

            if (ug.name.Contains("obj3"))
            {
                ug.ShowUnitGroup(true);
            }
        }

        surrenderGroup = GetUnitGroup("G_surrendering_infantry");

    }

    public override void OnServerUpdate()
    {
        if (surrenderCamera)
        {
            foreach (ServerUnit ug in surrenderGroup.units)
            {
                if (!ug.state.isPrisoner)
                {
                    // Compares absolute x values. For example, with the camera at x=100, a unit at
                    // x=95 gives 95-100=-5<10 and becomes a prisoner, while a unit at x=115 gives
                    // 15 and does not.
                    if (Mathf.Abs(ug.ServerPosition.x) - Mathf.Abs(m.cutsceneCamera.position.x) < 10)
                    {
                        ug.state.isPrisoner = true;
                    }
                }

            }
        }

        // Throttled to every 20th server frame and to mission seconds divisible by 5. It fires
        // once the player has more than 5 units in the park counter. Setting playerArrivedToPark
        // to 2 and disabling the location keeps it from firing again.
        if (m.serverFrameCount % 20 == 0 && playerArrivedToPark == 1 && m.missionTimerSec % 5 == 0 && GetPlayerUnitCount(PlayerId.Player1, "L_obj3_parkPlayer1Counter") > 5)
        {
            // The bridge counts as fixed only if no G_bridge01 unit is still repairable; an empty
            // group also counts as fixed.
            bool bridgeFixed = true;
            foreach (ServerUnit s in GetUnitGroup("G_bridge01").units)
            {
                if (s.IsRepairableBridge())
                {
                    bridgeFixed = false;
                }
            }

            if (bridgeFixed)
            {
                GetUnitGroup("G_obj3_park_2").ShowUnitGroup(true);
                AttackMoveToLocation("G_obj3_park_2", "L_obj3_park");

                MissionChatter(Portrait.GE_Sergeant, "a1_ge02_srgnt04", 0, 2, MissionVoiceMode.Normal);

                foreach (ServerUnit s in GetUnitGroup("G_bridge01").units)
                {
                    // After the flanking group is sent in, the bridge units become invulnerable.
                    s.state.isInvulnerable = true;
                }
                
            }
            else
            {
                // remove park 2 from the list
                m.obj3Park.Remove(GetUnitGroup("G_obj3_park_2"));
            }

            // Reached in both branches, so the check runs exactly once whether or not park 2
            // attacks.
            playerArrivedToPark = 2;
            DisableLocation("L_obj3_parkPlayer1Counter");
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (playerArrivedToPark == 0)
        {
            // unit.unitGroup is tested as a Unity object, so units without a live group are
            // ignored. Only a unit from a park group, not a temple group, moves the state to 1.
            if (unit.unitGroup && m.obj3Park.Contains(unit.unitGroup))
            {
                playerArrivedToPark = 1;
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        // Guards against running the victory sequence twice.
        if (obj3State > 0) return;

        if (m.obj3Park.Contains(unitGroup))
        {
            m.obj3Park.Remove(unitGroup);

            if (m.obj3Park.Count <= 0)
            {
                // Whichever list empties first clears airCraftNeeded and destroys its own marker.
                m.airCraftNeeded = false;
                park.Destroy();
            }
        }
        if (m.obj3Temple.Contains(unitGroup))
        {
            m.obj3Temple.Remove(unitGroup);

            if (m.obj3Temple.Count <= 0)
            {
                m.airCraftNeeded = false;
                temple.Destroy();
            }
        }

        // This runs after any wipeout, not only park or temple ones, but the obj3State guard above
        // limits the victory to one run.
        if (m.obj3Park.Count <= 0 && m.obj3Temple.Count <= 0)
        {
            initiateVictoryScene();
            obj3State = 1;
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // The camera first turns to 60 immediately and follows P_CameraBomber_1. When that
        // finishes, it follows P_CameraBomber_2 while turning to 80, and the Ivanhoe convoy
        // starts. After that, P_Camera_1 runs with the start and end callbacks, zooms, and turns
        // to 120 and then 140.
        if (unit == finalBomber)
        {
            if (locationName == "L_obj3_bomberTurnTrigger")
            {
                DisableLocation("L_obj3_bomberTurnTrigger");
                m.cutsceneCamera.MoveOnPath("P_CameraBomber_1", 1, 4, null, delegate
                {
                    m.cutsceneCamera.MoveOnPath("P_CameraBomber_2", 0, 3, null, delegate
                    {
                        m.cutsceneCamera.MoveOnPath("P_Camera_1", timeToSnapToSpline, victorySceneCamera1, CameraMoveStarted, CameraMoveEnded);
                        m.cutsceneCamera.ZoomTo(0, timeToSnapToSpline, delegate {
                            m.cutsceneCamera.TurnTo(120, victorySceneCamera1, delegate {
                                m.cutsceneCamera.TurnTo(140, victorySceneCamera2 + victorySceneCamera3);
                            });
                        });
                    });
                    m.cutsceneCamera.TurnTo(80, 3 + timeToSnapToSpline);

                    StartConvoyOnPath("G_Ivanhoe", "P_IVANHOE_OUT", MoveMode.EdgeWalk, ConvoyOptions.FollowSpline);
                });
                m.cutsceneCamera.TurnTo(60, 3);
            }
        }
    }

    /// <summary>
    /// Units carrying crew have their crew unloaded into unloadingSurrenderingUnits, to be marked
    /// later by timer. Units without crew become prisoners at once.
    /// </summary>
    void unitGroupSurrender(UnitGroup unitGroup)
    {
        for (int i = unitGroup.units.Count - 1; i >= 0; i--)
        {
            ServerUnit u = unitGroup.units[i];
            if (u.crewManager.units.Count > 0)
            {
                List<ServerUnit> unloadedUnits = new List<ServerUnit>();
                u.crewManager.UnloadAllUnit(unloadedUnits);
                foreach (ServerUnit su in unloadedUnits)
                {
                    unloadingSurrenderingUnits.Add(su);
                }
            }
            else
            {
                u.state.isPrisoner = true;
            }
        }
    }

    void initiateVictoryScene()
    {
        // Marking success and disabling player defeat come first, so the player's groups can be
        // handed to Player3 below without losing the mission.
        SetObjectiveSuccess();
        m.victoryScene = true;
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
        m.RemoveArtilleryMarker();

        GetUnitGroup("G_detectorDummies_victoryScene").ShowUnitGroup(true);
        GetUnitGroup("G_detectorDummies_Ivanhoe").ShowUnitGroup(true);

        IncreaseLevelLimits();

        foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            // Empty groups and any group named with "mines" are left untouched.
            if (ug.GetActiveUnitCount() <= 0 || ug.name.Contains("mines")) continue;

            // Name checks are ordered, so a group whose name contains both "player1" and "obj3"
            // only changes owner.
            if (ug.name.Contains("player1"))
            {
                SetPlayerForUnitGroup(ug.name, PlayerId.Player3);
            }
            else if (ug.name.Contains("obj3"))
            {
                ChangeUnitGroupType(ug.name, UnitGroup.UnitGroupType.Dumb);
                unitGroupSurrender(ug);
            }
            else if (ug.name.Contains("surrender"))
            {
                ug.ShowUnitGroup(true);
                
                // Every surrender group is revealed, but only the vehicle group actually
                // surrenders.
                if (ug.name == "G_surrendering_vehicles")
                {
                    unitGroupSurrender(ug);
                }
            }
            else if (ug.name.Contains("ship"))
            {
                ug.ShowUnitGroup(true);
            }
        }

        // Garrisons of the three building lists are unloaded into the pending prisoner list; null
        // entries are skipped.
        foreach (ServerUnit su in m.obj1_buildings)
        {
            if (su != null) 
                if (su.crewManager.units.Count > 0)
                {
                    List<ServerUnit> unloadedUnits = new List<ServerUnit>();
                    su.crewManager.UnloadAllUnit(unloadedUnits); 
                    foreach (ServerUnit su2 in unloadedUnits)
                    {
                        unloadingSurrenderingUnits.Add(su2);
                    }
                }
        }

        foreach (ServerUnit su in m.obj2_buildings)
        {
            if (su != null)
                if (su.crewManager.units.Count > 0)
                {
                    List<ServerUnit> unloadedUnits = new List<ServerUnit>();
                    su.crewManager.UnloadAllUnit(unloadedUnits); 
                    foreach (ServerUnit su2 in unloadedUnits)
                    {
                        unloadingSurrenderingUnits.Add(su2);
                    }
                }
        }

        foreach (ServerUnit su in m.obj3_buildings)
        {
            if (su != null)
                if (su.crewManager.units.Count > 0)
                {
                    List<ServerUnit> unloadedUnits = new List<ServerUnit>();
                    su.crewManager.UnloadAllUnit(unloadedUnits);
                    foreach (ServerUnit su2 in unloadedUnits)
                    {
                        unloadingSurrenderingUnits.Add(su2);
                    }
                }
        }

        // Player3 aircraft are removed before the strike below calls in the new bomber.
        foreach (ServerUnit su in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (su.GetUnitType() == UnitType.Aircraft && su.state.player == PlayerId.Player3)
            {
                RemoveUnit(su);
            }
        }

        // Both timers run for 2: the camera starts following finalBomber, and the unloaded crews
        // become prisoners.
        StartTimer("VictoryScene_EnableServerCamera", 2);

        SetAirSupport(PlayerId.Player3, AircraftType.HeavyBomber, 1, 1);
        // finalBomber is kept so OnUnitEnteredLocation can react to this bomber alone.
        finalBomber = CallAirStrike(AircraftType.HeavyBomber, "L_obj3_bomberLoc", PlayerId.Player3);

        m.EnableCameraCutsceneMode();

        StartTimer("unloadingSurender", 2);
    }

    /// <summary>
    /// Removes each ship when its exit convoy completes.
    /// </summary>
    void OnShipArrived(ServerUnit unit, UnitCommand cmd)
    {
        RemoveUnit(unit);
    }

    public override void OnTimerEnded(string timer)
    {
        if (timer == "unloadingSurender")
        {
            foreach (ServerUnit su in unloadingSurrenderingUnits)
            {
                su.state.isPrisoner = true;
            }
        }
        else if (timer == "VictoryScene_EnableServerCamera")
        {
            m.cutsceneCamera.FollowUnit(finalBomber, 3);
        }
        else if (timer == "VictoryScene_FinalCut")
        {

            StartConvoyOnPath("G_Ivanhoe", "P_IVANHOE_OUT", MoveMode.EdgeWalk, ConvoyOptions.FollowSpline);

            m.cutsceneCamera.MoveOnPath("P_Camera_1", timeToSnapToSpline, victorySceneCamera1, CameraMoveStarted, CameraMoveEnded);
            m.cutsceneCamera.ZoomTo(0, timeToSnapToSpline, delegate {
                m.cutsceneCamera.TurnTo(45, victorySceneCamera1, delegate {
                    m.cutsceneCamera.TurnTo(-45, victorySceneCamera2 + victorySceneCamera3);
                });
            });
        }
        else if (timer == "VictoryScene_DisableServerCamera")
        {
            m.DisableCameraCutsceneMode();
        }
        else if (timer == "VictoryScene_Ship_1")
        {
            StartConvoyOnPath("G_ship_1", "P_Ship_1_Out", MoveMode.EdgeWalk, ConvoyOptions.FollowSpline, OnShipArrived);
        }
        else if (timer == "VictoryScene_Ship_2")
        {
            StartConvoyOnPath("G_ship_2", "P_Ship_2_Out", MoveMode.EdgeWalk, ConvoyOptions.FollowSpline, OnShipArrived);
        }
        else if (timer == "VictoryScene_Ship_3")
        {
            StartConvoyOnPath("G_ship_3", "P_Ship_3_Out", MoveMode.EdgeWalk, ConvoyOptions.FollowSpline, OnShipArrived);
        }
    }

    /// <summary>
    /// Plays the commander line, whose end OnChatterEnded uses to finish the mission. The camera
    /// then continues through P_Camera_2 and P_Camera_3 and stops prisoner marking afterwards.
    /// </summary>
    void CameraMoveEnded()
    {
        MissionChatter(Portrait.GE_Commander, "a1_ge02_cmdr04");

        m.cutsceneCamera.MoveOnPath("P_Camera_2", 0, victorySceneCamera2, null, delegate {
            m.cutsceneCamera.MoveOnPath("P_Camera_3", 0, victorySceneCamera3, null, delegate {
                surrenderCamera = false;
            });
        });

    }

    void CameraMoveStarted()
    {
        surrenderCamera = true;

        MissionChatter(Portrait.GE_Sergeant, "a1_ge02_srgnt06");

        // Ships leave in staggered order: ship 3 at 1, ship 2 at 3, and ship 1 at 6.
        StartTimer("VictoryScene_Ship_3", 1);
        StartTimer("VictoryScene_Ship_2", 3);
        StartTimer("VictoryScene_Ship_1", 6);
    }

    public override void OnChatterEnded()
    {
        // Dispatches on the code of the chatter that just ended.
        string chatterText = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (chatterText == "a1_ge02_srgnt04")
        {
            SendMinimapWarning(MinimapWarningType.Normal, "L_obj3_flankingWarning");
        }
        if (chatterText == "a1_ge02_cmdr04")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            DestroyObjective();
        }
    }

    /// <summary>
    /// Zeroes the health of every unit in the remaining park and temple groups.
    /// </summary>
    public override void OnSkipObjective()
    {
        foreach (UnitGroup unitGroup in m.obj3Park)
        {
            foreach (ServerUnit unit in unitGroup.units)
            {
                unit.state.hp = 0;
            }
        }
        foreach (UnitGroup unitGroup in m.obj3Temple)
        {
            foreach (ServerUnit unit in unitGroup.units)
            {
                unit.state.hp = 0;
            }
        }
    }
}
