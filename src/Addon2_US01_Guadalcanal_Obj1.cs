/*
 * First objective, with an attack marker at L_obj1a: it succeeds when any Player1 unit enters
 * L_obj1a, L_obj1b or L_obj1c. Two chatter lines then play in turn through OnChatterEnded before
 * Obj2 is created and this objective destroyed. A separate one-time line plays when a Player1 unit
 * reaches any L_unbarked location.
 */
using UnityEngine;


///           SLOT 1  USMC SOLDIER GIVES DIRECTIONS (5 %) 
public class Addon2_US01_Guadalcanal_Obj1 : ObjectiveLogic
{
	private int stateObj1;
	private Marker markerObj1;

	public override void OnStart()
	{
		stateObj1 = 1;

        markerObj1 = objective.AddMarker("L_obj1a", MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
      
		if (unit.state.player == PlayerId.Player1)
		{
            // All four locations are disabled together so this line plays only once.
            if (locationName == "L_unbarked_1" || locationName == "L_unbarked_2"    || locationName == "L_unbarked_3" || locationName == "L_unbarked_4" )
            {
                DisableLocation("L_unbarked_1");
                DisableLocation("L_unbarked_2");
                DisableLocation("L_unbarked_3");
                DisableLocation("L_unbarked_4");
                MissionChatter(Portrait.USMC_Rifle, "a2_us01_sldB_02");
            }
		}

        // stateObj1 1 allows success only once, and all three locations are disabled.
        if (stateObj1 == 1 &&  unit.state.player == PlayerId.Player1)
		{
            if (locationName == "L_obj1a" || locationName == "L_obj1b" || locationName == "L_obj1c")
            {
                stateObj1 = 2;
                DisableLocation("L_obj1a");
                DisableLocation("L_obj1b");
                DisableLocation("L_obj1c");
                markerObj1.Destroy();
                SetObjectiveSuccess();
                MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_01");
            }
		} 
		
	}

	/// <summary>
	/// After the success line ends, state goes 2→3 and sgt03 plays. After sgt03 ends, state goes
	/// 3→4 and Obj2 takes over.
	/// </summary>
	public override void OnChatterEnded()
	{ 
		if (stateObj1 == 2)
		{
			stateObj1 = 3;
			MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt03");
		}
		else if (stateObj1 == 3)
		{
			stateObj1 = 4;
			CreateObjective<Addon2_US01_Guadalcanal_Obj2>("a2_us01_obj2");
			DestroyObjective();
		}
	}
}
