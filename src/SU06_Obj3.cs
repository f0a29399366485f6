/*
 * Tracks the scout houses in the mission's shared scoutHouses list until each has been entered.
 * OnStart removes houses that already hold crew and puts a move marker on the rest.
 * OnUnitEnteredBuilding removes each house as a unit enters it, and an empty list completes the
 * objective. The su06_cmdr11 chatter that follows completion starts SU06_Obj4 in OnChatterEnded.
 * Separately, OnServerUpdate changes the weather once after 60 ticks.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable()]
public class SU06_Obj3 : ObjectiveLogic
{
	///////////////////////////////////////////////////////////////////////////////////////// Data vars	
		
	/// Internal
	Marker scoutLeft;
	Marker scoutMiddle;
	Marker scoutRight;
	SU06 m;
	int superHeavyRainTimer = 60;

		
	///////////////////////////////////////////////////////////////////////////////////////// Pure virtual functions
		
	public override void OnStart ()
	{
		m = (SU06)MonoBehaviourSingleton<Mission>.instance;

		StartTimer("cantSeeAnything_chatter",10f,null);

		// The loop runs backwards because crewed houses are removed inside it; going forwards
		// would skip the element after each removal.
		for(int i = m.scoutHouses.Count-1; i>= 0; i--)
		{
			ServerUnit house = m.scoutHouses[i];

			switch(house.name)
			{
			case "scout_1":
				// A house with no active crew still has to be visited and gets a marker. A crewed
				// house is made vulnerable and counts as done at once.
				if(house.crewManager.GetActiveCrewNumber() <= 0)
				{
					scoutLeft =  objective.AddMarker("L_obj3_scoutLeft",MarkerType.Move,MarkerSize.Small);
				}
				else
				{
					house.state.isInvulnerable = false;
					m.scoutHouses.Remove(house);
				}
				break;
			case "scout_2":
				if(house.crewManager.GetActiveCrewNumber() <= 0)
				{
					scoutMiddle = objective.AddMarker("L_obj3_scoutMiddle",MarkerType.Move,MarkerSize.Small);
				}
				else
				{
					house.state.isInvulnerable = false;
					m.scoutHouses.Remove(house);
				}
				break;
			case "scout_3":
				if(house.crewManager.GetActiveCrewNumber() <= 0)
				{
					scoutRight=  objective.AddMarker("L_obj3_scoutRight",MarkerType.Move,MarkerSize.Small);
				}
				else
				{
					house.state.isInvulnerable = false;
					m.scoutHouses.Remove(house);
				}
				break;
			default:
				Debug.Log("There is no scout houses remained.");
				break;
			}
		}

		// If every house was already crewed, the objective succeeds immediately.
		if(m.scoutHouses.Count == 0)
		{
			SetObjectiveSuccess();
			MissionChatter( Portrait.SU_Commander, "su06_cmdr11", 0.0f, 2.0f, MissionVoiceMode.Normal );
		}
	}
	
	
	
	///////////////////////////////////////////////////////////////////////////////////////// Overrides
	
	public override void OnServerUpdate ()
	{
		// update once every 20 frames
		if (m.serverFrameCount % 20 == 0)
		{
			// Counts down once per 20-frame tick. At 0 the weather changes; the timer then drops
			// to -1 and this block stops, so the change happens only once.
			if(superHeavyRainTimer >= 0)
			{
				superHeavyRainTimer--;

				if(superHeavyRainTimer == 0)
				{
					m.ChangeToNextWeather(60.0f);
				}
			}
		}
	}
	
	public override void OnUnitEnteredBuilding (ServerUnit building, ServerUnit unit)
	{
		if(m.scoutHouses.Contains(building))
		{
			if(building.name == "scout_1")
			{
				building.state.isInvulnerable = false;
				if(scoutLeft != null)
					scoutLeft.Destroy();
			}
			if(building.name == "scout_2")
			{
				building.state.isInvulnerable = false;
				if(scoutMiddle != null)
					scoutMiddle.Destroy();
			}
			if(building.name == "scout_3")
			{
				building.state.isInvulnerable = false;
				if(scoutRight != null)
					scoutRight.Destroy();
			}

			// Only houses still in the list react, so entering a house a second time or entering
			// any other building does nothing.
			m.scoutHouses.Remove(building);

			if(m.scoutHouses.Count == 0)
			{
				SetObjectiveSuccess();
				MissionChatter( Portrait.SU_Rifleman, "su06_rifle01", 0.0f, 2.0f, MissionVoiceMode.Normal );
				MissionChatter( Portrait.SU_Commander, "su06_cmdr11", 2.0f, 2.0f, MissionVoiceMode.Normal );
			}
		}
	}


	public override void OnTimerEnded (string timer)
	{
		if( timer == "cantSeeAnything_chatter" )
		{
			MissionChatter( Portrait.SU_Rifleman,"su_rifle_generic08",0.0f,2.0f,MissionVoiceMode.Normal );
		}
	}

	public override void OnChatterEnded (  )
	{
		string chatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		if ( chatter == "su06_cmdr11" )
		{
			//start obj4
			CreateObjective< SU06_Obj4 >( "su06_obj04");

			
			DestroyObjective();
		}

	}
	
}
