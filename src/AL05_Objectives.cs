/*
 * Runs two mission objectives in a row, driven by callbacks for units entering combat, entering
 * locations, groups being wiped out and chatter ending. AL05_Obj3 moves reinforcements to the
 * player, starts an ambush timer and weather change on the AL05 mission object, and succeeds when
 * G_p2_Def3 is wiped out. When its closing line al05_cmdr08 ends, it creates AL05_Obj4 and
 * destroys itself. AL05_Obj4 succeeds once two parts are done: G_p2_Def5 wiped, and all four side
 * defence groups wiped. Victory comes after the final line finishes.
 */
using UnityEngine;

[System.Serializable]
public class AL05_Obj3 : ObjectiveLogic
{
	private int objState = 0;
	/// <summary>
	/// Index 0 is the large attack marker on L_obj3 and index 1 is the small destroy marker on the
	/// gate; each is destroyed separately.
	/// </summary>
	private Marker[] markerObj3 = new Marker[2];
	private bool ambushInitiated;
	private bool mineFlavour1;
	private bool mineFlavour2;
	private bool sniperFlavour;
	private bool markerDestroy;
	private bool elepantArrived;
	private AL05 m;

	public override void OnStart()
	{
		markerObj3[0] = objective.AddMarker("L_obj3", MarkerType.Attack, MarkerSize.Large);
		markerObj3[1] = objective.AddMarker("L_obj3_Gate", MarkerType.Destroy, MarkerSize.Small);

		ShowUnitGroup("G_p1Reinf1", true);
		MoveToLocation("G_p1Reinf1", "L_Reinf1_Arrive", MoveMode.EdgeWalk);

		ShowUnitGroup("G_p2_RidgeArt1", true);
		ShowUnitGroup("G_p2_RidgeArt2", true);
		ShowUnitGroup("G_p2_RidgeArt3", true);
		ShowUnitGroup("G_p2_Spotter3", true);

		// Cached here because OnUnitEnteredLocation writes the ambush timer and weather through
		// it.
		m = (AL05)MonoBehaviourSingleton<Mission>.instance;

		IncreaseLevelLimits();

		MissionChatter(Portrait.US_Commander, "cmd_generic25");
	}



	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		// This check has no flag, so G_p1Reinf2 is shown and sent again on each combat event for a
		// unit of this group.
		if (unit.unitGroup != null && unit.unitGroup.name == "G_p2_CrossRoadDef")
		{
			ShowUnitGroup("G_p1Reinf2", true);
			AttackMoveToLocation("G_p1Reinf2", "L_Reinf_Arrive", MoveMode.EdgeWalk);
		}

		if (unit.unitGroup != null && unit.unitGroup.name == "G_p2_Spotter2")
		{
			AttackMoveToLocation("G_p2_Ambush1", "L_Ambush_Loc");
		}

		//Flavour
		if (!mineFlavour1 && unit.unitGroup != null && unit.unitGroup.name == "G_Minefield (1)") 
		{
			MissionChatter(Portrait.US_Rifleman, "al_rifle_generic02");
			mineFlavour1 = true;
		}

		if (!mineFlavour2 && unit.unitGroup != null && unit.unitGroup.name == "G_Minefield") 
		{
			MissionChatter(Portrait.US_Rifleman, "al_rifle_generic01");
			mineFlavour2 = true;
		}

		if (!sniperFlavour && unit.name == "GE_sniper") 
		{
			MissionChatter(Portrait.US_Rifleman, "al_rifle_generic07");
			sniperFlavour = true;
		}

		if (unit.unitGroup != null && !elepantArrived && unit.unitGroup.name == "G_p2_Def3") 
		{
			AttackMoveToLocation("G_p2_Def3Reinf", "L_obj3", MoveMode.EdgeWalk);
		}

	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_obj3_ReleaseDefenders") 
		{
			UnitGroup spawnAtFront = GetUnitGroup("G_p2_FreeDef1");
			spawnAtFront.type = UnitGroup.UnitGroupType.Freelancer;
			DisableLocation("L_obj3_ReleaseDefenders");
		}

		// Any unit reaching the gate removes its marker, but the ambush below needs a unit from
		// one of the two reinforcement groups.
		if (locationName == "L_obj3_Gate" && !markerDestroy) 
		{
			markerDestroy = true;
			markerObj3[1].Destroy();
		}

		if (locationName == "L_obj3_Gate" && !ambushInitiated && unit.unitGroup != null && (unit.unitGroup.name == "G_p1Reinf1" || unit.unitGroup.name == "G_p1Reinf2")) 
		{
			//Ambush at the bridge...
			m.ambushTimer = (m.missionTimerSec + 60);
			ambushInitiated = true;
			m.ChangeToNextWeather(300);
			DisableLocation("L_obj3_Gate");
		}


		if (locationName == "L_Explosive_Chatter" && unit.state.player == PlayerId.Player1) 
		{
			MissionChatter(Portrait.US_Sergeant, "al05_serg01");
			DisableLocation("L_Explosive_Chatter");
		}


		// G_p1Reinf1 is shown in OnStart and walks here; it becomes the player's only on arrival.
		if (locationName == "L_Reinf1_Arrive" && unit.unitGroup != null && unit.unitGroup.name == "G_p1Reinf1") 
		{
			SendMinimapWarning(MinimapWarningType.Reinforcement, "L_Reinf1_Arrive");
			MissionChatter(Portrait.US_Commander, "cmd_reinf");

			SetPlayerForUnitGroup("G_p1Reinf1", PlayerId.Player1);
			DisableLocation("L_Reinf1_Arrive");
		}

		if (locationName == "L_Reinf_Arrive_Ping" && unit.unitGroup != null && unit.unitGroup.name == "G_p1Reinf2") 
		{
			SendMinimapWarning(MinimapWarningType.Reinforcement, "L_Reinf_Arrive_Ping");
			MissionChatter(Portrait.US_Commander, "cmd_generic09");
			DisableLocation("L_Reinf_Arrive_Ping");
		}

		// G_p1Reinf2 arrives by the attack-move ordered in OnUnitGotInCombat and is handed to the
		// player here.
		if (locationName == "L_Reinf_Arrive" && unit.unitGroup != null && unit.unitGroup.name == "G_p1Reinf2") 
		{
			SetPlayerForUnitGroup("G_p1Reinf2", PlayerId.Player1);
			DisableLocation("L_Reinf_Arrive");
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (wipedGroup.name == "G_p2_Def3") 
		{
			SetObjectiveSuccess();
			markerObj3[0].Destroy();
			// Both lines are only queued here; moving on to the next objective waits for
			// OnChatterEnded to see al05_cmdr08 finish.
			objState++;

			MissionChatter(Portrait.US_Commander, "al05_cmdr07");

			MissionChatter(Portrait.US_Commander, "al05_cmdr08");
		}
	}

	public override void OnChatterEnded()
	{
		string lastChatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode; 

		if (lastChatter == "al05_cmdr08")
		{
			objState++;
			// The next objective is created before this one is destroyed, and the return stops any
			// later handling on this instance.
			CreateObjective<AL05_Obj4>("al05_obj4");
			DestroyObjective();
			return;
		}
	}
}

[System.Serializable]
public class AL05_Obj4 : ObjectiveLogic
{
	/// <summary>
	/// Counts the four side groups; reaching 4 adds one to mainWiped, and G_p2_Def5 adds the other.
	/// </summary>
	private int wipedCount = 0;
	private bool wipedCountMaxed;
	private int mainWiped = 0;

	private Marker markerObj4 = new Marker();

	private int ambushCounter = 0;

	public override void OnStart()
	{
		markerObj4 = objective.AddMarker("L_obj5", MarkerType.Attack, MarkerSize.Large);
		wipedCount = 0;
		ambushCounter = 0;
		mainWiped = 0;

		IncreaseLevelLimits();

		MissionChatter(Portrait.US_Commander, "cmd_generic25");
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		switch (wipedGroup.name)
		{
			case "G_p2_Def4":
				wipedCount++;

				MissionChatter(Portrait.US_Sergeant, "al05_serg04");
				break;
			case "G_p2_DamDef1":
				wipedCount++;
				break;
			case "G_p2_DamDef2":
				wipedCount++;
				break;
			case "G_p2_DamDef3":
				wipedCount++;
				break;
			case "G_p2_Def5":
				mainWiped++;

				MissionChatter(Portrait.US_Commander, "al05_cmdr11");
				break;
			default:
				break;
		}

		// The flag keeps the four-group bonus from being added twice. Other wipes leave wipedCount
		// at 4, so the test would otherwise pass again. For example, wiping all four side groups
		// gives 1 and G_p2_Def5 gives 2, in either order.
		if (!wipedCountMaxed && wipedCount == 4) 
		{
			MissionChatter(Portrait.US_Commander, "al05_cmdr09");

			mainWiped++;
			wipedCountMaxed = true;
		}

		if (mainWiped == 2) 
		{
			SetObjectiveSuccess();
			markerObj4.Destroy();
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_Ambush" && unit.state.player == PlayerId.Player1) 
		{
			ambushCounter++;
		}

		// Only Player1 units entering L_Ambush are counted; the fifth one releases both ambush
		// groups onto the location.
		if (ambushCounter == 5) 
		{
			UnitGroup spawnAtOF = GetUnitGroup("G_p2_Ambush2");
			spawnAtOF.type = UnitGroup.UnitGroupType.Freelancer;

			UnitGroup spawnAtOT = GetUnitGroup("G_p2_Ambush3");
			spawnAtOT.type = UnitGroup.UnitGroupType.Freelancer;

			AttackMoveToLocation("G_p2_Ambush2", "L_Ambush");
			AttackMoveToLocation("G_p2_Ambush3", "L_Ambush");

			DisableLocation("L_Ambush");
		}
	}

	public override void OnChatterEnded()
	{

		string lastChatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode; 

		// al05_cmdr09 is queued when the side groups fall, so al05_cmdr10 follows it.
		if (lastChatter == "al05_cmdr09")
		{
			MissionChatter(Portrait.US_Commander, "al05_cmdr10");
		}

		// Victory waits for both parts and for the line of the last one (al05_cmdr11 or
		// al05_cmdr10) to finish playing, so the line is heard before the mission ends.
		if ((lastChatter == "al05_cmdr11" || lastChatter == "al05_cmdr10") && mainWiped == 2)
		{
			DestroyObjective();
			//Ends the mission with a Victory.
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}
}
