/*
 * Runs the drive-and-demolition objective. When a Player1 unit reaches Loc_rent_car_arrive,
 * LeaveCar runs 1.1 s later. It makes the squad defensive, ends neutral targeting, damages the
 * car's tracks, unloads everyone and sends German patrol groups toward junction locations. Chatter
 * trigger locations play their line once and switch off. A TNT unit dying inside Loc_Obj_3
 * destroys target_building and queues two lines, and when Rifleman_05 ends the objective succeeds
 * and B01_Falais_Obj4 begins. TNT dying elsewhere plays Sergeant_15, which
 * B01_Falais.OnChatterEnded turns into defeat.
 */
using System;
using Kite;

[Serializable]
public class B01_Falais_Obj3 : ObjectiveLogic
{
    private B01_Falais m;
    private bool obj3Success = false;
    private Marker obj3Marker = new Marker();
    private Marker obj3MarkerBig = new Marker();

    public override void OnStart()
    {
        this.m = ((B01_Falais)Mission.instance);
        // The small Destroy marker sits on the barn and the large one on the wider area; the large
        // one is removed when Loc_Obj_3_chatter is reached.
        this.obj3Marker = this.objective.AddMarker("Loc_Obj_3", MarkerType.Destroy, MarkerSize.Small);
        this.obj3MarkerBig = this.objective.AddMarker("Loc_Obj_3_big", MarkerType.Normal, MarkerSize.Large);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 != 0)
        {
            return;
        }

        //Chatter and success
        if (obj3Success)
        {
            MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_03", 2f, 2f);
            
            this.obj3Marker.Destroy();
            this.SetObjectiveSuccess();
            obj3Success = false;
        }
    }

    public void LeaveCar()
    {
        foreach (ServerUnit player in m.playerGroup.units)
        {
            UnitCommand mDef = new UnitCommand(UnitCommandType.SetDefensive);
            player.ExecuteCommand(mDef, true);
        }

        // Turns off the neutral flags and the enemy visibility that B01_Falais_Obj2 enabled, so
        // the car and its crew can be targeted again.
        m.SetNeutralTargeting(false);

        m.obj2RentCar.state.trackDamaged = true;

        // Unloading every crew unit puts the squad on foot at the arrival point.
        m.obj2RentCar.crewManager.UnloadAllUnit();



        MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_06");
        
        //Movements when player leaves car first time
        this.MoveToLocation("G_P2_patrol_3", "Loc_patrol_x1");
        // These sends end at Loc_patrol_x1, x2 and x3, where B01_Falais.OnUnitEnteredLocation
        // picks random onward paths for Player2 units named with _patrol_. G_P2_patrol_4 goes
        // straight onto P_patrol_4 instead.
        this.AttackMoveOnPath("G_P2_patrol_4", "P_patrol_4");

        this.MoveToLocation("G_P2_patrol_5", "Loc_patrol_x3");
        this.MoveToLocation("G_P2_patrol_6", "Loc_patrol_x3");
        this.MoveToLocation("G_P2_patrol_7", "Loc_patrol_x2");
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        //Start of car leaving
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_rent_car_arrive")
        {
            // Turning the location off first keeps repeated entries from scheduling LeaveCar more
            // than once.
            this.GetLocation(locationName).activeLocation = false;
            this.StartTimer("DelayCall_X", 1.1f, () => LeaveCar());
        }

        //Chatter for waves of enemies in arriving location
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_rent_car_chatter_1")
        {
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Rifleman_03", 0.5f, 0.5f);
            this.GetLocation(locationName).activeLocation = false;
        }

        //Chatter for waves of enemies in arriving location
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_rent_car_chatter_2")
        {
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Rifleman_04", 0.5f, 0.5f);
            this.GetLocation(locationName).activeLocation = false;
        }

        //Chatter for waves of enemies in arriving location
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_rent_car_chatter_3")
        {
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_04", 0.5f, 0.5f);
            this.GetLocation(locationName).activeLocation = false;
            //Second wave of enemies
            this.MoveOnPath(GetUnitGroup("G_P2_enemy_1"), "P_enemy_1", MoveMode.Normal);
        }

        //Chatter for waves of enemies in arriving location
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_rent_car_chatter_4")
        {
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_05");
            this.GetLocation(locationName).activeLocation = false;
        }

        //Chatter when arriving at Loc_Obj_3
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Obj_3_chatter")
        {
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_08");
            this.GetLocation(locationName).activeLocation = false;
            obj3MarkerBig.Destroy();
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        //Chatter for destruction of barn (will be set in OnChatterEnded)
        if (unit.GetUnitType() == UnitType.TNT)
        {
            // IsInLocation decides between success and failure: inside Loc_Obj_3 the barn is
            // destroyed, and elsewhere the defeat line plays.
            if (unit.IsInLocation("Loc_Obj_3"))
            {
                this.GetUnitByName("target_building").state.isInvulnerable = false;
                this.GetUnitByName("target_building").state.hp = 0;
                MissionChatter(Portrait.US_Rifleman, "B01_Falais_Rifleman_05");
                MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_09");
            }
            else
            {
                MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_15");
            }
        }

    }

    //Chatter after first explosion
    public override void OnChatterEnded()
    {
        // Rifleman_05 is queued only by the TNT branch above, so this runs only after a successful
        // demolition.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "B01_Falais_Rifleman_05")
        {
            //Start fourth objective
            this.SetObjectiveSuccess();
            this.obj3Marker.Destroy();
            CreateObjective<B01_Falais_Obj4>("B01_Falais_Obj4");
            DestroyObjective();
        }
    }
}
