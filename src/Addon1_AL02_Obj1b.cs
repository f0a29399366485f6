/*
 * Checks every 20 frames and completes once the 1B AA gun is no longer gun-damaged. It then calls
 * a bomber strike, sets completedObj1B for Obj1 and removes itself.
 */
using System;

[Serializable]
public class Addon1_AL02_Obj1b : ObjectiveLogic
{
	private Addon1_AL02 m;

	private int stateObj1B;

	public override void OnStart()
	{
		m = (MonoBehaviourSingleton<Mission>.instance as Addon1_AL02);
		stateObj1B = 1;
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 == 0 && stateObj1B == 1 && !m.aaGun_1B.state.gunDamaged)
		{
			stateObj1B = 2;
			CallAirStrike(AircraftType.TacBomber, "L_stukaStrike1b", PlayerId.Player6);
			SetObjectiveSuccess();
			m.completedObj1B = true;
			DestroyObjective();
		}
	}
}
