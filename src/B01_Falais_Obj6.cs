/*
 * Runs the sixth objective of the B01_Falais mission. On start it marks the objective area, arms
 * two air-raid trigger locations and puts infantry groups into buildings. It also sends an
 * anti-tank squad at the mission's pzIV and orders up to four named tanks to fort positions. Every
 * twentieth server frame it pulls grenade-less anti-tank infantry back into a building and tests
 * whether the whole player group stands in the objective area. Success plays a sergeant line, and
 * victory follows five seconds after that line ends.
 */
using UnityEngine;

[System.Serializable]
public class B01_Falais_Obj6 : ObjectiveLogic
{
    /// <summary>
    /// Cached mission singleton, set in OnStart; every other method reads it, so OnStart must run
    /// first.
    /// </summary>
    private B01_Falais m;
    /// <summary>
    /// Replaced in OnStart by the marker the objective creates.
    /// </summary>
    private Marker obj6Marker = new Marker();

    internal UnitGroup vsTankGroup;
    internal ServerUnit vsTankBuilding;

    /// <summary>
    /// Latch for VictoryCheck: once true the check returns at once, so the chatter, marker removal
    /// and success happen a single time.
    /// </summary>
    private bool victoryDone;

    public override void OnStart()
    {
        // The cast throws if the running mission is not a B01_Falais.
        m = (B01_Falais)MonoBehaviourSingleton<Mission>.instance;

        obj6Marker = objective.AddMarker("Loc_Obj_6", MarkerType.Normal, MarkerSize.Large);
        SendMinimapWarning(MinimapWarningType.POI, "Loc_Obj_6");

        GetLocation("Loc_airbomber_1").activeLocation = true;
        GetLocation("Loc_airbomber_2").activeLocation = true;

        LoadGroupIntoUnit("G_P2_inf_2", GetUnitByName("building_2"));
        LoadGroupIntoUnit("G_P2_house_defenders", GetUnitByName("building_defenders"));
        vsTankBuilding = GetUnitByName("vsTankBuilding");

        vsTankGroup = GetUnitGroup("G_P2_vs_tank");
        // Each squad member is made active and told to attack the mission's pzIV.
        foreach (ServerUnit unit in vsTankGroup.units) {
            unit.state.isDumb = false;
            AttackUnit(unit, m.pzIV);
        }

        m.patrolMoveMode = MoveMode.Normal;

        // The four tank blocks follow one pattern: skip a missing or dead tank, else move it to
        // its fort location facing that location's yaw. On completion the delegate looks the tank
        // up again by name and marks it fortified.
        if (GetUnitByName("GE_PzIII-E_fort1") != null && GetUnitByName("GE_PzIII-E_fort1").IsAlive())
        {
            UnitCommand command_0 = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            command_0.targetPoint = GetLocation("Loc_fort1").position;
            command_0.direction = GetLocation("Loc_fort1").rotation.eulerAngles.y;
            command_0.CompletionDelegate = delegate (ServerUnit u, UnitCommand c) {
                GetUnitByName("GE_PzIII-E_fort1").state.isFortified = true;
            };
            GetUnitByName("GE_PzIII-E_fort1").ExecuteCommand(command_0, true);
        }

        if (GetUnitByName("GE_PzII-D_fort2") != null && GetUnitByName("GE_PzII-D_fort2").IsAlive())
        {
            UnitCommand command_1 = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            command_1.targetPoint = GetLocation("Loc_fort2").position;
            command_1.direction = GetLocation("Loc_fort2").rotation.eulerAngles.y;
            command_1.CompletionDelegate = delegate (ServerUnit u, UnitCommand c) {
                GetUnitByName("GE_PzII-D_fort2").state.isFortified = true;
            };
            GetUnitByName("GE_PzII-D_fort2").ExecuteCommand(command_1, true);
        }

        if (GetUnitByName("GE_PzIII-E_fort3") != null && GetUnitByName("GE_PzIII-E_fort3").IsAlive())
        {
            UnitCommand command_2 = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            command_2.targetPoint = GetLocation("Loc_fort3").position;
            command_2.direction = GetLocation("Loc_fort3").rotation.eulerAngles.y;
            command_2.CompletionDelegate = delegate (ServerUnit u, UnitCommand c) {
                GetUnitByName("GE_PzIII-E_fort3").state.isFortified = true;
            };
            GetUnitByName("GE_PzIII-E_fort3").ExecuteCommand(command_2, true);
        }

        if (GetUnitByName("GE_PzII-D_fort4") != null && GetUnitByName("GE_PzII-D_fort4").IsAlive())
        {
            UnitCommand command_3 = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            command_3.targetPoint = GetLocation("Loc_fort4").position;
            command_3.direction = GetLocation("Loc_fort4").rotation.eulerAngles.y;
            command_3.CompletionDelegate = delegate (ServerUnit u, UnitCommand c) {
                GetUnitByName("GE_PzII-D_fort4").state.isFortified = true;
            };
            GetUnitByName("GE_PzII-D_fort4").ExecuteCommand(command_3, true);
        }
    }

    public override void OnServerUpdate()
    {
        // Throttles the checks to frames 0, 20, 40 and so on.
        if (m.serverFrameCount % 20 != 0)
            return;

        InfantryVsTank();
        VictoryCheck();
    }

    public void InfantryVsTank()
    {
        // Squad handling applies only while the pzIV belongs to Player 1.
        if (m.pzIV.state.player != PlayerId.Player1)
            return;

        foreach (ServerUnit unit in vsTankGroup.units)
        {
            // A unit is sent into vsTankBuilding only when it has neither smoke grenades nor
            // grenades; one left of either keeps it out.
            if (unit.state.resources.smokeGrenade == 0 && unit.state.resources.grenade == 0)
            {
                LoadUnit(unit, vsTankBuilding);
            }
        }
    }

    public override void OnChatterEnded()
    {
        // Only the line queued by VictoryCheck ends the mission; other chatter is ignored.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "B01_Falais_Sergeant_17")
        {
            DelayCall(5f, delegate() {
                MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
                DestroyObjective();
            });
        }
    }

    public void VictoryCheck()
    {
        if (victoryDone == true)
            return;

        // Starts as true and any player unit outside Loc_Obj_6 clears it, so it stays true only if
        // all are inside. An empty player group passes at once.
        victoryDone = true;

        foreach (ServerUnit unit in m.playerGroup.units)
        {
            if (!unit.IsInLocation("Loc_Obj_6"))
                victoryDone = false;
        }

        if (victoryDone == true)
        {
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_17", 0f, 2f, MissionVoiceMode.Normal);

            GetLocation("Loc_Obj_6").activeLocation = false;
            obj6Marker.Destroy();
            SetObjectiveSuccess();
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Each trigger is handled the same way: its location is switched off, then Player 2 is
        // granted one aircraft before each of three strikes. These are a heavy bomber now and
        // tactical bombers at 4 and 10 seconds.
        if (unit.state.player == PlayerId.Player1 && (locationName == "Loc_airbomber_1"))
        {
            GetLocation(locationName).activeLocation = false;

            m.AddAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 1, 1);

            CallAirStrike(AircraftType.HeavyBomber, "Loc_airbomber_1_target_1", PlayerId.Player2);

            DelayCall(4f, delegate() {
                m.AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);
                CallAirStrike(AircraftType.TacBomber, "Loc_airbomber_1_target_2", PlayerId.Player2);
            });

            DelayCall(10f, delegate() {
                m.AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);
                // Both triggers aim their third strike at the shared Loc_airbomber_target.
                CallAirStrike(AircraftType.TacBomber, "Loc_airbomber_target", PlayerId.Player2);
            });
        }

        if (unit.state.player == PlayerId.Player1 && (locationName == "Loc_airbomber_2"))
        {
            GetLocation(locationName).activeLocation = false;

            m.AddAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 1, 1);

            CallAirStrike(AircraftType.HeavyBomber, "Loc_airbomber_2_target_1", PlayerId.Player2);

            DelayCall(4f, delegate() {
                m.AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);
                CallAirStrike(AircraftType.TacBomber, "Loc_airbomber_2_target_2", PlayerId.Player2);
            });

            DelayCall(10f, delegate() {
                m.AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);
                CallAirStrike(AircraftType.TacBomber, "Loc_airbomber_target", PlayerId.Player2);
            });
        }
    }
}
