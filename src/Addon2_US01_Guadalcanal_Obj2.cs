///        SLOT 2  DESTROY THE AIRPORT (10 %) 

public class Addon2_US01_Guadalcanal_Obj2 : ObjectiveLogic
{
	private int stateObj2;
	private Marker markerObj2;

	public override void OnStart()
	{
		stateObj2 = 1;     
		markerObj2 = objective.AddMarker("L_obj2", MarkerType.Normal, MarkerSize.Large);
		
    }

	/// <summary>
	/// Succeeds once when G_airfJapans is wiped out. stateObj2 blocks any repeat.
	/// </summary>
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (stateObj2 == 1 && wipedGroup.name == "G_airfJapans")
		{
			stateObj2 = 2;
			markerObj2.Destroy();
			SetObjectiveSuccess();
			MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_02");
		}
	}
 
	/// <summary>
	/// Plays sgt04, then cmdr03, each after the previous line ends, then creates Obj3 and removes
	/// itself.
	/// </summary>
	public override void OnChatterEnded()
	{
		if (stateObj2 == 2)
		{
			stateObj2 = 3;
			MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt04");
		}
		else if (stateObj2 == 3)
		{
			stateObj2 = 4;
			MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr03", 0f, 2f, MissionVoiceMode.Radio);
		}
		else if (stateObj2 == 4)
		{
			stateObj2 = 5;
			CreateObjective<Addon2_US01_Guadalcanal_Obj3>("a2_us01_obj3");
			DestroyObjective();
		}
	}

}
