/*
 * Runs the hidden-artillery objective. OnStart picks one of four sites at random, reveals the
 * support group and two artillery groups, teleports them there and has both guns shell a matching
 * ground location. Player ground units that visit each examine marker learn whether that site is
 * the right one. Wiping out all three groups gives success. The chatter that follows reveals the
 * next defender groups, sends patrols and starts the landing, and a fixed delay later
 * OnServerUpdate moves the camera and destroys the objective.
 */
using UnityEngine;
using System;


[Serializable]
public class AL01_Obj4 : ObjectiveLogic
{
	private int		stateObj4;
	/// <summary>
	/// Suffix shared by the support, artillery and target location names; the entry handler treats
	/// 0 to 3 as the candidate sites.
	/// </summary>
	private	int		randomPlace;

	AL01 	m;

	/// <summary>
	/// Seconds of missionTimerSec that must pass between the enemy reaction and the handover.
	/// </summary>
	const ulong 	StartDelay = 10;

	private Marker  marker0Obj3;
	private Marker  marker1Obj3;
	private Marker  marker2Obj3;
	private Marker  marker3Obj3;

	private bool	wipedSupport;
	private bool	wipedArti1;
	private bool	wipedArti2;

	private ulong	startTime;


    public override void OnStart()
    {

		m = (AL01)MonoBehaviourSingleton<Mission>.instance;

		// state/progress of objective 4
		stateObj4 = 1;

		// increase level limits
		IncreaseLevelLimits();


		// clear
		m.ChangeToNextWeather(100f);

		// markers
		marker0Obj3 = objective.AddMarker("L_artiSupport0", MarkerType.Examine, MarkerSize.Large);
		marker1Obj3 = objective.AddMarker("L_artiSupport1", MarkerType.Examine, MarkerSize.Large);
		marker2Obj3 = objective.AddMarker("L_artiSupport2", MarkerType.Examine, MarkerSize.Large);
		marker3Obj3 = objective.AddMarker("L_artiSupport3", MarkerType.Examine, MarkerSize.Large);

		// the unit that needs to find control
		randomPlace = Kite.ServerRandom.Range(0, 4);

		ShowUnitGroup("G_artiSupport", true);
		ShowUnitGroup("G_arti1", true);
		ShowUnitGroup("G_arti2", true);

		// telepeort units in formation to there new positions
		TeleportGroupInFormation("G_artiSupport", "L_artiSupport"+randomPlace);
		TeleportGroupInFormation("G_arti1", "L_artiA"+randomPlace);
		TeleportGroupInFormation("G_arti2", "L_artiB"+randomPlace);


		// atack
		AttackGroundToLocation(m.arti1, "L_AG"+randomPlace);
		AttackGroundToLocation(m.arti2, "L_AG"+randomPlace);

		// send air help
		if (m.GetCurrentChallenge() != ChallengeType.First)
		{
			MissionChatter(Portrait.US_Commander, "al01_cmdr04a", 0f, 2f, MissionVoiceMode.Normal);

		    AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 2, 2);
		
		    SetAircraftActionListener(m.ParaLanded); 
		}

	}


	// wipeout
	public override void OnUnitGroupWipedOut(UnitGroup  unitgroup)
	{

		// check wipes
		if (!wipedSupport && unitgroup.name == "G_artiSupport")
		{
			wipedSupport = true;
		}


		// check wipes
		if (!wipedArti1 && unitgroup.name == "G_arti1")
		{
			wipedArti1 = true;
		}

		// check wipes
		if (!wipedArti2 && unitgroup.name == "G_arti2")
		{
			wipedArti2 = true;
		}



		// Success needs all three wipe flags, and the check for stateObj4 == 1 keeps it from
		// firing again.
		if (stateObj4 == 1 && wipedSupport && wipedArti1 && wipedArti2)
		{
			// set state and progress
			stateObj4 = 2;

			// success
			SetObjectiveSuccess();

			// tell player to continue
			MissionChatter(Portrait.US_Commander, "cmd_generic03", 0f, 2f, MissionVoiceMode.Normal);
		}
	}


	// chatter ended
    public override void OnChatterEnded()
    {

		// Only the chatter that follows success acts here; later chatter endings change nothing.
		if (stateObj4 == 2)
		{
			stateObj4 = 3;

			// enemy reaction, new units, attacks
			IncreaseLevelLimits();

			// show
			ShowUnitGroup("G_depoDefenders", true);
			ShowUnitGroup("G_hqDefenders", true);
			ShowUnitGroup("G_radarDefenders", true);

			AttackMoveOnPath("G_patrolVehicle1", "P_patrol1");
			AttackMoveOnPath("G_patrolVehicle2", "P_patrol2");

			m.StartLanding();

		    // Marks the start of the StartDelay countdown checked in OnServerUpdate.
		    startTime = m.missionTimerSec;
		}




	}



	// Check for a distinct amount of time too pass so attacks don't stop
	public override void OnServerUpdate() 
    {

		// Every 20th frame, each gun's HE ammo is raised back to at least 0.2, and the ground
		// attack is re-issued for each gun whose group is not yet wiped, so the shelling keeps
		// going.
		if (m.serverFrameCount % 20 == 0)
		{
			// refill amo of Art1
		    if (m.arti1.state.resources.ammoHE < 0.2f)
		        m.arti1.state.resources.ammoHE = 0.2f;

			// refill amo of Art2
		    if (m.arti2.state.resources.ammoHE < 0.2f)
		        m.arti2.state.resources.ammoHE = 0.2f;

			if (!wipedArti1)
		    	AttackGroundToLocation(m.arti1, "L_AG"+randomPlace);

			if (!wipedArti2)
		    	AttackGroundToLocation(m.arti2, "L_AG"+randomPlace);


			// time passed	after enemy reaction
		    if (stateObj4 == 3 && startTime + StartDelay == m.missionTimerSec)
			{
				stateObj4 = 4;

				MoveCameraToLocation("L_camToLanding");

				DestroyObjective();
			}

		}
	}



    // client might get confused which units to use and unit checks
    public override void OnUnitEnteredLocation(string  locationName, ServerUnit  unit)
    {

		// Only non-airplane player units count, so aircraft do not trigger sites. Each site is
		// disabled and its marker removed on first entry. A wrong site plays its not-here line,
		// while the right one also removes the other three markers. Example: with randomPlace 2,
		// entering L_artiSupport0 plays al01_soldier_not0, and entering L_artiSupport2 clears
		// markers 0, 1 and 3.
		if (unit.prototype.subtype != Subtype.Airplane && unit.state.player == PlayerId.Player1)
		{
	 		if (locationName == "L_artiSupport0")
			{
			    DisableLocation("L_artiSupport0");
				marker0Obj3.Destroy();

				if (randomPlace != 0)
		       		MissionChatter(Portrait.US_AirbSld, "al01_soldier_not0", 0f, 2f, MissionVoiceMode.Normal);
				else
				{
					marker1Obj3.Destroy();
					marker2Obj3.Destroy();
					marker3Obj3.Destroy();
				}
			}
			else if (locationName == "L_artiSupport1")
			{
			    DisableLocation("L_artiSupport1");
				marker1Obj3.Destroy();

				if (randomPlace != 1)
		        	MissionChatter(Portrait.US_AirbSld, "al01_soldier_not1", 0f, 2f, MissionVoiceMode.Normal);
				else
				{
					marker0Obj3.Destroy();
					marker2Obj3.Destroy();
					marker3Obj3.Destroy();
				}

			}
	 		else if (locationName == "L_artiSupport2")
			{
			    DisableLocation("L_artiSupport2");
				marker2Obj3.Destroy();

				if (randomPlace != 2)
		        	MissionChatter(Portrait.US_AirbSld, "al01_soldier_not2", 0f, 2f, MissionVoiceMode.Normal);
				else
				{
					marker0Obj3.Destroy();
					marker1Obj3.Destroy();
					marker3Obj3.Destroy();
				}
			}
	 		else if (locationName == "L_artiSupport3")
			{
			    DisableLocation("L_artiSupport3");
				marker3Obj3.Destroy();

				if (randomPlace != 3)
		        	MissionChatter(Portrait.US_AirbSld, "al01_soldier_not3", 0f, 2f, MissionVoiceMode.Normal);
				else
				{
					marker0Obj3.Destroy();
					marker1Obj3.Destroy();
					marker2Obj3.Destroy();
				}
			}
		}
	}
}
