using UnityEngine;

/*--------------BATTLE for DEVALUCION 2 1/3---------------
objective is complete by wiping out the forward defenders*/

[System.Serializable]
public class SU07_Obj2 : ObjectiveLogic
{
	/// <summary>
	/// The cast requires the running Mission singleton to be an SU07 at the moment this objective
	/// is constructed, because the field initializer runs then.
	/// </summary>
	SU07 m = (SU07)MonoBehaviourSingleton<Mission>.instance; //Way to call the custom script to access much easier the mission varaiables
	private Marker markerObj2 = new Marker();
	private bool reinfGivenToPlayer = false;
	private bool reinf1Arrived = false;

	public override void OnStart ()
	{
		// The marker is kept in the field so that OnUnitGroupWipedOut can remove it when
		// G_p2_Def2_1 is wiped out.
		markerObj2 = objective.AddMarker ("L_obj2_1", MarkerType.Attack, MarkerSize.Small);
		m.missionState++;

		IncreaseLevelLimits ();

		// Player1 receives tactical bomber, heavy bomber and recon support, each set with the same
		// 2, 2 arguments.
		this.SetAirSupport (PlayerId.Player1, AircraftType.TacBomber, 2, 2);
		this.SetAirSupport (PlayerId.Player1, AircraftType.HeavyBomber, 2, 2);
		this.SetAirSupport (PlayerId.Player1, AircraftType.Recon, 2, 2);

		//----------MOVED UNITS THAT WERE PLACED OUTSIDE OF GROUPS----------
		this.ShowUnitGroup ("G_p2_Def2_1", true); // to the german group 1 for objective 2. the logic for defense is handeled by the objective 2.
		this.ShowUnitGroup ("G_p2_Free2_1", true);
		this.ShowUnitGroup ("G_p2_Ambush1", true);
		this.ShowUnitGroup ("G_p2_Free5", true);
		this.ShowUnitGroup ("G_p2_Infantry_09 (1)", true);
		//--------MOVED UNITS THAT WERE PLACED OUTSIDE OF GROUPS END--------

		this.ShowUnitGroup ("G_obj2_Ungrouped", true);

		// Minefield groups are disabled by default, so showing them here is what activates these
		// minefields.
		this.ShowUnitGroup ("G_Bridge1_Minefield", true); //groups for mines, default are disabled, so with this command they are enabled
		this.ShowUnitGroup ("G_Station1_Minefield", true);

		//The reason for this is that by default it takes all the units that are not part in any groups and makes them a group for missions
		for (int i = this.GetUnitGroup ("G_obj2_Ungrouped").units.Count - 1; i >= 0; i--) {
			// The loop runs from the last index down so that each RemoveUnit call, which shrinks
			// the list, leaves the indices still to be visited unchanged. When it finishes,
			// G_obj2_Ungrouped holds no units.
			GetUnitGroup ("G_obj2_Ungrouped").RemoveUnit (GetUnitGroup ("G_obj2_Ungrouped").units [i]);
		}
	}
		
	public override void OnUnitGroupWipedOut (UnitGroup wipedGroup)
	{
		//Destroys marker, triggers message to commander and end this objective / starts the next
		if (wipedGroup.name == "G_p2_Def2_1") {
			markerObj2.Destroy ();
			MissionChatter (Portrait.SU_Sergeant, "su07_serg04", 0f, 2f, MissionVoiceMode.Normal);
			MissionChatter (Portrait.SU_Commander, "su07_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnUnitEnteredLocation (string locationName, ServerUnit unit)
	{
		//Provides Player with reinforcenent
		if (m.missionState == 2 && !reinfGivenToPlayer && locationName == "L_obj2_Attack_Start" && unit.state.player == PlayerId.Player1) {
			ShowUnitGroup ("G_p1_Reinf1", true);
			AttackMoveToLocation ("G_p1_Reinf1", "L_reinf1", MoveMode.EdgeWalk, null);
			reinfGivenToPlayer = true;
			DisableLocation ("L_obj2_Attack_Start");
		}

		//Turns units from reinforcenent group to Player and provides visual and audio warnings about reinfircements
		if (!reinf1Arrived && locationName == "L_reinf1" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf1") {
			SetPlayerForUnitGroup ("G_p1_Reinf1", PlayerId.Player1);
			SendMinimapWarning (MinimapWarningType.Reinforcement, "L_Reinf_Arrived");
			MissionChatter (Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			reinf1Arrived = true;
			DisableLocation ("L_reinf1");
		}
	}

	//End the syccessfull objective and starts the next
	public override void OnChatterEnded ()
	{
		// The objective switches only after the commander line has finished playing. The voice
		// plays out first, and then Obj3 is created and this objective is removed.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "su07_cmdr07") {

			SetObjectiveSuccess ();
			CreateObjective<SU07_Obj3> ("su07_obj03");
			DestroyObjective();
		}
	}
}

/*--------------BATTLE for DEVALUCION 3 3/3---------------
objective is complete by wiping out the station and bridge defenders*/

[System.Serializable]
public class SU07_Obj3 : ObjectiveLogic
{
	/// <summary>
	/// The same cast applies here; it gives access to missionState and ChangeToNextWeather.
	/// </summary>
	SU07 m = (SU07)MonoBehaviourSingleton<Mission>.instance; //Way to call the custom script to access much easier the mission varaiables
	/// <summary>
	/// Index 0 is the station marker and is destroyed when the three station groups are gone. Index
	/// 1 is destroyed when G_p2_Def3_4 is wiped out.
	/// </summary>
	private Marker[] markerObj3 = new Marker[2];
	private int stationWiped = 0;
	private int battleGroupsWiped = 0;
	private bool stationCompleted = false;
	private bool objCompleted = false;
	private bool reinf3Arrived = false;
	private bool reinf2Arrived = false;
	ServerUnit unitToTeleport;
	ServerUnit buildingToTeleport;

	public override void OnStart ()
	{
		markerObj3[0] = objective.AddMarker ("L_obj3_1", MarkerType.Attack, MarkerSize.Large);
		markerObj3[1] = objective.AddMarker ("L_obj3_2", MarkerType.Attack, MarkerSize.Large);

		IncreaseLevelLimits ();

		//----------MOVED UNITS THAT WERE PLACED OUTSIDE OF GROUPS----------
		this.ShowUnitGroup ("G_p2_Def3_1", true); 				// to the german group 1 for objective 3. the logic for defense is handeled by the objective 3.
		this.ShowUnitGroup ("G_p2_Def3_2", true); 				// to the german group 2 for objective 3. the logic for defense is handeled by the objective 3.
		this.ShowUnitGroup ("G_p2_Def3_3", true); 				// to the german group 3 for objective 3. the logic for defense is handeled by the objective 3.
		this.ShowUnitGroup ("G_p2_Def3_4", true); 				// to the german group 4 for objective 3. the logic for defense is handeled by the objective 3.
		this.ShowUnitGroup ("G_p2_Free3_2", true);
		this.ShowUnitGroup ("G_p2_Free3_1", true);
		this.ShowUnitGroup ("G_p2_Free6", true);
		this.ShowUnitGroup ("G_p2_Free3_3", true);
		this.ShowUnitGroup ("G_p2_Assault", true);
		this.ShowUnitGroup ("G_p2_Free3_4", true);
		this.ShowUnitGroup ("G_p2_Free3_6", true);
		this.ShowUnitGroup ("G_p2_Free3_7", true);
		this.ShowUnitGroup ("G_p2_Assault2", true);
		//--------MOVED UNITS THAT WERE PLACED OUTSIDE OF GROUPS END--------

		this.ShowUnitGroup ("G_obj3_Ungrouped", true);

		// Showing these groups enables the bridge 2 and station 3 minefields for this objective.
		this.ShowUnitGroup ("G_Bridge2_Minefield", true); //groups for mines, default are disabled, so with this command they are enabled
		this.ShowUnitGroup ("G_Station3_Minefield", true);

		//Creates little group for bridge and station reinforcement for Germans
		this.ShowUnitGroup ("G_p2_FreeDef4_1", true);
		this.ShowUnitGroup ("G_p2_Bridge_Reinf1", true);
		this.ShowUnitGroup ("G_p2_Bridge_Reinf2", true);

		this.ShowUnitGroup ("G_p2_Art_02", true);
		this.ShowUnitGroup ("G_p2_Art_01", true);
		this.ShowUnitGroup ("G_p2_FreeDef4_2", true);
		this.ShowUnitGroup ("G_p2_Free4_1", true);
		this.ShowUnitGroup ("G_p2_Ambush2", true);

		this.ShowUnitGroup ("G_p2_FreeDef4_3", true);
		this.ShowUnitGroup ("G_p2_FreeDef4_4", true);

		this.ShowUnitGroup ("G_p2_Obj4_Rally", true);
		this.ShowUnitGroup ("G_p2_Obj4_Coward1", true);
		this.ShowUnitGroup ("G_p2_Obj4_Coward2", true);
		this.ShowUnitGroup ("G_p2_Obj4_Coward3", true);
		this.ShowUnitGroup ("G_p2_Obj4_Coward4", true);
		this.ShowUnitGroup ("G_p2_Obj4_Coward5", true);
		this.ShowUnitGroup ("G_p2_Obj4_Coward6", true);

		ShowUnitGroup ("G_p2_Trench_Infantry_13", true);
		ShowUnitGroup ("G_p2_Trench_Infantry_14", true);
		ShowUnitGroup ("G_p2_Trench_Infantry_15", true);
		ShowUnitGroup ("G_p2_Trench_Infantry_16", true);
		ShowUnitGroup ("G_p2_Trench_Infantry_17", true);
		ShowUnitGroup ("G_p2_Trench_Infantry_18", true);
		ShowUnitGroup ("G_p2_Trench_Infantry_19", true);
		ShowUnitGroup ("G_p2_Trench_Infantry_20", true);
		ShowUnitGroup ("G_p2_Trench_Infantry_21", true);

		//Teleports the trench squads into their trench buildings
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_13").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench051");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_13").GetUnitByName ("GE_rocket");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_13").GetUnitByName ("GE_mg");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_14").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench052");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_14").GetUnitByName ("GE_rifle (1)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_14").GetUnitByName ("GE_smg");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_15").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench061");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_15").GetUnitByName ("GE_rocket");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_15").GetUnitByName ("GE_mg");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_16").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench071");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_16").GetUnitByName ("GE_rifle (1)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_16").GetUnitByName ("GE_rifle (2)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_17").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench074");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_17").GetUnitByName ("GE_rifle (1)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_17").GetUnitByName ("GE_rifle (2)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_18").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench072");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_18").GetUnitByName ("GE_rifle (1)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_18").GetUnitByName ("GE_smg");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_19").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench073");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_19").GetUnitByName ("GE_rifle (1)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_19").GetUnitByName ("GE_rifle (2)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_20").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench075");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_20").GetUnitByName ("GE_rocket");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_20").GetUnitByName ("GE_mg");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_21").GetUnitByName ("GE_rifle");
		buildingToTeleport = GetUnitByName ("Trench062");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_21").GetUnitByName ("GE_rifle (1)");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);
		unitToTeleport = GetUnitGroup ("G_p2_Trench_Infantry_21").GetUnitByName ("GE_smg");
		TeleportUnitInUnit (unitToTeleport, buildingToTeleport);

		//The reason for this is that by default it takes all the units that are not part in any groups and makes them a group for missions
		for (int i = this.GetUnitGroup ("G_obj3_Ungrouped").units.Count - 1; i >= 0; i--) {
			// The loop walks backward for the same reason as in SU07_Obj2: removing from the end
			// keeps the indices still to be visited valid. It leaves G_obj3_Ungrouped empty.
			GetUnitGroup ("G_obj3_Ungrouped").RemoveUnit (GetUnitGroup ("G_obj3_Ungrouped").units [i]);
		}

		//Starts badweather of the mission
		m.ChangeToNextWeather (300f);
	}

	public override void OnUnitGroupWipedOut (UnitGroup wipedGroup)
	{
		//Counts UnitGroup destroyment
		if (wipedGroup.name == "G_p2_Def3_1" || wipedGroup.name == "G_p2_Def3_2" || wipedGroup.name == "G_p2_Def3_3") {
			// Each of the three station groups adds one here. The station part checks for a total
			// of exactly 3.
			stationWiped++;                                                                                          
		}

		if (wipedGroup.name == "G_p2_Def3_4") {
			markerObj3[1].Destroy ();
			MissionChatter (Portrait.SU_Sergeant, "su07_serg06", 0f, 2f, MissionVoiceMode.Normal);
			battleGroupsWiped++;
		}

		//Completes the station part and sends reinforcenent
		if (!stationCompleted && stationWiped == 3) {
			markerObj3[0].Destroy ();
			ShowUnitGroup ("G_p1_Reinf3", true);
			AttackMoveToLocation ("G_p1_Reinf3", "L_Reinf3", MoveMode.EdgeWalk, null);
			MissionChatter (Portrait.SU_Sergeant, "su07_serg05", 0f, 2f, MissionVoiceMode.Normal);
			stationCompleted = true;
			battleGroupsWiped++;
		}

		//Completes objective if bridge and station wiped
		if (objCompleted == false && battleGroupsWiped == 2) {
			MissionChatter (Portrait.SU_Commander, "su07_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
			objCompleted = true;
		}
	}

	public override void OnUnitEnteredLocation (string locationName, ServerUnit unit)
	{
		//Turns units from reinforcenent group to Player and disables location trigger Reinf3
		if (!reinf3Arrived && locationName == "L_Reinf3" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf3") {
			SetPlayerForUnitGroup ("G_p1_Reinf3", PlayerId.Player1);
			reinf3Arrived = true;
			DisableLocation ("L_Reinf3");
		}

		//Turns units from reinforcenent group to Player and provides visual and audio warnings about reinfircements
		if (!reinf2Arrived && locationName == "L_Reinf_Arrived" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf2") {
			
			SetPlayerForUnitGroup ("G_p1_Reinf2", PlayerId.Player1);
			SendMinimapWarning (MinimapWarningType.Reinforcement, "L_Reinf_Arrived");
			MissionChatter (Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			reinf2Arrived = true;
			DisableLocation ("L_Reinf_Arrived");
		}
	}

	//End the syccessfull objective and starts the next
	public override void OnChatterEnded ()
	{
		// The same pattern applies here: Obj4 starts only once su07_cmdr08 has finished playing.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "su07_cmdr08") {
			SetObjectiveSuccess ();
			CreateObjective<SU07_Obj4> ("su07_obj04a");
			DestroyObjective ();
		}
	}
}

/*--------------BATTLE for DEVALUCION 3 3/3---------------
objective is complete by wiping out the German rally group*/

[System.Serializable]
public class SU07_Obj4 : ObjectiveLogic
{
	Marker markerObj4 = new Marker();

	public override void OnStart ()
	{
		markerObj4 = objective.AddMarker("L_obj4a", MarkerType.Attack, MarkerSize.Large);
	}

	//Ends objective if retreat group is destroyed and creates the next objective
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Only the G_p2_Obj4_Rally group ends this objective. The Coward groups shown in Obj3 play
		// no part in it.
		if (wipedGroup.name == "G_p2_Obj4_Rally") 
		{
			SetObjectiveSuccess();
			markerObj4.Destroy();
			CreateObjective<SU07_Obj5>("su07_obj04");
			DestroyObjective();
		}
	}
}

/*--------------BATTLE FOR DEVALUCION Basic 1/6---------------
taking control of HQ*/

[System.Serializable]
public class SU07_Obj5 : ObjectiveLogic
{
	Marker markerObj5 = new Marker();

	public override void OnStart ()
	{
		markerObj5 = objective.AddMarker("L_obj4", MarkerType.Normal, MarkerSize.Large);
	}

	//Starts the final commander chat on the field HQ building enter
	public override void OnUnitEnteredBuilding(ServerUnit buildingUnit, ServerUnit unit)
	{
		// The condition is a Player1 unit entering the building named "Reichstag". Enemy units
		// entering, or any other building, do nothing.
		if (unit.state.player == PlayerId.Player1 && buildingUnit.name == "Reichstag") 
		{
			markerObj5.Destroy();
			MissionChatter(Portrait.SU_Commander, "su07_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	//Starts ratings
	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "su07_cmdr09") 
		{
			// The objective is removed before the ratings and victory screen are shown.
			DestroyObjective();
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}
}
