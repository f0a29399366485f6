using UnityEngine;
using System;


/// <summary>
/// Radar objective: completes when G_radarDefenders is wiped out and records it in obj7Completed.
/// </summary>
[Serializable]
public class AL01_Obj7 : ObjectiveLogic
{
	private	AL01		m;
    private Marker      markerObj7;

    public override void OnStart()
    {

		m = (AL01)MonoBehaviourSingleton<Mission>.instance;

		// add marker
		markerObj7 = objective.AddMarker("L_OBJ_radar", MarkerType.Normal, MarkerSize.Large);

    } 



	// wipeout
	public override void OnUnitGroupWipedOut(UnitGroup  unitgroup)
	{

		// radar defenders
	    if (unitgroup.name == "G_radarDefenders") 
		{

			// Triggered only by the radar defenders; other wipeouts leave the objective running.
			markerObj7.Destroy();
	        

			// set completed
			SetObjectiveSuccess();

			// set completed in mission
			m.obj7Completed = true;
			

			// objective done
			DestroyObjective();
		}

	}
}
