///        SLOT 3 - CHICKEN RUN - COUNTDOWN TIMER (15 %) 

public class Addon2_US01_Guadalcanal_Obj4 : ObjectiveLogic
{
	private Addon2_US01_Guadalcanal m;
	private Marker markerObj4;
	/// <summary>
	/// Shown before the decrement, so the text reads 30 down to 1 over 30 ticks.
	/// </summary>
	private int countdown = 30;
    public override void OnStart()
	{
		m = (Addon2_US01_Guadalcanal)MonoBehaviourSingleton<Mission>.instance;
		markerObj4 = objective.AddMarker("L_obj4", MarkerType.Normal, MarkerSize.Large);
	}

	public override void OnServerUpdate()
	{
		// Counts only on the mission's 20-frame ticks and while cdCanStart is true. At zero it
		// clears the flag and hands over to Obj5.
		if (m.serverFrameCount % 20UL == 0UL && m.cdCanStart)
		{
            UpdateObjectiveText("a2_us01_obj4_timer", countdown);
			countdown--;
			if (countdown == 0)
			{
				markerObj4.Destroy();
				DeleteObjective();
				m.cdCanStart = false;

                CreateObjective<Addon2_US01_Guadalcanal_Obj5>("a2_us01_obj5");
				DestroyObjective();
			}
		}
	}
}
