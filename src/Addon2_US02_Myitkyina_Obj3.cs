/*
 * Runs the final objective: capturing Loc_Airport. It reveals two defending groups, which must
 * both be wiped out, and sends earlier enemy groups to the airport. When Player1 first reaches the
 * airport, the airport helpers attack and caves 4, 5 and 6 release their soldiers toward it. On
 * success, the commander's line plays, and five seconds after it ends the mission grants ratings
 * and victory.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class Addon2_US02_Myitkyina_Obj3 : ObjectiveLogic
{
    private Addon2_US02_Myitkyina m;

    private Marker obj3Marker;
    /// <summary>
    /// Set on success, after which wipe reports are ignored.
    /// </summary>
    private bool victory;

    private List<UnitGroup> checkedWipedGroups = new List<UnitGroup>();

    private ulong obj3TimerSec = 0;

    public override void OnStart()
    {
        this.m = (Addon2_US02_Myitkyina)MonoBehaviourSingleton<Mission>.instance;
        this.obj3Marker = this.objective.AddMarker("Loc_Airport", MarkerType.Attack, MarkerSize.Large);
        this.IncreaseLevelLimits();
        this.ShowUnitGroup("G_P2_Obj3_AirportHelper");
        this.ShowUnitGroup("G_P2_Obj3_AirportDefenses");
        this.GetLocation("Loc_Airport").activeLocation = true;
        this.AttackMoveToLocation("G_P2_Obj2_ValleyFort", "Loc_Airport");
        this.AttackMoveToLocation("G_P2_Obj1_Ambush1", "Loc_Airport");
        this.AttackMoveToLocation("G_P2_Obj1_Ambush2", "Loc_Airport");
        this.AttackMoveToLocation("G_P2_Obj1_Ambush3", "Loc_Airport");
        checkedWipedGroups.Add(GetUnitGroup("G_P2_Obj3_AirportHelper"));
        checkedWipedGroups.Add(GetUnitGroup("G_P2_Obj3_AirportDefenses"));
    }

    public override void OnServerUpdate()
    {
        // Uses the mission's 20-frame cycle to count objective seconds.
        if (m.serverFrameCount % 20uL != 0)
        {
            return;
        }

        this.obj3TimerSec += 1ul;
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (this.victory)
        {
            return;
        }
        else if (checkedWipedGroups.Contains(wipedGroup))
        {
            checkedWipedGroups.Remove(wipedGroup);
            // Success needs both airport groups gone. Other groups' wipes never reach this check.
            if (checkedWipedGroups.Count <= 0)
            {
                MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr10");
                this.obj3Marker.Destroy();
                this.SetObjectiveSuccess();
                this.victory = true;
            }
        }
    }

    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us02_cmdr10")
        {
            this.HideObjective();
            // The objective is hidden at once. Ratings, victory and removal follow five seconds
            // later.
            this.DelayCall(5f, delegate
            {
                MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
                this.DestroyObjective();
            });
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.unitGroup == null)
        {
            return;
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Airport")
        {
            // Disabling the location makes the counterattack and cave release run once.
            DisableLocation(locationName);
            AttackMoveToPoint("G_P2_Obj3_AirportHelper", GetLocation("Loc_Airport").position);
            SendUnitsFromCaveToPoint(4, "Loc_Airport");
            SendUnitsFromCaveToPoint(5, "Loc_Airport");
            SendUnitsFromCaveToPoint(6, "Loc_Airport");
        }
    }

    /// <summary>
    /// Unloads cave c now and issues a single move-to-point order targeting Loc_Airport's position.
    /// One second later, the unloaded soldiers are sent together as one AI group.
    /// </summary>
    public void SendUnitsFromCaveToPoint(int c, string locationName)
    {
        List<ServerUnit> soldierList = new List<ServerUnit>();
        m.hiddenCaveList[c].crewManager.UnloadAllUnit(soldierList);
        UnitCommand cmdMovePoint = new UnitCommand(UnitCommandType.MoveToPoint);
        cmdMovePoint.targetPoint = GetLocation("Loc_Airport").position;
        StartTimer("DelayCall_X", 1f, delegate
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(soldierList, cmdMovePoint));
        });
    }
}
