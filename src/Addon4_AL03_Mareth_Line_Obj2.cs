/*
 * Drives the second objective in the same pattern as the first, with six locations and the charge
 * TNT_2. On start it sends two reinforcement groups to points offset from the location the first
 * objective broke through. On success it moves them and the transport group near the new breach in
 * a staggered order. The mission's snipers list and beachHeadPoint carry state over from the first
 * objective.
 */
using UnityEngine;

[System.Serializable]
public class Addon4_AL03_Mareth_Line_Obj2 : ObjectiveLogic
{
	private Addon4_AL03_Mareth_Line m;

	private bool obj2Success;

	private bool obj2LineBreaked;

	private bool obj2Failed;

	private Marker[] obj2Markers = new Marker[6];

	/// <summary>
	/// These points are kept as fields so the delayed calls in OnServerUpdate read them when they
	/// run.
	/// </summary>
	private Vector3 coord1 = new Vector3(0f, 0f, 0f);

	private Vector3 coord2 = new Vector3(0f, 0f, 0f);

	private Vector3 coord3 = new Vector3(0f, 0f, 0f);

	public override void OnStart()
	{
		m = (Addon4_AL03_Mareth_Line)MonoBehaviourSingleton<Mission>.instance;
		for (int i = 0; i < 6; i++)
		{
			obj2Markers[i] = objective.AddMarker("Loc_Obj2_" + i, MarkerType.Destroy, MarkerSize.Small);
		}
		// Example: if Loc_Obj1_2 was breached at (100, 0, 200), reinf1B goes to (180, 0, 200) and
		// reinf1A to (170, 0, 215).
		coord1 = GetLocation("Loc_Obj1_" + m.beachHeadPoint).position;
		coord2 = coord1;
		coord2.x += 80f;
		coord3.z -= 15f;
		coord3 = coord1;
		coord3.x += 70f;
		coord3.z += 15f;
		MoveToPoint("G_player1_reinf1A", coord3);
		MoveToPoint("G_player1_reinf1B", coord2);
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 != 0L)
		{
			return;
		}
		if (!obj2Failed)
		{
			CheckSnipersObj2();
		}
		if (obj2Success)
		{
			MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_04", 2f);
			for (int i = 0; i < 6; i++)
			{
				obj2Markers[i].Destroy();
			}
			obj2Success = false;
			// beachHeadPoint now holds the Loc_Obj2_ index set in OnUnitDied, so these points sit
			// around the second breach. Example: a breach at (50, 0, 80) gives reinf1B (60, 0, 83)
			// and reinf1A (38, 0, 79).
			coord1 = GetLocation("Loc_Obj2_" + m.beachHeadPoint).position;
			coord2 = coord1;
			coord2.x += 10f;
			coord2.z += 3f;
			coord3 = coord1;
			coord3.x -= 12f;
			coord3.z -= 1f;
			MoveToPoint("G_player1_reinf1A", coord3);
			StopUnit(m.Morris1);
			// The groups leave in order: reinf1A now, reinf1B 10 later, and the transport group 12
			// later, heading to the breach point itself.
			DelayCall(10f, delegate
			{
				MoveToPoint("G_player1_reinf1B", coord2);
				StopUnit(m.Morris2);
			});
			DelayCall(12f, delegate
			{
				MoveToPoint("G_player1_reinfMorris", coord1);
			});
			SetObjectiveSuccess();
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_04")
		{
			HideObjective();
			CreateObjective<Addon4_AL03_Mareth_Line_Obj3>("A4_AL03_Obj_03");
			DestroyObjective();
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_09")
		{
			m.Defeat();
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (!obj2LineBreaked && unit.GetUnitType() == UnitType.TNT)
		{
			for (int i = 0; i < 6; i++)
			{
				if (unit.IsInLocation("Loc_Obj2_" + i))
				{
					// A TNT unit dying in a marked location moves TNT_2 there and detonates it.
					// The index is stored for the success step to position the groups.
					Vector3 position = (GetUnitByName("TNT_2").ServerPosition = GetLocation("Loc_Obj2_" + i).position);
					UnitCommand command = new UnitCommand(UnitCommandType.DetonateTNT);
					GetUnitByName("TNT_2").ExecuteCommand(command, true);
					obj2Success = true;
					m.beachHeadPoint = i;
					obj2LineBreaked = true;
				}
			}
		}
	}

	private void CheckSnipersObj2()
	{
		// Runs only before a breach, and the failure rule matches the first objective's.
		if (!obj2Success && !obj2LineBreaked)
		{
			obj2Failed = true;
			foreach (ServerUnit sniper in m.snipers)
			{
				if (sniper.IsAlive() && sniper.state.resources.tnt > 0)
				{
					obj2Failed = false;
				}
			}
			if (obj2Failed)
			{
				foreach (ServerUnit activeServerUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
				{
					if (activeServerUnit.name.Contains("TNT") && activeServerUnit.state.player == PlayerId.Player1 && activeServerUnit.IsAlive())
					{
						obj2Failed = false;
					}
				}
			}
			if (obj2Failed)
			{
				SetObjectiveFailed();
				MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_09", 2f);
			}
		}
	}
}
