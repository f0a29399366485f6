/*
 * Runs the fourth and final objective. It reveals three defended positions, each held by a base
 * group and groups placed in named buildings, unloads the crews of some remaining Player2 trenches
 * and guns, and sends leftover Obj3 groups toward the second position. A Player1 unit reaching an
 * active location sets the mission's running groups moving. A position counts as taken after three
 * wipe-outs among its groups, and taking all three reports success at once. That success plays
 * commander chatter, whose end triggers ratings and victory after five seconds.
 */
using System;

[Serializable]
public class Addon4_AX02_Tobruk_Obj4 : ObjectiveLogic
{
	Addon4_AX02_Tobruk m;
	
	ulong obj4TimerSec = 0;
	bool obj4Success = false;
	//Markers
	Marker obj4Marker1 = new Marker();
	Marker obj4Marker2 = new Marker();
	Marker obj4Marker3 = new Marker();
	int obj4WipedOut = 0;
	int obj41WipedOut = 0;
	int obj42WipedOut = 0;
	int obj43WipedOut = 0;

	public override void OnStart()
	{
		m = Mission.instance as Addon4_AX02_Tobruk;
		IncreaseLevelLimits();
		
		ShowUnitGroup("G_P2_Obj4_1", true);
		ShowUnitGroup("G_P2_Obj4_2", true);
		ShowUnitGroup("G_P2_Obj4_3", true);
		
		ShowUnitGroup("G_P2_Obj4_1B", true);
		ShowUnitGroup("G_P2_Obj4_2B", true);
		ShowUnitGroup("G_P2_Obj4_3B", true);
		
		ShowUnitGroup("G_P2_Obj4_running1", true);
		ShowUnitGroup("G_P2_Obj4_running2", true);
		ShowUnitGroup("G_P2_Obj4_running3", true);
		
		ShowUnitGroup("G_P2_Obj4_attacker", true);
		
		TeleportGroupInUnit("G_P2_Obj4_1B", GetUnitByName("Building_4_1B"));
		TeleportGroupInUnit("G_P2_Obj4_1C", GetUnitByName("Building_4_1C"));
		TeleportGroupInUnit("G_P2_Obj4_2B", GetUnitByName("Building_4_2B"));
		TeleportGroupInUnit("G_P2_Obj4_2C", GetUnitByName("Building_4_2C"));
		TeleportGroupInUnit("G_P2_Obj4_3B", GetUnitByName("Building_4_3B"));
		TeleportGroupInUnit("G_P2_Obj4_3C", GetUnitByName("Building_4_3C"));
	
		obj4Marker1 = objective.AddMarker("Loc_Obj4_1", MarkerType.Attack, MarkerSize.Large);
		obj4Marker2 = objective.AddMarker("Loc_Obj4_2", MarkerType.Attack, MarkerSize.Large);
		obj4Marker3 = objective.AddMarker("Loc_Obj4_3", MarkerType.Attack, MarkerSize.Large);
	
		
		// Each unit is looked up by name and changed only if it exists and Player2 still owns it.
		if (GetUnitByName("Trench3_11") != null && GetUnitByName("Trench3_11").state.player == PlayerId.Player2)
			GetUnitByName("Trench3_11").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
		
		if (GetUnitByName("Trench3_2") != null && GetUnitByName("Trench3_2").state.player == PlayerId.Player2)
			GetUnitByName("Trench3_2").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
		
		if (GetUnitByName("GB_ATGTow_57mm_3_1") != null && GetUnitByName("GB_ATGTow_57mm_3_1").state.player == PlayerId.Player2)
			GetUnitByName("GB_ATGTow_57mm_3_1").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
		
		if (GetUnitByName("GB_ATGTow_57mm_3_2") != null && GetUnitByName("GB_ATGTow_57mm_3_2").state.player == PlayerId.Player2)
			GetUnitByName("GB_ATGTow_57mm_3_2").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
		
		if (GetUnitByName("GB_tank_3_1") != null && GetUnitByName("GB_tank_3_1").state.player == PlayerId.Player2)
			GetUnitByName("GB_tank_3_1").state.isFortified = false;
		
		AttackMoveToLocation("G_P2_Obj3_sec_1", "Loc_Obj4_2");
		AttackMoveToLocation("G_P2_Obj3_freelancer", "Loc_Obj4_2");

		// Activating this location lets OnUnitEnteredLocation react when Player1 arrives.
		GetLocation("Loc_Obj4_running").activeLocation = true;
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 != 0)
			return;
		obj4TimerSec++;
		if (obj4TimerSec == 8)
			MissionChatter(Portrait.GE_Pilot, "A4_AX02_Pilot_04", 2f, 2f, MissionVoiceMode.Normal);
		
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// The first Player1 unit to enter disables the location, so the running groups are ordered
		// once per location.
		if (unit.state.player == PlayerId.Player1)
		{
			DisableLocation(locationName);
			AttackMoveOnPath(m.runningGroup1, "P_P2_running1");
			MoveOnPath(m.runningGroup2, "P_P2_running2");
			MoveOnPath(m.runningGroup3, "P_P2_running3");
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Once success is set, later wipe-outs are ignored so that success and the chatter are not
		// repeated.
		if (obj4Success)
			return;
		if (wipedGroup.name == "G_P2_Obj4_1" || wipedGroup.name == "G_P2_Obj4_1B" || wipedGroup.name == "G_P2_Obj4_1C")
		{
			obj41WipedOut++;
			// Wipe-outs among a position's base, B and C groups share one counter; for example,
			// wiping G_P2_Obj4_1, then 1B, then 1C reaches 3 and counts that position once.
			if (obj41WipedOut == 3)
			{
				obj4WipedOut++;
				obj4Marker1.Destroy();
				if (obj4WipedOut == 3)
					obj4Success = true;
			}
		}
		if (wipedGroup.name == "G_P2_Obj4_2" || wipedGroup.name == "G_P2_Obj4_2B" || wipedGroup.name == "G_P2_Obj4_2C")
		{
			obj42WipedOut++;
			if (obj42WipedOut == 3)
			{
				obj4WipedOut++;
				obj4Marker2.Destroy();
				if (obj4WipedOut == 3)
					obj4Success = true;
			}
			// Every wipe-out at the second or third position, not only the last, orders
			// m.attackerGroup along P_P2_attacker.
			AttackMoveOnPath(m.attackerGroup, "P_P2_attacker");
		}
		if (wipedGroup.name == "G_P2_Obj4_3" || wipedGroup.name == "G_P2_Obj4_3B" || wipedGroup.name == "G_P2_Obj4_3C")
		{
			obj43WipedOut++;
			if (obj43WipedOut == 3)
			{
				obj4WipedOut++;
				obj4Marker3.Destroy();
				if (obj4WipedOut == 3)
					obj4Success = true;
			}
			AttackMoveOnPath(m.attackerGroup, "P_P2_attacker");
		}
		// Success is reported right here, in the same call that sets the flag, rather than on a
		// later update tick.
		if (obj4Success)
		{
			SetObjectiveSuccess();
			MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_06", 2f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Cmdr_06")
		{
			// The five-second delay runs before ratings and victory, and the objective is
			// destroyed inside the same callback.
			DelayCall(5f, delegate{
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
				DestroyObjective();
			});
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Pilot_04")
		{
			AddAirSupport(PlayerId.Player1, AircraftType.Recon, 3, 3);
			AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 3, 3);
		}
	}
}
