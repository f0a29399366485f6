/*
 * Runs the first objective: an attack on Loc_Town_1 that succeeds when G_P2_Obj1_TownGuards is
 * wiped out. When Player1 first reaches either cave trigger, five hidden caves release their
 * soldiers along the matching attack path. Ambush groups converge on Loc_Ambush_1 whenever Player1
 * enters it. The end of the commander's success line starts Obj2 and removes this objective.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class Addon2_US02_Myitkyina_Obj1 : ObjectiveLogic
{
    private Addon2_US02_Myitkyina m;

    private Marker obj1Marker = null;

    private UnitGroup ob1Patrol1 = null;

    public Addon2_US02_Myitkyina_Obj1()
    {

    }

    public override void OnStart()
    {
        this.m = (Addon2_US02_Myitkyina)MonoBehaviourSingleton<Mission>.instance;
        this.obj1Marker = this.objective.AddMarker("Loc_Town_1", MarkerType.Attack, MarkerSize.Large);
        // Turns defeat back on after being disabled during the mission intro.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
        this.ob1Patrol1 = this.GetUnitGroup("G_P2_Obj1_Patrol_1");
        this.AttackMoveOnPath(this.ob1Patrol1, "P_P2_Obj1_Patrol", MoveMode.Patrol, null);
    }

    /// <summary>
    /// Empties cave c into a fresh list, then three seconds later sends that list as one AI group
    /// attack-moving along spline path. The delegate keeps the list and path until the timer fires.
    /// </summary>
    public void SendUnitsFromCaveToLocationOnPath(int c, string path)
    {
        List<ServerUnit> soldierList = new List<ServerUnit>();
        this.m.hiddenCaveList[c].crewManager.UnloadAllUnit(soldierList);
        this.StartTimer("DelayCall_X", 3f, delegate
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(soldierList, UnitCommandType.AttackMoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.splines[path], MoveMode.Normal, null, null));
        });
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Units without a group are ignored by every trigger below.
        if (unit.unitGroup == null)
        {
            return;
        }

        if (unit.state.player == PlayerId.Player1)
        {
            if (locationName == "Loc_UnLoadCaves_1A" || locationName == "Loc_UnLoadCaves_1B")
            {
                string path; 
                if (locationName == "Loc_UnLoadCaves_1A")
                {
                    path = "P_P2_Obj1_Attack_1A";
                }
                else
                {
                    path = "P_P2_Obj1_Attack_1B";
                }

                // Both triggers are turned off, so whichever one Player1 reaches first is the only
                // one that releases the caves.
                this.GetLocation("Loc_UnLoadCaves_1A").activeLocation = false;
                this.GetLocation("Loc_UnLoadCaves_1B").activeLocation = false;
                this.SendUnitsFromCaveToLocationOnPath(0, path);
                this.SendUnitsFromCaveToLocationOnPath(1, path);
                this.SendUnitsFromCaveToLocationOnPath(2, path);
                this.SendUnitsFromCaveToLocationOnPath(7, path);
                this.SendUnitsFromCaveToLocationOnPath(8, path);
            }
        }

        // This location is not deactivated here, so each entry by a Player1 unit issues the ambush
        // orders again.
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Ambush_1")
        {
            this.AttackMoveToLocation("G_P2_Obj1_Ambush1", "Loc_Ambush_1");
            this.AttackMoveToLocation("G_P2_Obj1_Ambush2", "Loc_Ambush_1");
            this.AttackMoveToLocation("G_P2_Obj1_Ambush3", "Loc_Ambush_1");
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (wipedGroup.name == "G_P2_Obj1_TownGuards")
        {
            this.SetObjectiveSuccess();
            this.obj1Marker.Destroy();
            MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr06");
            MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr07");
        }
    }

    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us02_cmdr06")
        {
            // Obj2 is created on cmdr06's end, with cmdr07 still queued behind it.
            CreateObjective<Addon2_US02_Myitkyina_Obj2>("a2_us02_obj2");
            DestroyObjective();
        }
    }
}
