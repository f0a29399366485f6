/*
 * Drives the first objective. It places Player2 machine gunners into the bunkers and marks five
 * target locations. It succeeds when a TNT unit dies inside one of those locations; a scripted
 * charge is then detonated there and the location index is handed to the mission. Failure is
 * checked every 20 frames in step with the mission counter. Success or failure plays a commander
 * line, and the end of that line in OnChatterEnded starts the second objective or defeats the
 * player.
 */
using UnityEngine;

[System.Serializable]
public class Addon4_AL03_Mareth_Line_Obj1 : ObjectiveLogic
{
	private Addon4_AL03_Mareth_Line m;

	private bool obj1Success;

	private bool obj1LineBreaked;

	private bool obj1Failed;

	private int obj1BunkerNum;

	private int obj1BunkerSoldier;

	private Marker[] obj1Markers = new Marker[5];

	public override void OnStart()
	{
		// The running mission is cast to this mission's type to reach its shared lists and
		// counters.
		m = (Addon4_AL03_Mareth_Line)MonoBehaviourSingleton<Mission>.instance;
		for (int i = 0; i < 5; i++)
		{
			obj1Markers[i] = objective.AddMarker("Loc_Obj1_" + i, MarkerType.Destroy, MarkerSize.Small);
		}
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
		foreach (ServerUnit activeServerUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
		{
			if (activeServerUnit.prototype.IsInfantry() && activeServerUnit.name.Contains("sniper") && activeServerUnit.State.player == PlayerId.Player1)
			{
				m.snipers.Add(activeServerUnit);
			}
			if (activeServerUnit.prototype.IsInfantry() && activeServerUnit.name.Contains("GE_mg") && activeServerUnit.State.player == PlayerId.Player2)
			{
				// Gunners fill bunkers four at a time in list order: the 1st to 4th go into
				// bunkers[0], then the count resets and the 5th starts bunkers[1].
				TeleportUnitInUnit(activeServerUnit, m.bunkers[obj1BunkerNum]);
				obj1BunkerSoldier++;
				if (obj1BunkerSoldier > 3)
				{
					obj1BunkerNum++;
					obj1BunkerSoldier = 0;
				}
			}
		}
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 != 0L)
		{
			return;
		}
		if (!obj1Failed && !obj1LineBreaked)
		{
			CheckSnipersObj1();
		}
		// The flag is cleared after use, so the line, the marker removal and the success call
		// happen once.
		if (obj1Success)
		{
			MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_03", 2f);
			for (int i = 0; i < 5; i++)
			{
				obj1Markers[i].Destroy();
			}
			SetObjectiveSuccess();
			obj1Success = false;
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_03")
		{
			HideObjective();
			CreateObjective<Addon4_AL03_Mareth_Line_Obj2>("A4_AL03_Obj_02");
			DestroyObjective();
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_09")
		{
			m.Defeat();
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (!obj1LineBreaked && unit.GetUnitType() == UnitType.TNT)
		{
			for (int i = 0; i < 5; i++)
			{
				if (unit.IsInLocation("Loc_Obj1_" + i))
				{
					// A TNT unit dying in a marked location moves TNT_1 there and detonates it.
					// The index i is recorded so the second objective can place reinforcements
					// from it.
					Vector3 position = (GetUnitByName("TNT_1").ServerPosition = GetLocation("Loc_Obj1_" + i).position);
					UnitCommand command = new UnitCommand(UnitCommandType.DetonateTNT);
					GetUnitByName("TNT_1").ExecuteCommand(command, true);
					obj1Success = true;
					m.beachHeadPoint = i;
					obj1LineBreaked = true;
				}
			}
		}
	}

	private void CheckSnipersObj1()
	{
		if (obj1Success)
		{
			return;
		}
		// Failure needs both checks to come up empty: no living sniper still carries TNT, and no
		// living Player1 unit has a name containing TNT.
		obj1Failed = true;
		foreach (ServerUnit sniper in m.snipers)
		{
			if (sniper.IsAlive() && sniper.state.resources.tnt > 0)
			{
				obj1Failed = false;
			}
		}
		if (obj1Failed)
		{
			foreach (ServerUnit activeServerUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
			{
				if (activeServerUnit.name.Contains("TNT") && activeServerUnit.state.player == PlayerId.Player1 && activeServerUnit.IsAlive())
				{
					obj1Failed = false;
				}
			}
		}
		if (obj1Failed)
		{
			SetObjectiveFailed();
			MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_09", 2f);
		}
	}
}
