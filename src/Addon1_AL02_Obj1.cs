/*
 * Runs a staged objective whose progress is kept in one stage counter and advanced by three
 * events: a Player1 unit entering a location, chatter ending, and a check every 20 server frames.
 * It repeats one pattern three times. Arrival at a location plays chatter, the end of that chatter
 * creates a sub-objective with its markers, and the sub-objective's completion flag on the shared
 * mission object brings up the next location. After the third sub-objective it reports success and
 * hands units back to Player1. On the next chatter end it creates Obj2 and removes itself.
 * Separately, Player1 repair and ammo units that die are respawned and returned to Player1 once
 * they arrive.
 */
using System;

[Serializable]
public class Addon1_AL02_Obj1 : ObjectiveLogic
{
	/// <summary>
	/// Shared mission object; the sub-objectives write the completedObj1A/B/C flags and the truck
	/// and crew fields that this class reads.
	/// </summary>
	private Addon1_AL02 m;

	/// <summary>
	/// Stage counter from 1 to 13; each handler only advances from one exact stage, so events that
	/// arrive in the wrong stage are ignored.
	/// </summary>
	private int stateObj1;

	private Marker markerObj1;

	private Marker markerObj1Extra;

	private Marker markerObj1Destination;

	/// <summary>
	/// Set in stage 3 along with markerObj1Extra, and cleared once damagedAmmoTruck no longer has
	/// damaged tracks.
	/// </summary>
	private bool extraMarkOn;

	public override void OnStart()
	{
		m = (MonoBehaviourSingleton<Mission>.instance as Addon1_AL02);
		stateObj1 = 1;
		MissionChatter(Portrait.GB_Soldier, "a1_al02_sld06", 0f, 2f, MissionVoiceMode.Normal);
		MissionChatter(Portrait.GB_Sergeant, "a1_al02_off04", 0f, 2f, MissionVoiceMode.Normal);
		markerObj1 = objective.AddMarker("L_obj1a_marker", MarkerType.Normal, MarkerSize.Large);
	}

	public override void OnUnitEnteredLocation(string loc, ServerUnit unit)
	{
		// Only Player1 units count, and DisableLocation stops each location from firing again.
		if (stateObj1 == 1 && unit.state.player == PlayerId.Player1 && loc == "L_obj1a")
		{
			stateObj1 = 2;
			DisableLocation(loc);
			markerObj1.Destroy();
			MissionChatter(Portrait.GB_Soldier, "a1_al02_sld07", 2f, 0f, MissionVoiceMode.Normal);
		}
		else if (stateObj1 == 4 && unit.state.player == PlayerId.Player1 && loc == "L_obj1b")
		{
			stateObj1 = 5;
			DisableLocation(loc);
			markerObj1.Destroy();
			MissionChatter(Portrait.GB_Soldier, "a1_al02_sld08", 1f, 0f, MissionVoiceMode.Normal);
		}
		else if (stateObj1 == 7 && unit.state.player == PlayerId.Player1 && loc == "L_obj1c")
		{
			stateObj1 = 8;
			DisableLocation(loc);
			markerObj1.Destroy();
			MissionChatter(Portrait.GB_Soldier, "a1_al02_sld09", 1f, 0f, MissionVoiceMode.Normal);
		}
		// This check does not depend on the stage; it catches the replacement units sent here by
		// OnUnitDied.
		if (unit.state.player == PlayerId.Player3 && loc == "L_crucialArrival")
		{
			if (unit.prototype == m.repairProto)
			{
				MissionChatter(Portrait.GB_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
				SendMinimapWarning(MinimapWarningType.POI, "L_crucialArrival");
				// The replacement travels as Player3 and becomes Player1's unit only here.
				unit.state.player = PlayerId.Player1;
			}
			else if (unit.prototype == m.ammoProto)
			{
				MissionChatter(Portrait.GB_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
				SendMinimapWarning(MinimapWarningType.POI, "L_crucialArrival");
				unit.state.player = PlayerId.Player1;
			}
		}
	}

	public override void OnChatterEnded()
	{
		if (stateObj1 == 2)
		{
			stateObj1 = 3;
			// The large marker was destroyed on arrival; a small one is put back at the same spot
			// while the sub-objective runs.
			markerObj1 = objective.AddMarker("L_obj1a_marker", MarkerType.Normal, MarkerSize.Small);
			markerObj1Extra = objective.AddMarker("L_obj1aExtra", MarkerType.Normal, MarkerSize.Small);
			extraMarkOn = true;
			CreateObjective<Addon1_AL02_Obj1a>("a1_al02_obj1a");
		}
		else if (stateObj1 == 5)
		{
			stateObj1 = 6;
			markerObj1 = objective.AddMarker("L_obj1b_marker", MarkerType.Normal, MarkerSize.Small);
			CreateObjective<Addon1_AL02_Obj1b>("a1_al02_obj1b");
		}
		else if (stateObj1 == 8)
		{
			stateObj1 = 9;
			CreateObjective<Addon1_AL02_Obj1c>("a1_al02_obj1c");
			markerObj1 = objective.AddMarker("L_obj1c_marker", MarkerType.Normal, MarkerSize.Small);
			markerObj1Destination = objective.AddMarker("L_obj1c_pos", MarkerType.Move, MarkerSize.Small);
		}
		else if (stateObj1 == 11)
		{
			stateObj1 = 12;
			ShowUnitGroup("G_player1_Core", true);
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
			// truck, crew1 and crew2 are set by Obj1c, which moves them to Player3; this returns
			// them to Player1 and clears the crew references.
			if (m.truck != null)
			{
				m.truck.state.player = PlayerId.Player1;
				for (int i = 0; i < m.truck.crewManager.units.Count; i++)
				{
					m.truck.crewManager.units[i].state.player = PlayerId.Player1;
				}
			}
			if (m.crew1 != null)
			{
				m.crew1.state.player = PlayerId.Player1;
				m.crew1 = null;
			}
			if (m.crew2 != null)
			{
				m.crew2.state.player = PlayerId.Player1;
				m.crew2 = null;
			}
			MoveCameraToLocation("L_DefLine1b");
			MissionChatter(Portrait.GB_Commander, "a1_al02_cmd04", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj1 == 12)
		{
			stateObj1 = 13;
			CreateObjective<Addon1_AL02_Obj2>("a1_al02_obj2a");
			DestroyObjective();
		}
	}

	public override void OnTimerEnded(string timerString)
	{
		// Plays a two-step camera move: "toCamHack2" starts a 2-second "toCamFinal" timer, which
		// ends on the same camera move and chatter as stage 11.
		if (timerString == "toCamHack2")
		{
			MoveCameraToLocation("L_camHack2");
			StartTimer("toCamFinal", 2f, null);
		}
		else if (timerString == "toCamFinal")
		{
			MoveCameraToLocation("L_DefLine1b");
			MissionChatter(Portrait.GB_Commander, "a1_al02_cmd04", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnServerUpdate()
	{
		// Runs only on frames that divide by 20, such as 0, 20 and 40, so the flag polls below are
		// spread out.
		if (m.serverFrameCount % 20 != 0)
		{
			return;
		}
		if (extraMarkOn && !m.damagedAmmoTruck.state.trackDamaged)
		{
			if (markerObj1Extra != null)
			{
				markerObj1Extra.Destroy();
			}
			extraMarkOn = false;
		}
		if (stateObj1 == 3 && m.completedObj1A)
		{
			stateObj1 = 4;
			markerObj1.Destroy();
			// Level limits rise once for each completed sub-objective: at stages 3→4, 6→7 and
			// 10→11.
			IncreaseLevelLimits();
			markerObj1 = objective.AddMarker("L_obj1b_marker", MarkerType.Normal, MarkerSize.Large);
		}
		else if (stateObj1 == 6 && m.completedObj1B)
		{
			stateObj1 = 7;
			markerObj1.Destroy();
			IncreaseLevelLimits();
			markerObj1 = objective.AddMarker("L_obj1c_marker", MarkerType.Normal, MarkerSize.Large);
		}
		else if (stateObj1 == 9)
		{
			// Stage 9 waits until the 1C gun has a master unit, which means something is towing
			// it.
			if (m.aaGun_1C.HasMasterUnit())
			{
				markerObj1.Destroy();
				stateObj1 = 10;
			}
		}
		else if (stateObj1 == 10 && m.completedObj1C)
		{
			stateObj1 = 11;
			markerObj1Destination.Destroy();
			SetObjectiveSuccess();
			IncreaseLevelLimits();
			MissionChatter(Portrait.GB_Commander, "a1_al02_cmd03", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// The replacement is created for Player1 and then set to Player3. A death while it is
		// still Player3 therefore spawns nothing.
		if (unit.state.player == PlayerId.Player1)
		{
			if (unit.prototype == m.repairProto)
			{
				ServerUnit serverUnit = CreateUnit(m.repairProto, "L_repairSpawn", PlayerId.Player1);
				serverUnit.state.player = PlayerId.Player3;
				MoveToLocation(serverUnit, "L_crucialArrival");
			}
			else if (unit.prototype == m.ammoProto)
			{
				ServerUnit serverUnit2 = CreateUnit(m.ammoProto, "L_repairSpawn", PlayerId.Player1);
				serverUnit2.state.player = PlayerId.Player3;
				MoveToLocation(serverUnit2, "L_crucialArrival");
			}
		}
	}
}
