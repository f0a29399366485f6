/*
 * Runs the second objective: taking Loc_Town_2. It reveals the town defenders, sends the Player3
 * reinforcements in and pulls the Obj1 ambush groups back to the first town. Success comes once
 * three tracked groups are wiped. The valley fort is revealed and may join the fight, but does not
 * count toward success. Player1 entering the town unfortifies the fort's tank and gun and sends
 * the fort and helper groups in. The end of the commander's second success line starts Obj3.
 */
using System;
using System.Collections.Generic;


using UnityEngine;

[Serializable]
public class Addon2_US02_Myitkyina_Obj2 : ObjectiveLogic
{
    private Marker obj2Marker;

    private bool obj2Success;

    /// <summary>
    /// Groups still standing between Player1 and success. Each is removed from the list when wiped.
    /// </summary>
    private List<UnitGroup> obj2CheckGroups = new List<UnitGroup>();

    public override void OnStart()
    {
        IncreaseLevelLimits();
        this.obj2Marker = this.objective.AddMarker("Loc_Town_2", MarkerType.Attack, MarkerSize.Large);
        MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr11");
        this.GetLocation("Loc_Town_2").activeLocation = true;
        this.GetLocation("Loc_Player_Reinf_1").activeLocation = true;
        // The reinforcements are still Player3's here. Ownership passes to Player1 when they reach
        // Loc_Player_Reinf_1.
        this.MoveOnPath("G_player1_Reinf_1", "P_Player_Reinf_1");
        this.ShowUnitGroup("G_P2_Obj2_ValleyFort");
        this.ShowUnitGroup("G_P2_Obj2_TownDefenses");
        this.ShowUnitGroup("G_P2_Obj2_TownHelper");
        this.ShowUnitGroup("G_P2_Obj2_TownHelper_2");
        this.AttackMoveToLocation("G_P2_Obj1_Ambush1", "Loc_Town_1");
        this.AttackMoveToLocation("G_P2_Obj1_Ambush2", "Loc_Town_1");
        this.AttackMoveToLocation("G_P2_Obj1_Ambush3", "Loc_Town_1");
        obj2CheckGroups.Add(this.GetUnitGroup("G_P2_Obj2_TownDefenses"));
        obj2CheckGroups.Add(this.GetUnitGroup("G_P2_Obj2_TownHelper"));
        obj2CheckGroups.Add(this.GetUnitGroup("G_P2_Obj2_TownHelper_2"));
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Wipe reports for groups outside the list leave it unchanged but still run the success
        // check below.
        if (obj2CheckGroups.Contains(wipedGroup))
        {
            obj2CheckGroups.Remove(wipedGroup);
        }

        // The flag makes success fire only once, even if more wipe reports arrive after the list
        // is empty.
        if (obj2CheckGroups.Count <= 0 && !this.obj2Success)
        {
            this.obj2Success = true;
            this.SetObjectiveSuccess();
            this.obj2Marker.Destroy();
            MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr08");
            MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr09");
        }
    }

    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us02_cmdr09")
        {
            CreateObjective<Addon2_US02_Myitkyina_Obj3>("a2_us02_obj3");
            DestroyObjective();
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.unitGroup == null)
        {
            return;
        }

        // Runs once: the location is disabled after the reinforcement group changes hands.
        if (unit.state.player == PlayerId.Player3 && locationName == "Loc_Player_Reinf_1")
        {
            this.SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);
            this.SetPlayerForUnitGroup("G_player1_Reinf_1", PlayerId.Player1);
            this.DisableLocation(locationName);
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Town_2")
        {
            DisableLocation(locationName);
            // The fort is stirred only if any of it is left. Each unit still alive is first told
            // to clear its fortified state, and the whole group attacks the town eight seconds
            // later.
            if (!GetUnitGroup("G_P2_Obj2_ValleyFort").isWipedOut)
            {
                UnitCommand cmdClearFortifiedTown = new UnitCommand(UnitCommandType.ClearFortified);
                if (!GetUnitByName("JP_Type97_Chi-Ha_fort").isDead)
                {
                    GetUnitByName("JP_Type97_Chi-Ha_fort").ExecuteCommand(cmdClearFortifiedTown);
                }

                if (!GetUnitByName("JP_47mm_Type1").isDead)
                {
                    GetUnitByName("JP_47mm_Type1").ExecuteCommand(cmdClearFortifiedTown);
                }

                DelayCall(8f, delegate
                {
                    AttackMoveToLocation("G_P2_Obj2_ValleyFort", "Loc_Town_2");
                });
            }

            // The helper groups attack at once, whether or not the fort is still standing.
            AttackMoveToLocation("G_P2_Obj2_TownHelper", "Loc_Town_2");
            AttackMoveToLocation("G_P2_Obj2_TownHelper_2", "Loc_Town_2");
        }
    }
}
