using System;
using Kite;

/// <summary>
/// Fourth objective. Reach the fort at Loc_Obj_4_1. Loc_Obj_4_2 is an optional hill trigger.
/// </summary>
[Serializable]
public class B01_Falais_Obj4 : ObjectiveLogic
{
    private B01_Falais m;
    private Marker obj4_1Marker = new Marker();
    private Marker obj4_2Marker = new Marker();

    public override void OnStart()
    {
        this.m = ((B01_Falais)Mission.instance);
        this.obj4_1Marker = this.objective.AddMarker("Loc_Obj_4_1", MarkerType.Examine, MarkerSize.Large);
        this.SendMinimapWarning(MinimapWarningType.POI, "Loc_Obj_4_1");
        this.obj4_2Marker = this.objective.AddMarker("Loc_Obj_4_2", MarkerType.Examine, MarkerSize.Large);
        this.SendMinimapWarning(MinimapWarningType.POI, "Loc_Obj_4_2");

        //New unit
        m.pzIV.crewManager.UnloadAllUnit();

        this.AttackMoveToLocation(GetUnitGroup("G_P2_defender"), "Loc_guard_1");
        this.AttackMoveToLocation(GetUnitGroup("G_P2_house_defenders"), "Loc_search_1");
        this.MoveToLocation("G_P2_patrol_8", "Loc_patrol_x4"); //Moving the rifleman towards the end of the mission in Preview area


        this.MoveToLocation("G_P2_inf_2", "Loc_rent_car_arrive", MoveMode.Normal);

        // The tank moves 3 s later. Its trigger is turned off at that point, so the sergeant
        // reaction in the mission script cannot fire.
        DelayCall(3f, delegate { //Wait till player is out of cover at house 2
        MoveToLocation(m.enemyTank, "Loc_guard_1", MoveMode.Normal);
        this.GetLocation("Loc_Obj_3_tank_arrived").activeLocation = false;  //Remove BigTrigger to cause Sergeant Chatter
        });


    }



    //Chatter after arriving at fortification
    public override void OnChatterEnded()
    {
        // Obj5 starts only after the fort line has finished, not at the moment SetObjectiveSuccess
        // runs.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "B01_Falais_Sergeant_11")
        {
            //show player fort is damaged, time to take it
            //If chatter is 11 start nobj5
            CreateObjective<B01_Falais_Obj5>("B01_Falais_Obj5");
            this.DestroyObjective();

        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        //Chatter when tank arrives, cause player was on the hill
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Obj_4_2")
        {
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_16");
            //First chatter, then text inside Chatter4Lines
            this.GetLocation(locationName).activeLocation = false;
            obj4_2Marker.Destroy();
        }

        //Chatter when arriving a fort
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Obj_4_1")
        {
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_11");
            //First chatter, then text inside Chatter4Lines
            this.GetLocation(locationName).activeLocation = false;
            SetObjectiveSuccess();
            obj4_1Marker.Destroy();
        }
    }
}
