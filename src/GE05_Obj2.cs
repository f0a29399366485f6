/*
 * Tracks the objective of clearing two factories. Each factory shows one attack marker until the
 * mission marks it triggered; that marker is then swapped for one marker per half whose unit list
 * is still nonempty. OnStart handles a factory that is already triggered. OnServerUpdate polls
 * every 20 frames for later triggers and for m.factoriesCleared reaching 2, which ends the
 * objective with success. Group wipe-outs remove each half's marker once its list is empty, and
 * the obj2Done and obj3Done flags let this and the Volga objective choose their closing chatter.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

[Serializable]
public class GE05_Obj2 : ObjectiveLogic
{
	private Marker Factory_1;
	private Marker Factory_1_1;
	private Marker Factory_1_2;
	private Marker Factory_2_1;
	private Marker Factory_2_2;
	private bool factory_1_marker_set;
	private GE05 m;
	private Marker Factory_2;
	/// <summary>
	/// True means that half has no live marker to destroy. Each flag flips to false when its marker
	/// is added and back to true when it is removed, so Destroy runs at most once per marker.
	/// </summary>
	private bool Factory_1_1_marker = true;
	private bool Factory_1_2_marker = true;
	private bool Factory_2_1_marker = true;
	private bool Factory_2_2_marker = true;
	private bool factory_2_marker_set;

	public override void OnStart()
	{
		this.m = (GE05)MonoBehaviourSingleton<Mission>.instance;
		// If the factory was triggered before this objective started, the per-half markers go up
		// at once and factory_1_marker_set skips the polling swap in OnServerUpdate.
		if (m.factory_1_Triggered == true)
        {
			if (m.factory1FirstHalf.Count > 0)
            {
				Factory_1_1 = this.objective.AddMarker("L_Obj2_Factory_1_1", MarkerType.Attack, MarkerSize.Large);
				Factory_1_1_marker = false;
			}
			if (m.factory1SecondHalf.Count > 0)
			{
				Factory_1_2 = this.objective.AddMarker("L_Obj2_Factory_1_2", MarkerType.Attack, MarkerSize.Large);
				Factory_1_2_marker = false;
			}
			factory_1_marker_set = true;
        }
        else
        {
			Factory_1 = this.objective.AddMarker("L_Obj2_Factory_1", MarkerType.Attack, MarkerSize.Large);
		}
		if (m.factory_2_Triggered == true)
		{
			if (m.factory2FirstHalf.Count > 0)
			{
				Factory_2_1 = this.objective.AddMarker("L_Obj2_Factory_2_1", MarkerType.Attack, MarkerSize.Large);
				Factory_2_1_marker = false;
			}
			if (m.factory2SecondHalf.Count > 0)
			{
				Factory_2_2 = this.objective.AddMarker("L_Obj2_Factory_2_2", MarkerType.Attack, MarkerSize.Large);
				Factory_2_2_marker = false;
			}
			factory_2_marker_set = true;
		}
		else
        {
			Factory_2 = this.objective.AddMarker("L_Obj2_Factory_2", MarkerType.Attack, MarkerSize.Large);
		}


	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
        {
			// == binds tighter than &, so this reads as triggered and not yet swapped; the single
			// marker is destroyed before the per-half markers are added.
			if (m.factory_2_Triggered & factory_2_marker_set == false)
            {
				factory_2_marker_set = true;
				Factory_2.Destroy();
				if (m.factory2FirstHalf.Count > 0)
				{
					Factory_2_1 = this.objective.AddMarker("L_Obj2_Factory_2_1", MarkerType.Attack, MarkerSize.Large);
					Factory_2_1_marker = false;
				}
				if (m.factory2SecondHalf.Count > 0)
				{
					Factory_2_2 = this.objective.AddMarker("L_Obj2_Factory_2_2", MarkerType.Attack, MarkerSize.Large);
					Factory_2_2_marker = false;
				}
			}

			if (m.factory_1_Triggered & factory_1_marker_set == false)
			{
				factory_1_marker_set = true;
				Factory_1.Destroy();
				if (m.factory1FirstHalf.Count > 0)
				{
					Factory_1_1 = this.objective.AddMarker("L_Obj2_Factory_1_1", MarkerType.Attack, MarkerSize.Large);
					Factory_1_1_marker = false;
				}
				if (m.factory1SecondHalf.Count > 0)
				{
					Factory_1_2 = this.objective.AddMarker("L_Obj2_Factory_1_2", MarkerType.Attack, MarkerSize.Large);
					Factory_1_2_marker = false;
				}
			}

			// Once both factories are cleared and the Volga objective is not done, reinforcements
			// come for the flank solved in the first objective. If both flags are set, both groups
			// appear and actualReinforcement ends up holding the right-hand one.
			if (m.factoriesCleared == 2)
            {
				if (m.obj3Done == false)
                {
					MissionChatter(Portrait.GE_Commander, "ge05_cmdr12", 0f, 2f, MissionVoiceMode.Normal);
					MissionChatter(Portrait.GE_Commander, "cmd_generic06", 0f, 2f, MissionVoiceMode.Normal);
					if (m.leftPuzzleDone == true)
					{
						m.actualReinforcement = GetUnitGroup("G_player1_Reinforcement_Armoured_2_left");
						m.actualReinforcement.ShowUnitGroup();
						MoveOnPath("G_player1_Reinforcement_Armoured_2_left", "P_leftReinforcement", MoveMode.EdgeWalk);
						MissionChatter(Portrait.GE_Commander, "ge05_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
					}

					if (m.rightPuzzleDone == true)
					{
						m.actualReinforcement = GetUnitGroup("G_player1_Reinforcement_Armoured_2_right");
						m.actualReinforcement.ShowUnitGroup();
						MoveOnPath("G_player1_Reinforcement_Armoured_2_right", "P_rightReinforcement", MoveMode.EdgeWalk);
						MissionChatter(Portrait.GE_Commander, "ge05_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
					}
				}
				else
                {
					MissionChatter(Portrait.GE_Commander, "ge05_cmdr14", 0f, 2f, MissionVoiceMode.Normal);
				}


				// Weather jumps to step 5 and vehicle lights go off whichever branch ran.
				m.weatherState = 5;
				m.ChangeToNextWeather(10f);
				m.SetVehicleLights(false, 5f);

				SetObjectiveSuccess();
				m.obj2Done = true;
				DestroyObjective();

			}
		}


	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
		// The warning chatter plays once per mission, since factoryWarning lives on the mission
		// object.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_Obj3_TractorFactory_Entrance" && m.factoryWarning == false)
        {
			m.factoryWarning = true;
			MissionChatter(Portrait.GE_Commander, "ge05_cmdr10", 0f, 2f, MissionVoiceMode.Normal);
		}
    }

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{

		
		// Checked on every wipe-out whatever the group, because the half lists are kept by the
		// mission; an empty list with a live marker removes that marker.
		if (m.factory1FirstHalf.Count <= 0 && Factory_1_1_marker == false)
		{
			Factory_1_1.Destroy();
			Factory_1_1_marker = true;
		}
		if (m.factory1SecondHalf.Count <= 0 && Factory_1_2_marker == false)
		{
			Factory_1_2.Destroy();
			Factory_1_2_marker = true;
		}
		if (m.factory2FirstHalf.Count <= 0 && Factory_2_1_marker == false)
		{
			Factory_2_1.Destroy();
			Factory_2_1_marker = true;
		}
		if (m.factory2SecondHalf.Count <= 0 && Factory_2_2_marker == false)
		{
			Factory_2_2.Destroy();
			Factory_2_2_marker = true;
		}




	}

}
