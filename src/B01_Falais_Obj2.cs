/*
 * Runs the car theft objective. OnStart marks Loc_Obj_2, fetches both cars, empties and hides the
 * car used for the drive, and shows the parked one. Every 20 server frames, RentCarCheck watches
 * the parked car's crew count until three are aboard. It then swaps the cars, moves the squad into
 * the hidden car and drives it along P_rentcar under the in-game cutscene. The objective succeeds
 * there, B01_Falais_Obj3 starts when the Sergeant_03 line ends, and destroying the parked car
 * fails it.
 */
using System;
using Kite;

[Serializable]
public class B01_Falais_Obj2 : ObjectiveLogic
{
    private B01_Falais m;
    private bool obj2RentCarStoled = false;
    private bool obj2RentCarWatched = false;
    private ServerUnit obj2CarNoDriver; //Referencing the player car that is parked at the start
    private bool emptyCar = false; //Becomes true when driver leaves
    private Marker obj2Marker = new Marker();

    public override void OnStart()
    {
        this.m = ((B01_Falais)Mission.instance);
        this.obj2Marker = this.objective.AddMarker("Loc_Obj_2", MarkerType.Examine, MarkerSize.Large);
        this.SendMinimapWarning(MinimapWarningType.POI, "Loc_Obj_2");

        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;

        m.obj2RentCar = this.GetUnitByName("GE_rentcar");
        m.obj2RentCar.crewManager.UnloadAllUnit();
        obj2CarNoDriver = this.GetUnitByName("GE_Kubel_NoDriver");
        m.obj2RentCar.SetActive(false);
        obj2CarNoDriver.SetActive(true);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 != 0)
        {
            return;
        }

        if (!obj2RentCarStoled)
        {
            RentCarCheck();
        }
    }

    /////////////////////////////////////////////////////////////////////////
    // 미션 스크립트에서만 사용하는 함수
    /////////////////////////////////////////////////////////////////////////
    public void RentCarCheck()
    {
        // emptyCar re-arms the one-crew line. It clears when the car is empty again, so boarding a
        // single unit a second time replays Sergeant_18.
        if (obj2CarNoDriver.crewManager.units.Count == 0 && emptyCar)
        {
            emptyCar = false;
        }
        if (obj2CarNoDriver.crewManager.units.Count == 1 && !emptyCar)
        {
            emptyCar = true;
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_18");
        }
        
        // Three crew is the trigger. The loop runs p from 1 to 4 over GE_rifle_patrol1_1 through
        // _4, and each one that is alive and fighting is loaded into Building_start, as is the
        // gunner.
        if (obj2CarNoDriver.crewManager.units.Count == 3)
        {
            for (int p = 1; p < 5; p++)
            {
                if (GetUnitByName("GE_rifle_patrol1_" + p) != null && GetUnitByName("GE_rifle_patrol1_" + p).IsAlive() && GetUnitByName("GE_rifle_patrol1_" + p).IsFighting())
                {
                    LoadUnit(GetUnitByName("GE_rifle_patrol1_" + p), GetUnitByName("Building_start")); //Patroling rifleman from building
                }
            }
            if (GetUnitByName("GE_crewman_rentcar") != null && GetUnitByName("GE_crewman_rentcar").IsAlive() && GetUnitByName("GE_crewman_rentcar").IsFighting()) //mg42 gunner
            {
                LoadUnit(GetUnitByName("GE_crewman_rentcar"), GetUnitByName("Building_start"));
            }
            obj2CarNoDriver.crewManager.UnloadAllUnit();
            // The parked car is emptied and hidden, and the hidden car shown, before
            // TeleportGroupInUnit, so the squad lands in the car that drives the path.
            obj2CarNoDriver.SetActive(false);
            obj2CarNoDriver.state.deployed = false;
            m.obj2RentCar.state.deployed = true;
            m.obj2RentCar.SetActive(true);
            this.TeleportGroupInUnit("G_player1_Core", m.obj2RentCar);
            MoveOnPath(m.obj2RentCar, "P_rentcar", MoveMode.Normal);
            m.InGameCutscene_1();
            // Setting this stops OnServerUpdate from calling RentCarCheck again.
            obj2RentCarStoled = true;
            m.obj2RentCar.state.hatchOpened = false;
            StartTimer("DelayCall_X", 0.1f, delegate
            {
                m.SetNeutralTargeting(true);
            });
            GetUnitByName("US_ranger_sniper").state.resources.tnt = 1; //Give one TNT to the sniper
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_03");

            MissionChatter(Portrait.US_Sergeant, "b02_medic_03_cc", 0f, 0f);

            //Success and Start of Third Objective (When Chatter has ended)
            SetObjectiveSuccess();
            obj2Marker.Destroy();


        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // After the first Player1 entry the watch line has played and the location is off, so
        // later entries return here.
        if (obj2RentCarWatched)
        {
            return;
        }
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Obj_2")
        {
            obj2RentCarWatched = true;
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_02");
            this.GetLocation(locationName).activeLocation = false;
        }
    }
    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "B01_Falais_Sergeant_03")
        {
            CreateObjective<B01_Falais_Obj3>("B01_Falais_Obj3");
            this.DestroyObjective();
        }
    }
    public override void OnUnitDied(ServerUnit unit)
    {
        // Matched by name; defeat follows 5 s later.
        if (unit.name == "GE_Kubel_NoDriver")
        {
            this.SetObjectiveFailed();
            DelayCall(5f, delegate
            {
                Defeat();
            });

        }
    }
}
