/*
 * Sets up a three-nation mission with Player3 on Team1, air and artillery support for Player1, one
 * objective on Target Location 1 and an opening tutorial, then reacts to engine callbacks.
 * objective1 is shared: OnStart creates it, and OnUnitEnteredLocation fails or completes it when a
 * Player1 unit reaches Target Location 3 or 2. OnServerUpdate counts down timer, posts map
 * warnings and adds a paratrooper plane at frame 100, and requests Victory while
 * objective3Finished is set. OnTractorMoveDone keeps Player2 tractors cycling along P_tractorPath.
 */
using System.Collections.Generic;
using UnityEngine;

public class Level : Mission
{
    public UnitPrototype tigrisProto;
    public UnitPrototype tractorProto;
    public UnitPrototype frCrewProto;
    public UnitPrototype japanProto;

    /// <summary>
    /// Checked on every server update; while it is true, OnServerUpdate calls Victory.
    /// </summary>
    bool objective3Finished;
    /// <summary>
    /// Counted down by OnUnitDied for matching Player1 vehicles; SendReserve runs only on the
    /// decrement that lands exactly on zero.
    /// </summary>
    int numPlayerUnits = 0;
    public List<string> startingUnits = new List<string>();
    public List<ServerUnit> reserveUnits = new List<ServerUnit>();

    /// <summary>
    /// Drops by one on every server update, so from 30 it equals 0 on the 30th update only and goes
    /// negative after that.
    /// </summary>
    private int timer = 30;
		public UnitPrototype HeavyLandingCraft;
		internal UnitGroup landingGroupA;

		/// <summary>
		/// Kept so the location handlers can mark it failed or succeeded; it is assigned in
		/// OnStart, before any location entry is handled.
		/// </summary>
		private Objective objective1;
    internal override void OnStart()
    {
        MetaGameSingleton<MetaGame>.instance.currentMission = Missions.Level;
				landingGroupA = GetUnitGroup ("UnitGroupTest");
        secondStarThreshold = 500;
        thirdStarThreshold = 1000;

        year = 1943;
        month = 9;

        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.Russian);
               
        // Player1 gets four aircraft types with the same 3 and 10 limits; Player3 gets recon
        // through SetAirSupport and tactical bombers through AddAirSupport.
        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 3, 10);
        SetAirSupport(PlayerId.Player1, AircraftType.Recon, 3, 10);
        SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 3, 10);
        SetAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 3, 10);
        
        SetAirSupport(PlayerId.Player3, AircraftType.Recon, 3, 10);
        AddAirSupport(PlayerId.Player3, AircraftType.TacBomber, 3, 10);

        // artillery
        Unit[] excludedArtilleryTargets = {
        };

        ConfigureArtillerySupport(PlayerId.Player1, 40, 2, excludedArtilleryTargets);

				// The objective gets a large marker on Target Location 1, the same location that
				// DisableLocation is called on below.
				objective1 = this.CreateObjective<Level_Obj1>("ge07_obj04", new object[0]);
				objective1.AddMarker ("Target Location 1", MarkerType.Normal, MarkerSize.Large);
				MetaGameSingleton<MetaGame>.instance.campaignPack = CampaignPack.Addon4;

        // Only the opening tip starts here; OnTutorialEvent closes whichever tutorial reports an
        // event and chains a follow-up only after SelectSoldierMidcore.
        MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, true, 7.0f);
				DisableLocation ("Target Location 1");

				StartTimer("FlashButton", 1.0f);
    }

    /// <summary>
    /// Path-completion callback: the finished tractor is removed, a new tractor and crew are
    /// created at Start Location for Player2, the crew is put inside, and the new tractor is sent
    /// down the same path with this method as its callback again, so each arrival spawns the next
    /// run.
    /// </summary>
    void OnTractorMoveDone(ServerUnit unit, UnitCommand cmd)
    {
        RemoveUnit(unit);
        ServerUnit tractor = CreateUnit(tractorProto, "Start Location", PlayerId.Player2);
        ServerUnit crew = CreateUnit(frCrewProto, "Start Location", PlayerId.Player2);
        TeleportUnitInUnit(crew, tractor);
        MoveOnPath(tractor, "P_tractorPath", MoveMode.Normal, OnTractorMoveDone);
    }

    internal override void OnChatterEnded()
    {

    }

    internal override void OnTutorialEvent(TutorialType type)
    {
        // Every event closes the current tutorial first, so at most the follow-up started below
        // remains open.
        MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();

				// Selecting a soldier advances to the send-into-house step, started with false
				// where OnStart passed true.
				if (type == TutorialType.SelectSoldierMidcore) {
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SendSoldierIntoHouseMidcore, false, 7.0f);
				}

				if (type == TutorialType.SendSoldierIntoHouseMidcore) {
						MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
				}

		}

    internal override void OnSkipObjective()
    {
        Debug.Log("OnSkipObjective");
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
        // Only Player1 vehicles whose owner unit is named Akarmi count; ownerUnit is null-checked
        // before its name is read.
        if (unit.state.player == PlayerId.Player1 && unit.GetUnitType() == UnitType.Vehicle && unit.ownerUnit != null && unit.ownerUnit.name == "Akarmi")
        {
            numPlayerUnits--;
            if (numPlayerUnits == 0)
                SendReserve();
        }
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only Player1 units entering a location are considered before the location name is checked.
        if (unit.state.player != PlayerId.Player1)
            return;
        // Target Location 3 fails objective1 and Target Location 2 completes it; entries into any
        // other location change nothing.
        if (locationName == "Target Location 3")
        {
            Debug.Log("OnUnitEnteredLocation");
            SetObjectiveFailed(objective1);
        }
        else if (locationName == "Target Location 2")
        {
            SetObjectiveSuccess(objective1);
            // Target Location 2 is also flagged on the minimap as a reinforcement warning.
            SendMinimapWarning(MinimapWarningType.Reinforcement, "Target Location 2");
        }
    }

    internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {

    }

    internal override void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {

    }

    void SendReserve()
    {
    }
   
    internal override void OnTimerEnded( string name )
    {
    }

    protected override void OnServerUpdate()
    {

        timer--;
        if (frameCount % 20 == 0)
        {
        }

        if (frameCount == 50)
        {
        }

        // At frame 100 both locations get a normal minimap warning and Player1 gains one
        // paratrooper plane through AddAirSupport.
        if (frameCount == 100)
        {
            SendMinimapWarning(MinimapWarningType.Normal, "Start Location");
            SendMinimapWarning(MinimapWarningType.Normal, "Target Location 1");

            AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);
        }
        if (timer == 0)
        {
        }


        if (objective3Finished)
        {
            Victory();
        }
    }

}
