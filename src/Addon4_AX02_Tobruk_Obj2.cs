/*
 * Runs the second objective. On start it reveals the Player2 defenders and trench garrisons, sends
 * the first reinforcements toward the break point chosen earlier, and marks two attack targets.
 * The first death in either defender group makes the Player2 gun, trench and nest crews still held
 * leave cover and counterattack toward that target, once. Wiping out both groups sets a flag that
 * the next 20-frame tick turns into success and commander chatter. The end of that chatter swaps
 * this objective for the third one, and pilot chatter on the eighth tick grants air support when
 * it ends.
 */
using System;

[Serializable]
public class Addon4_AX02_Tobruk_Obj2 : ObjectiveLogic
{
	/// <summary>
	/// Shared mission state, read for the frame counter, the break point picked in objective one,
	/// the firstMine flag and the gun, trench and nest arrays.
	/// </summary>
	Addon4_AX02_Tobruk m;
	
	ulong obj2TimerSec = 0;
	bool obj2Success = false;
	//Markers
	Marker obj2Marker1 = new Marker();
	Marker obj2Marker2 = new Marker();
	int obj2WipedOut = 0;
	bool obj2Attackers = false;
	
	public override void OnStart()
	{
		m = Mission.instance as Addon4_AX02_Tobruk;
		IncreaseLevelLimits();
		
		ShowUnitGroup("G_player1_reinf1", true);
		
		ShowUnitGroup("G_P2_Obj2_1", true);
		ShowUnitGroup("G_P2_Obj2_2", true);
		ShowUnitGroup("G_P2_Obj2_trench1", true);
		ShowUnitGroup("G_P2_Obj2_trench2", true);
		ShowUnitGroup("G_P2_Obj2_trench3", true);
		ShowUnitGroup("G_P2_Obj2_trench4", true);
		ShowUnitGroup("G_P2_Obj2_trench5", true);
		
		TeleportGroupInUnit("G_P2_Obj2_trench1", GetUnitByName("Trench2_3"));
		TeleportGroupInUnit("G_P2_Obj2_trench2", GetUnitByName("Trench2_5"));
		TeleportGroupInUnit("G_P2_Obj2_trench3", GetUnitByName("Trench2_6"));
		TeleportGroupInUnit("G_P2_Obj2_trench4", GetUnitByName("Trench2_1"));
		TeleportGroupInUnit("G_P2_Obj2_trench5", GetUnitByName("Trench2_2"));
		
		// The location name is built from m.obj1BreakPoint, so a break point of 2 sends the group
		// to Loc_Obj1_reinf_2 and activates that same location.
		AttackMoveToLocation("G_player1_reinf1", "Loc_Obj1_reinf_" + m.obj1BreakPoint, MoveMode.EdgeWalk);
		GetLocation("Loc_Obj1_reinf_" + m.obj1BreakPoint).activeLocation = true;
		
		obj2Marker1 = objective.AddMarker("Loc_Obj2_1", MarkerType.Attack, MarkerSize.Large);
		obj2Marker2 = objective.AddMarker("Loc_Obj2_2", MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnServerUpdate()
	{
		// Everything below runs once per 20 server frames, and obj2TimerSec counts these ticks,
		// not frames.
		if (m.serverFrameCount % 20 != 0)
			return;
		obj2TimerSec++;
		if (obj2TimerSec == 8)
			MissionChatter(Portrait.GE_Pilot, "A4_AX02_Pilot_02", 2f, 2f, MissionVoiceMode.Normal);
		if (obj2Success)
		{
			obj2Marker1.Destroy();
			obj2Marker2.Destroy();
			SetObjectiveSuccess();
			// Clearing the flag keeps success and the chatter from repeating on later ticks.
			obj2Success = false;
			MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_04", 2f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.unitGroup == null)
			return;
		// A grouped Player3 unit entering a location hands G_player1_reinf1 to Player1, and
		// disabling the location stops the handover and warning from repeating.
		if (unit.state.player == PlayerId.Player3)
		{
			SetPlayerForUnitGroup("G_player1_reinf1", PlayerId.Player1);
			SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);
			DisableLocation(locationName);
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// This is checked before the group test, so ungrouped mines count too. The flag lives on
		// the mission, so this chatter plays once across objectives.
		if (!m.firstMine && unit.name.Contains("Mine"))
		{
			m.firstMine = true;
			MissionChatter(Portrait.GE_Rifleman_desert, "A4_AX02_Soldier_01", 2f, 2f, MissionVoiceMode.Normal);
		}
		if (unit.unitGroup == null)
			return;
		// obj2Attackers makes the counterattack below fire once, on the first death in either
		// defender group.
		if (obj2Attackers)
			return;
		if (unit.unitGroup.name == "G_P2_Obj2_1" || unit.unitGroup.name == "G_P2_Obj2_2")
		{
			// i runs from 1 to 8, so slots 0 to 7 of unitATGTow are read.
			for (int i = 1; i < 9; i++)
			{
				if (m.unitATGTow[i-1] != null && m.unitATGTow[i-1].state.player == PlayerId.Player2)
				{
					m.unitATGTow[i-1].state.isFortified = false;
					m.unitATGTow[i-1].crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
				}
			}
			for (int i = 0; i < 10; i++)
			{
				if (m.unitTrench1[i] != null && m.unitTrench1[i].state.player == PlayerId.Player2)
				{
					m.unitTrench1[i].CrewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
					if (unit.unitGroup.name == "G_P2_Obj2_1")
						AttackMoveToLocation(m.unitTrench1[i], "Loc_Obj2_1");
					if (unit.unitGroup.name == "G_P2_Obj2_2")
						AttackMoveToLocation(m.unitTrench1[i], "Loc_Obj2_2");
				}
			}
			for (int i = 0; i < 4; i++)
			{
				if (m.unitMGnest[i] != null && m.unitMGnest[i].state.player == PlayerId.Player2)
				{
					m.unitMGnest[i].crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
				}
			}
			
			if (unit.unitGroup.name == "G_P2_Obj2_1")
			{
				AttackMoveToLocation("G_P2_Obj1_1", "Loc_Obj2_1");				
				AttackMoveToLocation("G_P2_Obj1_2", "Loc_Obj2_1");				
				AttackMoveToLocation("G_P2_Obj1_3", "Loc_Obj2_1");				
			}
			if (unit.unitGroup.name == "G_P2_Obj2_2")
			{
				AttackMoveToLocation("G_P2_Obj1_1", "Loc_Obj2_2");				
				AttackMoveToLocation("G_P2_Obj1_2", "Loc_Obj2_2");				
				AttackMoveToLocation("G_P2_Obj1_3", "Loc_Obj2_2");				
			}
				
			obj2Attackers = true;
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (wipedGroup.name == "G_P2_Obj2_1")
		{
			obj2WipedOut++;
			obj2Marker1.Destroy();
			// Reaching 2 means both defender groups are gone, and success itself waits for the
			// next update tick.
			if (obj2WipedOut == 2)
				obj2Success = true;
		}
		if (wipedGroup.name == "G_P2_Obj2_2")
		{
			obj2WipedOut++;
			obj2Marker2.Destroy();
			if (obj2WipedOut == 2)
				obj2Success = true;
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Cmdr_04")
		{
			HideObjective();
			this.CreateObjective<Addon4_AX02_Tobruk_Obj3>("A4_AX02_Obj_03");
			DestroyObjective();
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Pilot_02")
		{
			AddAirSupport(PlayerId.Player1, AircraftType.Recon, 3, 3);
			AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
		}
	}
}
