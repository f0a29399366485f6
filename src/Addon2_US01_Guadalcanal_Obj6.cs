///       RANDOM SLOT B: WE NEED THAT HILL - RUSH OBJECTIVE (40 %) 

public class Addon2_US01_Guadalcanal_Obj6 : ObjectiveLogic
{
	private int stateObj6;
	private Marker markerObj6;

	/// <summary>
	/// Reveals two allied groups and the attacking group. The attackers attack-move toward the same
	/// L_obj6 point the player must reach.
	/// </summary>
	public override void OnStart()
	{
		stateObj6 = 1;

        markerObj6 = objective.AddMarker("L_obj6", MarkerType.Move, MarkerSize.Large);
        ShowUnitGroup("G_allyObj71", true);
        ShowUnitGroup("G_allyObj72", true);
        ShowUnitGroup("G_obj6attackers", true);

        AttackMoveToLocation("G_obj6attackers", "L_obj6", MoveMode.Directional);
        IncreaseLevelLimits();
    }

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
        // The first Player1 unit to enter L_obj6 completes the objective. stateObj6 prevents
        // repeats.
        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj6" && stateObj6 == 1) 
        {
            stateObj6 = 2;
            SetObjectiveSuccess();
            markerObj6.Destroy();
            MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr05", 0f, 2f, MissionVoiceMode.Radio);
        }
    }

	/// <summary>
	/// When cmdr05 ends, Obj7 is created and this objective removed.
	/// </summary>
	public override void OnChatterEnded()
	{
		if (stateObj6 == 2)
		{
			stateObj6 = 3;
			CreateObjective<Addon2_US01_Guadalcanal_Obj7>("a2_us01_obj7");
			DestroyObjective();
		}
	}

}
