/*
 * Checks every 20 frames and completes once the 1A AA gun holds more than 0.2 HE ammo. It then
 * calls a bomber strike, sets completedObj1A for Obj1 and removes itself.
 */
using System;

[Serializable]
public class Addon1_AL02_Obj1a : ObjectiveLogic
{
	private Addon1_AL02 m;

	private int stateObj1A;

	public override void OnStart()
	{
		m = (MonoBehaviourSingleton<Mission>.instance as Addon1_AL02);
		stateObj1A = 1;
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 == 0 && stateObj1A == 1 && 0.2 < (double)m.aaGun_1A.state.resources.ammoHE)
		{
			stateObj1A = 2;
			CallAirStrike(AircraftType.TacBomber, "L_stukaStrike1a", PlayerId.Player5);
			SetObjectiveSuccess();
			m.completedObj1A = true;
			DestroyObjective();
		}
	}
}
