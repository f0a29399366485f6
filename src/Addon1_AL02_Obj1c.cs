/*
 * Checks every 20 frames and completes once the 1C AA gun is inside L_obj1c_pos. If the gun is
 * being towed, the towing truck, its crew and the gun move to Player3, and the truck stops and
 * unhitches. The gun's crew members are also moved to Player3, and two of them are stored so that
 * Obj1 can later return them to Player1.
 */
using System;

[Serializable]
public class Addon1_AL02_Obj1c : ObjectiveLogic
{
	private Addon1_AL02 m;

	private int stateObj1C;

	public override void OnStart()
	{
		m = (MonoBehaviourSingleton<Mission>.instance as Addon1_AL02);
		stateObj1C = 1;
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 == 0 && stateObj1C == 1 && m.aaGun_1C.IsInLocation("L_obj1c_pos"))
		{
			stateObj1C = 2;
			if (m.aaGun_1C.HasMasterUnit())
			{
				m.truck = m.aaGun_1C.state.masterUnit;
				m.truck.state.player = PlayerId.Player3;
				for (int i = 0; i < m.truck.crewManager.units.Count; i++)
				{
					m.truck.crewManager.units[i].state.player = PlayerId.Player3;
				}
				m.aaGun_1C.state.player = PlayerId.Player3;
				StopUnit(m.truck);
				UnHitch(m.truck);
				// The loop walks backwards, so crew1 gets the highest-indexed member and crew2 the
				// next one. Any further members only change player.
				for (int crewIdx = m.aaGun_1C.crewManager.units.Count - 1; crewIdx >= 0; crewIdx--)
				{
					m.aaGun_1C.crewManager.units[crewIdx].state.player = PlayerId.Player3;
					if (m.crew1 == null)
					{
						m.crew1 = m.aaGun_1C.crewManager.units[crewIdx];
					}
					else if (m.crew2 == null)
					{
						m.crew2 = m.aaGun_1C.crewManager.units[crewIdx];
					}
				}
				m.aaGun_1C.crewManager.UnloadAllUnit();
			}
			// This group is loaded into the gun even when no truck was attached.
			LoadGroupIntoUnit("G_AAgunCrew", m.aaGun_1C);
			CallAirStrike(AircraftType.TacBomber, "L_stukaStrike1c", PlayerId.Player6);
			SetObjectiveSuccess();
			m.completedObj1C = true;
			DestroyObjective();
		}
	}
}
