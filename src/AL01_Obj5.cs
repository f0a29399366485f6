using UnityEngine;
using System;

/// <summary>
/// Depot objective: completes when G_depoDefenders is wiped out and records it in obj5Completed.
/// </summary>
[Serializable]
public class AL01_Obj5 : ObjectiveLogic
{
	private	AL01		m;
    private Marker      markerObj5;

    public override void OnStart()
    {

		m = (AL01)MonoBehaviourSingleton<Mission>.instance;

		// add marker
		markerObj5 = objective.AddMarker("L_OBJ_depot", MarkerType.Normal, MarkerSize.Large);

    } 



	// wipeout
	public override void OnUnitGroupWipedOut(UnitGroup  unitgroup)
	{

		// depot defenders
	    if (unitgroup.name == "G_depoDefenders") 
		{

			// Triggered only by the depot defenders; other wipeouts leave the objective running.
			markerObj5.Destroy();
	        
			// set completed
			SetObjectiveSuccess();

			// set completed in mission
			m.obj5Completed = true;
			
			// objective done
			DestroyObjective();
		}

	}
}
