///   RANDOM SLOT A : SHIPMENT INCOMING (15 %) 

public class Addon2_US01_Guadalcanal_Obj3 : ObjectiveLogic
{
	private Addon2_US01_Guadalcanal m;
	private int stateObj3;
	private Marker markerObj3;

	/// <summary>
	/// Shows the recon and truck landing groups and sets the mission's p3LandingState to 1. The
	/// mission's next 20-frame tick turns that into unload orders for the six boats.
	/// </summary>
	public override void OnStart()
	{
		stateObj3 = 1;

        
		m = (Addon2_US01_Guadalcanal)MonoBehaviourSingleton<Mission>.instance;

        ShowUnitGroup("G_forwardRecon", true); // 侦察骑车出现
        ShowUnitGroup("G_p3trucksLanding", true); // 卡车出发

        m.p3LandingState = 1;
		markerObj3 = objective.AddMarker("L_obj3", MarkerType.Normal, MarkerSize.Large);
        IncreaseLevelLimits();
    }

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (stateObj3 == 1 && wipedGroup.name == "G_forwardRecon")
		{
			stateObj3 = 2;
			markerObj3.Destroy();
			SetObjectiveSuccess();
			MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt05");
        }
    }

	/// <summary>
	/// Obj4 is created while this objective still waits for sgt06. cdCanStart becomes true only as
	/// that line starts, so Obj4's countdown does not begin earlier.
	/// </summary>
	public override void OnChatterEnded()
	{
		if (stateObj3 == 2)
		{
			stateObj3 = 3;
			MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_03");
			CreateObjective<Addon2_US01_Guadalcanal_Obj4>("a2_us01_obj4");
		}
		else if (stateObj3 == 3)
		{
			stateObj3 = 4;
            MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt06");

            m.cdCanStart = true;
			DestroyObjective();
		}
	}
}
