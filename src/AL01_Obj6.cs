using UnityEngine;
using System;


/// <summary>
/// HQ objective: completes when G_hqDefenders is wiped out and records it in obj6Completed.
/// </summary>
[Serializable]
public class AL01_Obj6 : ObjectiveLogic
{
	private	AL01		m;
    private Marker      markerObj6;

	public override void OnStart()
    {

		m = (AL01)MonoBehaviourSingleton<Mission>.instance;

		// add marker
		markerObj6 = objective.AddMarker("L_OBJ_hq", MarkerType.Normal, MarkerSize.Large);

    } 



	// wipeout
	public override void OnUnitGroupWipedOut(UnitGroup  unitgroup)
	{

		// hq defenders
	    if (unitgroup.name == "G_hqDefenders") 
		{

			// Triggered only by the HQ defenders; other wipeouts leave the objective running.
			markerObj6.Destroy();
	        

			// set completed
			SetObjectiveSuccess();

			// set completed in mission
			m.obj6Completed = true;
		

			// objective done
			DestroyObjective();
		}

	}
}
