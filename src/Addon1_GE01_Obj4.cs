/*
 * Runs the town assault stage and its victory cutscene. OnStart reveals the obj4 groups, blocks
 * defender targeting, places four attack markers and starts a patrol; location triggers then
 * re-enable targeting block by block, and retreats send helper groups in. Wiped-out groups are
 * struck from four mission-shared lists, each list's marker goes when it empties, and once all
 * four are empty the stage succeeds and VictoryScene starts. The cutscene runs as a chain:
 * surrender timer, camera path with HaltChatter starting a timed prisoner spawn in OnServerUpdate,
 * VictorySceneEnding, and the victory rating after the last chatter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

[System.Serializable]
public class Addon1_GE01_Obj4 : ObjectiveLogic
{
    Addon1_GE01 m;
    Marker firstPoint;
    Marker secondPoint;
    Marker artilleryBatsion;
    Marker townCentre;
    List<ServerUnit> surrenderingEnemy;
    /// <summary>
    /// Frame count that prisoner spawn offsets are measured from; set in HaltChatter and moved
    /// forward after each house.
    /// </summary>
    int frameCountAtStart = 0;
    bool isCreatingSurrenderingUnits = false;
    /// <summary>
    /// Frames after frameCountAtStart for the next spawn, stepping 7, 14, 21, 28 within one house.
    /// </summary>
    int createTimeShift = 7;
    /// <summary>
    /// House number for the next spawn, counted down from 4 to 1.
    /// </summary>
    int createIndex = 4;
    /// <summary>
    /// Second value of the first camera path move, also used to space the houses.
    /// </summary>
    float moveOnSpline_1 = 15.0f;
    /// <summary>
    /// Becomes 1 on success so the victory scene starts only once.
    /// </summary>
    int obj4State = 0;
    ServerUnit sniperToWarnAbout;
    bool sniperWarningChatterTold = false;
    UnitGroup cityPatrol = null;

    public override void OnStart()
    {
        m = (Addon1_GE01)Mission.instance;
        this.surrenderingEnemy = new List<ServerUnit>();
        
        // Only groups that still have active units and whose name contains obj4 are revealed.
        foreach (UnitGroup group in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (!(group.GetActiveUnitCount(true, false) > 0))
            {
                continue;
            }
            if (group.name.Contains("obj4"))
            {
                group.ShowUnitGroup(true);
            }
        }

        // Defenders start unable to target; triggers in OnUnitEnteredLocation switch it on per
        // block.
        foreach (UnitGroup g in this.m.obj4_firstPoint)
        {
            g.EnableTargeting(false);
        }
        foreach (UnitGroup g in this.m.obj4_secondPoint)
        {
            g.EnableTargeting(false);
        }

        this.GetUnitGroup("G_obj4_def_2").EnableTargeting(false);
        this.GetUnitGroup("G_obj4_def_3").EnableTargeting(false);
        this.GetUnitGroup("G_obj4_def_4").EnableTargeting(false);

        this.IncreaseLevelLimits();

        this.firstPoint = this.objective.AddMarker("L_obj4_firstPoint", MarkerType.Attack, MarkerSize.Small);
        this.secondPoint = this.objective.AddMarker("L_obj4_secondPoint", MarkerType.Attack, MarkerSize.Small);
        this.artilleryBatsion = this.objective.AddMarker("L_obj4_artilleryBastion", MarkerType.Attack, MarkerSize.Small);
        this.townCentre = this.objective.AddMarker("L_obj4_townCentre", MarkerType.Attack, MarkerSize.Large);

        this.cityPatrol = GetUnitGroup("G_obj4_patrol_1");
        AttackMoveOnPath("G_obj4_patrol_1", "P_obj4_patrolPath_1", MoveMode.Patrol);

        MissionChatter(Portrait.GE_Commander, "cmd_generic06");
    }

    public override void OnServerUpdate()
    {
        // Spawns one prisoner whenever the frame count equals start plus shift; the match is
        // exact, so each spawn needs an update on that very frame.
        if (this.isCreatingSurrenderingUnits && (MonoBehaviourSingleton<GameLogic>.instance.frameCount == this.frameCountAtStart + this.createTimeShift))
        {
            ServerUnit unit = CreateUnit(this.m.fr_rifle, "L_obj4_Victory_HouseCreate_" + this.createIndex.ToString(), PlayerId.Player2);
            unit.state.isDumb = true;
            // The rifleman goes to a random point within 5 units of the house's move-to spot and
            // is flagged a prisoner when that order finishes.
            AttackMoveToPoint(unit, Kite.ServerRandom.PosAround(GetLocation("L_obj4_Victory_HouseCreate_MoveTo_" + this.createIndex.ToString()).position, 0.0f, 5.0f), MoveMode.Normal, (executor, command) => { executor.state.isPrisoner = true; });

            // After a house's fourth spawn (shift 28, 28 / 7 = 4) the start moves on 15 × 20 / 5 =
            // 60 frames and the shift resets. With start S, house 4 spawns at S+7 to S+28 and
            // house 3 at S+67 to S+88; after houses 4 to 1, sixteen units in all, spawning stops.
            if ((this.createTimeShift / 7) == 4)
            {
                this.frameCountAtStart += (int)(this.moveOnSpline_1 * 20.0f / 5.0f);
                this.createTimeShift = 0;
                this.createIndex--;
                if (this.createIndex == 0)
                {
                    this.isCreatingSurrenderingUnits = false;
                }
            }
            this.createTimeShift += 7;
        }

        // The rest runs only on every 20th server frame.
        if (this.m.serverFrameCount % 20uL != 0uL)
        {
            return;
        }
        // When mission seconds are a multiple of 60 on such a frame, the patrol's ground vehicles
        // are refuelled to 1.
        if (this.m.missionTimerSec % 60uL == 0uL)
        {
            foreach (ServerUnit unit in this.cityPatrol.units)
            {
                if (unit.IsGroundVehicle())
                {
                    unit.state.resources.fuel = 1.0f;
                }
            }
        }
    }

    /// <summary>
    /// Finish callback of the help_3 path move: each unit carrying passengers drops them; a group
    /// with no active units is skipped.
    /// </summary>
    void UnloadOnFinish(UnitGroup unitGroup)
    {
        if (unitGroup.GetActiveUnitCount(true) <= 0)
        {
            return;
        }

        for (int i = (unitGroup.units.Count - 1); i >= 0; i--)
        {
            ServerUnit unit = unitGroup.units[i];

            if (unit.crewManager.HasPassengers())
            {
                unit.crewManager.UnloadPassengers(null);
            }
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Only the first sniper in combat is remembered; the minimap warning waits until this
        // chatter ends and needs the sniper still alive.
        if (!this.sniperWarningChatterTold && unit.prototype == this.m.fr_sniper)
        {
            this.sniperWarningChatterTold = true;
            this.sniperToWarnAbout = unit;
            MissionChatter(Portrait.GE_Rifleman, "ge_rifle_generic07");
        }
    }

    /// <summary>
    /// Each retreat brings in the next group: house group 1 calls help_1, house group 2 calls
    /// help_2 and sends help_3 along a path to unload, and help_4 calls help_5.
    /// </summary>
    public override void OnUnitGroupRetreated(UnitGroup unitGroup)
    {
        if(unitGroup.name == "G_obj4_houseGroup_1")
        {
            this.MoveToLocation("G_obj4_help_1", "L_obj4_help_1_moveTo");
        }

        if (unitGroup.name == "G_obj4_houseGroup_2")
        {
            this.AttackMoveToLocation("G_obj4_help_2", "L_obj4_help_2_moveTo");

            this.MoveOnPath("G_obj4_help_3", "P_obj4_help_3_movePath", MoveMode.Normal, this.UnloadOnFinish);
        }

        if (unitGroup.name == "G_obj4_help_4")
        {
            this.AttackMoveOnPath("G_obj4_help_5", "P_obj4_help_5_movePath");
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.GetUnitType() == UnitType.Aircraft)
        {
            return;
        }

        // Only Player1 units fire these triggers. This first one is not disabled, so each entry
        // repeats the welcome group's smoke if grenades remain, the courage reset and the help_6
        // order.
        if ( (unit.state.player == PlayerId.Player1) && (locationName == "L_obj4_infantryEntrance") )
        {
            UnitGroup group = this.GetUnitGroup("G_obj4_infantryWelcome_1");
            foreach (ServerUnit guy in group.units)
            {
                if (guy.state.resources.smokeGrenade > 0)
                {
                    guy.ExecuteCommand(new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade, this.GetLocation(locationName).position, 0f), true);
                }
            }
            group.courage = UnitGroup.CourageLevel.Normal;
            this.AttackMoveToLocation("G_obj4_help_6", "L_obj4_help_6_moveTo");

        }
        else if ( (unit.state.player == PlayerId.Player1) && (locationName == "L_obj4_secondPoint_targetingActivate") )
        {
            foreach (UnitGroup g in this.m.obj4_secondPoint)
            {
                g.EnableTargeting(true);
            }
            // Disabling the trigger makes each targeting switch one-shot.
            this.DisableLocation("L_obj4_secondPoint_targetingActivate");
        }
        else if ( (unit.state.player == PlayerId.Player1) && (locationName == "L_obj4_houseBlock_4_targetingActivate") )
        {
            UnitGroup g = this.GetUnitGroup("G_obj4_def_3");
            g.EnableTargeting(true);
            this.DisableLocation("L_obj4_houseBlock_4_targetingActivate");
        }

        else if ((unit.state.player == PlayerId.Player1) && locationName.Contains("obj4_firstPoint_targetingActivate"))
        {
            foreach (UnitGroup g in this.m.obj4_firstPoint)
            {
                g.EnableTargeting(true);
            }
            this.DisableLocation("L_obj4_firstPoint_targetingActivate_1");
            this.DisableLocation("L_obj4_firstPoint_targetingActivate_2");
        }

        else if ((unit.state.player == PlayerId.Player1) && (locationName == "L_obj4_houseBlock_2_targetingActivate"))
        {
            UnitGroup g = this.GetUnitGroup("G_obj4_def_4");
            g.EnableTargeting(true);
            this.DisableLocation("L_obj4_houseBlock_2_targetingActivate");
        }

        else if ((unit.state.player == PlayerId.Player1) && locationName.Contains("obj4_houseBlock_1_targetingActivate"))
        {
            UnitGroup g = this.GetUnitGroup("G_obj4_def_2");
            g.EnableTargeting(true);
            this.DisableLocation("L_obj4_houseBlock_1_targetingActivate_1");
            this.DisableLocation("L_obj4_houseBlock_1_targetingActivate_2");
            this.DisableLocation("L_obj4_houseBlock_1_targetingActivate_3");
            this.DisableLocation("L_obj4_houseBlock_1_targetingActivate_4");
        }

    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        // Each list is shared with the mission object and shrinks here; its marker goes once it is
        // empty.
        if (this.m.obj4_firstPoint.Contains(unitGroup))
        {
            this.m.obj4_firstPoint.Remove(unitGroup);
            if(this.m.obj4_firstPoint.Count <= 0)
            {
                this.firstPoint.Destroy();
            }
        }

        if (this.m.obj4_secondPoint.Contains(unitGroup))
        {
            this.m.obj4_secondPoint.Remove(unitGroup);
            if(this.m.obj4_secondPoint.Count <= 0)
            {
                this.secondPoint.Destroy();
            }
        }

        if (this.m.obj4_townCenter.Contains(unitGroup))
        {
            this.m.obj4_townCenter.Remove(unitGroup);
            if(this.m.obj4_townCenter.Count <= 0)
            {
                this.townCentre.Destroy();
            }
        }

        if (this.m.obj4_artilleryBastian.Contains(unitGroup))
        {
            this.m.obj4_artilleryBastian.Remove(unitGroup);
            if(this.m.obj4_artilleryBastian.Count <= 0)
            {
                this.artilleryBatsion.Destroy();
            }
        }

        if (this.obj4State == 0)
        {
            // The state check keeps success and the cutscene from running twice.
            if ((this.m.obj4_firstPoint.Count <= 0) && (this.m.obj4_secondPoint.Count <= 0) && (this.m.obj4_artilleryBastian.Count <= 0) && (this.m.obj4_townCenter.Count <= 0))
            {
                this.obj4State = 1;
                this.SetObjectiveSuccess();
                this.VictoryScene();
            }
        }
    }

    /// <summary>
    /// Each active Player2 unit's crew is collected and unloaded standing, or a crewless unit is
    /// collected and stopped; all are made dumb and surrender when the 2-second timer ends.
    /// </summary>
    void VictorySceneMakeEnemySurrender()
    {
        foreach (UnitGroup group in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            group.ChangeType(UnitGroup.UnitGroupType.Dumb);
        }

        for (int i = (MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1); i >= 0; i--)
        {
            ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];

            if (unit.state.player == PlayerId.Player2)
            {
                if (unit.crewManager.units.Count > 0)
                {
                    foreach (ServerUnit crew in unit.crewManager.units)
                    {
                        // Contains keeps a unit from being queued twice.
                        if (!this.surrenderingEnemy.Contains(crew))
                        {
                            this.surrenderingEnemy.Add(crew);
                        }
                        crew.state.isDumb = true;
                    }
                    unit.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
                }
                else
                {
                    if (!this.surrenderingEnemy.Contains(unit))
                    {
                        this.surrenderingEnemy.Add(unit);
                    }
                    unit.state.isDumb = true;
                    this.StopUnit(unit);
                }
            }
        }

        this.StartTimer("VictoryScene_EnemySurrender", 2.0f);
    }

    /// <summary>
    /// Player1 and Player3 units become dumb; those in the send-out area walk to the town centre
    /// with a queued stop, the rest halt at once.
    /// </summary>
    void VictorySceneMakePlayerUnitsDumb()
    {
        for (int i = (MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1); i >= 0; i--)
        {
            ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
            if ( (unit.state.player == PlayerId.Player1) || (unit.state.player == PlayerId.Player3) )
            {
                unit.state.isDumb = true;
                if (unit.IsInLocation("L_obj4_VictoryScene_SendOut"))
                {
                    UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
                    cmd.targetPoint = GetLocation("L_obj4_townCentre").position;
                    unit.ExecuteCommand(cmd, true);
                    cmd = new UnitCommand(UnitCommandType.Stop);
                    cmd.flags = CommandFlags.QueueCommand;
                    unit.ExecuteCommand(cmd, false);
                }
                else
                {
                    this.StopUnit(unit);
                }
            }
        }
        this.DisableLocation("L_obj4_VictoryScene_SendOut");
    }

    /// <summary>
    /// Clears the player defeat flag on MissionHelper before switching the camera, then surrenders
    /// enemies and freezes the player side.
    /// </summary>
    void VictoryScene()
    {
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

        this.GetUnitGroup("G_victory_DetectorDummies").ShowUnitGroup(true);

        this.m.EnableCameraCutsceneMode();

        this.VictorySceneMakeEnemySurrender();

        this.VictorySceneMakePlayerUnitsDumb();

    }

    /// <summary>
    /// The final commander chatter starts only when the zoom completes; its end in OnChatterEnded
    /// gives ratings and victory.
    /// </summary>
    void VictorySceneEnding()
    {
        this.m.cutsceneCamera.MoveOnPath("P_Camera_2", 0f, 3f);
        this.m.cutsceneCamera.ZoomTo(1f, 3f, delegate () {
            this.MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr09");
        });
    }

    /// <summary>
    /// Arms the prisoner spawn sequence in OnServerUpdate, measured from the current frame.
    /// </summary>
    void HaltChatter()
    {
        this.MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr08", 0.0f, 1.0f);
        this.MissionChatter(Portrait.GE_Sergeant, "a1_ge01_srgnt03");
        this.frameCountAtStart = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
        this.isCreatingSurrenderingUnits = true;
    }

    public override void OnTimerEnded(string timer)
    {
        if (timer == "VictoryScene_EnemySurrender")
        {
            // Walks backwards while removing, so each entry is visited once and the list ends
            // empty.
            for (int i = (this.surrenderingEnemy.Count - 1); i >= 0; i--)
            {
                ServerUnit unit = this.surrenderingEnemy[i];
                this.surrenderingEnemy.Remove(unit);
                unit.StartSurrender();
            }
            // HaltChatter and VictorySceneEnding go to the camera path move as callbacks, so the
            // camera drives the rest of the cutscene.
            this.m.cutsceneCamera.MoveOnPath("P_Camera_1", 3f, this.moveOnSpline_1, this.HaltChatter, this.VictorySceneEnding);
            this.m.cutsceneCamera.TurnTo(-10f, 3f);
            this.m.cutsceneCamera.ZoomTo(0f, 3f);
        }
    }

    public override void OnChatterEnded()
    {
        string lastChatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (lastChatter == "a1_ge01_cmdr09")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            this.DestroyObjective();
        }

        if (lastChatter == "ge_rifle_generic07")
        {
            if ((this.sniperToWarnAbout != null) && this.sniperToWarnAbout.IsAlive())
            {
                this.SendMinimapWarning(MinimapWarningType.Normal, this.sniperToWarnAbout.ServerPosition);
            }
        }

        // The opening chatter from OnStart grants Player1 one heavy bomber once it ends.
        if (lastChatter == "cmd_generic06")
        {
            this.AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 1, 1);
        }
    }

    /// <summary>
    /// Sets hp to 0 for every unit in the four defender lists; the lists and markers are not edited
    /// here.
    /// </summary>
    public override void OnSkipObjective()
    {
        foreach (UnitGroup g in this.m.obj4_firstPoint)
        {
            foreach (ServerUnit u in g.units)
            {
                u.state.hp = 0f;
            }
        }

        foreach (UnitGroup g in this.m.obj4_secondPoint)
        {
            foreach (ServerUnit u in g.units)
            {
                u.state.hp = 0f;
            }
        }

        foreach (UnitGroup g in this.m.obj4_artilleryBastian)
        {
            foreach (ServerUnit u in g.units)
            {
                u.state.hp = 0f;
            }
        }

        foreach (UnitGroup g in this.m.obj4_townCenter)
        {
            foreach (ServerUnit u in g.units)
            {
                u.state.hp = 0f;
            }
        }
    }
}
