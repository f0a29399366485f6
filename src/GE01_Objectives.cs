/*
 * Drives a chain of tutorial objectives for one mission. Each step is an ObjectiveLogic subclass
 * that the engine moves forward through its callbacks: start, server update, location entry,
 * timers, chatter end and tutorial events. A step often locks game input and plays a chatter line.
 * It then moves on in OnChatterEnded only when lastChatter carries the expected code. Timers named
 * after chatter codes put half-second gaps between lines, and several steps poll the mission timer
 * or frame counter to show a help popup or recheck unit state. Each step ends by hiding itself,
 * creating the next step by type and code, then destroying itself.
 */
using System;
using UnityEngine;

[Serializable]
public class GE01_Obj1 : ObjectiveLogic
{
	private GE01 m;
	private int markerCount;
	/// <summary>
	/// Mission time in seconds when this step began. If it is 0, the delayed popup check in
	/// OnServerUpdate never passes.
	/// </summary>
	private ulong tutorialStart;
	private bool startedMoving;
	/// <summary>
	/// Holds the three camera-position markers. markerCount indexes the one currently shown and
	/// runs from 0 to 2.
	/// </summary>
	private Marker[] markerObj1 = new Marker[3];

	public override void OnStart()
	{
		MonoBehaviourSingleton<MissionHelper>.instance.LockCameraInput(false);
		m = (GE01)MonoBehaviourSingleton<Mission>.instance;

		// Only the first marker is placed here; OnTutorialEvent adds the next ones.
		markerObj1[0] = objective.AddMarker("L_CamPos1", MarkerType.Move, MarkerSize.Small);
		tutorialStart = m.missionTimerSec;
	}

	public override void OnServerUpdate()
	{
		// Shows the camera popup once, 15 seconds after the start. With tutorialStart at 40, the
		// check first passes when missionTimerSec reaches 55. startedMoving also goes true on the
		// first tutorial event, which suppresses the popup.
		if (!startedMoving && tutorialStart != 0 && tutorialStart + 15 <= m.missionTimerSec)
		{
			startedMoving = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipCameraHardcore", "tut_camera");
		}
	}

	internal override void OnTutorialEvent(TutorialType type)
	{
		if (type == TutorialType.TipCameraHardcore)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			startedMoving = true;
			// Each completed camera tip removes the current marker. When markerCount is 0 or 1,
			// the next marker (L_CamPos2 or L_CamPos3) is added and the tutorial points at it. On
			// the third completion, with markerCount at 2, the objective succeeds instead.
			markerObj1[markerCount].Destroy();
			if (markerCount < 2)
			{
				markerCount++;
				markerObj1[markerCount] = objective.AddMarker("L_CamPos" + (markerCount + 1).ToString(), MarkerType.Move, MarkerSize.Small);
				MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipCameraHardcore, "L_CamPos" + (markerCount + 1).ToString(), true, 7f);
			}
			else
			{
				// Game input stays locked while the closing line plays; OnChatterEnded moves on
				// once ge01_cmdr15 ends.
				SetObjectiveSuccess();
				MissionChatter(Portrait.GE_Commander, "ge01_cmdr15", 0f, 2f);
				MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
			}
		}
	}

	public override void OnChatterEnded()
	{
		// The end of ge01_cmdr14 unlocks input and starts the first camera tip at L_CamPos1. The
		// end of ge01_cmdr15 hands over to GE01_Obj3.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr14")
		{
			MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(false);
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipCameraHardcore, "L_CamPos1", true, 7f);
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr15")
		{
			HideObjective();
			// Hide, create the next step, then destroy this one: every step in this file hands
			// over in this order.
			CreateObjective<GE01_Obj3>("ge01_obj03");
			DestroyObjective();
		}
	}
}

[Serializable]
public class GE01_Obj2 : ObjectiveLogic
{
	private Marker markerObj2 = new Marker();

	public override void OnStart()
	{
		// Points the minimap tip at L_Starter with a large normal marker. The matching tutorial
		// event completes the step and goes straight to GE01_Obj3, with no chatter in between.
		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipMinimapHardcore, "L_Starter", true, 7f);
		markerObj2 = objective.AddMarker("L_Starter", MarkerType.Normal, MarkerSize.Large);
	}

	internal override void OnTutorialEvent(TutorialType type)
	{
		if (type == TutorialType.TipMinimapHardcore)
		{
			markerObj2.Destroy();
			// Camera input is unlocked once the minimap tip is done.
			MonoBehaviourSingleton<MissionHelper>.instance.LockCameraInput(false);
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			SetObjectiveSuccess();

			HideObjective();
			CreateObjective<GE01_Obj3>("ge01_obj03");
			DestroyObjective();
		}
	}
}

[Serializable]
public class GE01_Obj3 : ObjectiveLogic
{
	private GE01 m;
	private ulong tutorialStart;
	private bool selected;
	private Marker markerObj3 = new Marker();

	public override void OnStart()
	{
		m = (GE01)MonoBehaviourSingleton<Mission>.instance;
		// Input locked at the end of the previous step is released here for the selection tip.
		MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(false);
		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipSelectUnitHardcore, true, 7f);
		markerObj3 = objective.AddMarker("L_Starter", MarkerType.Move, MarkerSize.Small);

		// Gives every unit of G_player_Core, and each member of its crew, to Player1 before the
		// selection tip starts.
		foreach (ServerUnit unit in GetUnitGroup("G_player_Core").units)
		{
			unit.state.player = PlayerId.Player1;

			foreach (ServerUnit crew in unit.crewManager.units) crew.state.player = PlayerId.Player1;
		}

		tutorialStart = m.missionTimerSec;
	}

	public override void OnServerUpdate()
	{
		// Same 15-second delayed popup as GE01_Obj1. selected also stops the popup once the tip is
		// done.
		if (!selected && tutorialStart != 0 && tutorialStart + 15 <= m.missionTimerSec)
		{
			selected = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipSelectUnitHardcore", "tut_selection");
		}
	}

	internal override void OnTutorialEvent(TutorialType type)
	{
		if (type == TutorialType.TipSelectUnitHardcore)
		{
			markerObj3.Destroy();
			selected = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			SetObjectiveSuccess();
			// Success locks input and plays ge01_cmdr18; when that line ends, OnChatterEnded
			// creates GE01_Obj4.
			MissionChatter(Portrait.GE_Commander, "ge01_cmdr18", 0f, 2f);
			MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr18")
		{
			HideObjective();
			CreateObjective<GE01_Obj4>("ge01_obj04");
			DestroyObjective();
		}
	}
}

[Serializable]
public class GE01_Obj4 : ObjectiveLogic
{
	private GE01 m;
	/// <summary>
	/// Makes the L_Close_In arrival branch run only once.
	/// </summary>
	private bool firstDone;
	/// <summary>
	/// Keeps a repeated failed-move tip from queuing another ge01_cmdr18 until the current one
	/// ends.
	/// </summary>
	private bool chatterPlaying;
	/// <summary>
	/// Set once the halftrack has a MoveToPoint command, which cancels the 15-second move popup.
	/// </summary>
	private bool videoDisabled;
	private Marker markerObj4 = new Marker();

	public override void OnStart()
	{
		m = (GE01)MonoBehaviourSingleton<Mission>.instance;
		markerObj4 = objective.AddMarker("L_Close_In", MarkerType.Move, MarkerSize.Small);
		// The move timer reaches OnTimerEnded after 15 seconds; the popup shows only if no move
		// order was seen by then.
		StartTimer("move", 15);

		MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(false);
		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipMoveUnitHardcore, "L_Close_In", true, 7f);
		// The recon plane called on reaching L_Close_In2 reports back through ReconFinished, which
		// starts the closing chatter chain.
		SetAircraftListener(ReconFinished);
	}

	void ReconFinished(ServerUnit airplaneUnit, Vector3 airplanePos)
	{
		// Activates TutorialDummy and plays ge01_serg07. Its end starts a 0.5-second timer of the
		// same name, which plays ge01_cmdr17; the end of that line moves on to GE01_Obj5.
		m.TutorialDummy.SetActive(true);
		MissionChatter(Portrait.GE_Sergeant, "ge01_serg07", 0f, 2f);
	}

	public override void OnTimerEnded(string name)
	{
		// Timers named after chatter codes put a half-second gap between one line ending and the
		// next one starting.
		if (name == "ge01_serg07") MissionChatter(Portrait.GE_Commander, "ge01_cmdr17", 0f, 2f);
		if (name == "ge01_sold01") MissionChatter(Portrait.GE_Commander, "ge01_cmdr16", 0f, 2f);
		if (name == "move" && !videoDisabled)
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipMoveUnitHardcore", "tut_move");
	}

	public override void OnServerUpdate()
	{
		// Polled on every 20th server frame. Once GE_halftrack has a MoveToPoint order, the move
		// popup is cancelled.
		if (m.serverFrameCount % 20 == 0)
		{
			if (!videoDisabled && GetUnitByName("GE_halftrack").state.currentCommandType == UnitCommandType.MoveToPoint)
				videoDisabled = true;
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// The first arrival of a Player1 unit of G_player_Core at L_Close_In raises the level
		// limits, stops the unit, locks input and plays ge01_sold01. The end of that line adds the
		// L_Close_In2 marker and tip. After a 0.5-second timer, ge01_cmdr16 plays, and its end
		// unlocks input.
		if (!firstDone && locationName == "L_Close_In" && unit.unitGroup != null && unit.unitGroup.name == "G_player_Core" && unit.state.player == PlayerId.Player1)
		{
			IncreaseLevelLimits();
			markerObj4.Destroy();
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
			MissionChatter(Portrait.GE_Rifleman, "ge01_sold01", 0f, 2f);
			StopUnit(unit);
			firstDone = true;
		}
		// Reaching L_Close_In2 completes the step and sends one Player3 recon plane to L_Observe.
		// Input stays locked until the recon chatter chain ends.
		if (locationName == "L_Close_In2" && unit.unitGroup != null && unit.unitGroup.name == "G_player_Core" && unit.state.player == PlayerId.Player1)
		{
			markerObj4.Destroy();
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			StopUnit(unit);
			SetObjectiveSuccess();

			AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			CallAirStrike(AircraftType.Recon, "L_Observe", PlayerId.Player3, null, null, null);

			MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
		}
	}

	internal override void OnTutorialEvent(TutorialType type)
	{
		if (type == TutorialType.TipMoveUnitFailed && !chatterPlaying)
		{
			MissionChatter(Portrait.GE_Commander, "ge01_cmdr18", 0f, 2f);
			chatterPlaying = true;
		}
	}

	public override void OnChatterEnded()
	{
		// ge01_sold01 matches two checks in this method: one starts the gap timer and the other
		// places the second marker, both in the same call.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_serg07")
			StartTimer("ge01_serg07", 0.5f);

		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_sold01")
			StartTimer("ge01_sold01", 0.5f);

		// Clearing the flag lets the next failed-move event play ge01_cmdr18 again.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr18") chatterPlaying = false;

		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_sold01")
		{
			markerObj4 = objective.AddMarker("L_Close_In2", MarkerType.Move, MarkerSize.Small);
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipMoveUnitHardcore, "L_Close_In2", true, 7f);
		}

		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr16")
			MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(false);

		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr17")
		{
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipAttackUnitHardcore, true, 7f);
			// The aircraft listener is cleared before the handover, so ReconFinished is no longer
			// called.
			SetAircraftListener(null);
			HideObjective();
			CreateObjective<GE01_Obj5>("ge01_obj05");
			DestroyObjective();
		}
	}
}

[Serializable]
public class GE01_Obj5 : ObjectiveLogic
{
	private GE01 m;
	private bool invulnerabilityRemoved;
	private ulong tutorialStart;
	private bool tutorialDisable;
	private bool retreatOnlyOnce;
	private Marker markerObj5 = new Marker();

	public override void OnStart()
	{
		m = (GE01)MonoBehaviourSingleton<Mission>.instance;
		tutorialStart = m.missionTimerSec;

		markerObj5 = objective.AddMarker("L_Observe", MarkerType.Attack, MarkerSize.Small);
		MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(false);

		// Asks the helper to report units that start suffering; OnTutorialServerEvent handles each
		// report.
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SufferingStarted);

		// The bridge defenders lose invulnerability only now, when the attack step begins.
		foreach (ServerUnit unit in GetUnitGroup("G_p2_Bridge_Defenders").units)
			unit.state.isInvulnerable = false;
	}

	internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
	{
		// A suffering Player2 unit makes its whole group retreat. Any other report enables the
		// event again.
		if (type == TutorialServerEventType.SufferingStarted && unit.state.player == PlayerId.Player2)
		{
			unit.unitGroup.Retreat();
		}
		else
		{
			MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SufferingStarted);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// The halftrack entering L_Prohibited2 forces the defenders to retreat, then that location
		// is disabled.
		if (locationName == "L_Prohibited2" && unit.name == "GE_halftrack")
		{
			GetUnitGroup("G_p2_Bridge_Defenders").Retreat();
			DisableLocation("L_Prohibited2");
		}
	}

	public override void OnTimerEnded(string name)
	{
		if (name == "retreat")
			GetUnitGroup("G_p2_Bridge_Defenders").Retreat();
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		// Any unit getting into combat cancels the delayed attack popup. The first G_player_Core
		// unit in combat strips invulnerability from G_p3_Infantry. Each Player2 unit in combat
		// starts a 10-second retreat timer.
		tutorialDisable = true;
		if (!invulnerabilityRemoved && unit.unitGroup != null && unit.unitGroup.name == "G_player_Core")
		{
			foreach (ServerUnit infantry in GetUnitGroup("G_p3_Infantry").units)
				infantry.state.isInvulnerable = false;
			invulnerabilityRemoved = true;
		}
		if (unit.state.player == PlayerId.Player2) StartTimer("retreat", 10);
	}

	public override void OnServerUpdate()
	{
		// On every 20th server frame, any bridge defender that is suffering has its hp set to 0.
		if (m.serverFrameCount % 20 == 0)
		{
			foreach (ServerUnit unit in GetUnitGroup("G_p2_Bridge_Defenders").units)
				if (unit.state.isSuffering)
					unit.state.hp = 0;
		}
		// The attack popup waits 20 seconds instead of 15, and is skipped if combat has already
		// started.
		if (!tutorialDisable && tutorialStart != 0 && tutorialStart + 20 <= m.missionTimerSec)
		{
			tutorialDisable = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipAttackUnitHardcore", "tut_attack");
		}
	}

	public override void OnUnitGroupRetreated(UnitGroup unitGroup)
	{
		// A retreat can be ordered from the server event, the prohibited location or the timer.
		// The flag lets only the first group retreat complete the step.
		if (unitGroup.name == "G_p2_Bridge_Defenders" && !retreatOnlyOnce)
		{
			retreatOnlyOnce = true;
			MissionChatter(Portrait.GE_Commander, "ge01_cmdr04", 0f, 2f);
			StopUnit(GetUnitByName("GE_halftrack"));
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			markerObj5.Destroy();
			SetObjectiveSuccess();
			// TutorialDummy, turned on by ReconFinished in GE01_Obj4, is switched off here.
			m.TutorialDummy.SetActive(false);
			MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr04")
		{
			HideObjective();
			CreateObjective<GE01_Obj6>("ge01_obj06");
			DestroyObjective();
		}
	}
}

[Serializable]
public class GE01_Obj6 : ObjectiveLogic
{
	private GE01 m;
	private ServerUnit APC;
	/// <summary>
	/// Halftrack hp at the previous 20-frame check; any drop below it counts as the APC being hit.
	/// </summary>
	private float prevHP;
	private bool APCdestroyed;
	private bool onlyOnce;
	private bool chatterPlaying;
	private Marker markerObj6 = new Marker();

	public override void OnStart()
	{
		m = (GE01)MonoBehaviourSingleton<Mission>.instance;
		markerObj6 = objective.AddMarker("L_Pursuit", MarkerType.Attack, MarkerSize.Small);
		// GE_halftrack is looked up once, and the cached unit is used by every later check.
		APC = GetUnitByName("GE_halftrack");
		prevHP = APC.state.hp;
		// G_player_Core goes back to Player1 for the pursuit, while G_p3_Infantry is made dumb and
		// stopped.
		SetPlayerForUnitGroup("G_player_Core", PlayerId.Player1);

		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipMoveUnitHardcore, "L_Pursuit", true, 7f);

		foreach (ServerUnit unit in GetUnitGroup("G_p3_Infantry").units)
		{
			unit.state.isDumb = true;
			StopUnit(unit);
		}

		// The halftrack crew becomes vulnerable from this point.
		foreach (ServerUnit crew in APC.crewManager.units)
		{
			crew.state.isInvulnerable = false;
		}

		MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(false);
	}

	public override void OnServerUpdate()
	{
		// A two-stage check on every 20th frame. Example: with prevHP at 100 and hp at 80 on frame
		// 40, the APC unloads its passengers, G_player_Core goes to Player3, ge01_cmdr05 and
		// ge01_cmdr06 are queued, and APCdestroyed is set. On frame 60 the other branch runs once:
		// it removes the APC from the group, moves the group to L_Observe, sets the APC's hp to 0
		// and completes the step. Without a drop, prevHP follows the current hp.
		if (m.serverFrameCount % 20 == 0)
		{
			if (!APCdestroyed)
			{
				if (APC.state.hp < prevHP)
				{
					UnloadPassengers(APC);
					SetPlayerForUnitGroup("G_player_Core", PlayerId.Player3);
					MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
					MissionChatter(Portrait.GE_Commander, "ge01_cmdr05", 0f, 2f);
					MissionChatter(Portrait.GE_Commander, "ge01_cmdr06", 0f, 2f);
					APCdestroyed = true;
				}
				else prevHP = APC.state.hp;
			}
			else
			{
				if (!onlyOnce)
				{
					GetUnitGroup("G_player_Core").RemoveUnit(APC);
					MoveToLocation("G_player_Core", "L_Observe", MoveMode.Normal);
					APC.state.hp = 0;
					markerObj6.Destroy();
					SetObjectiveSuccess();
					MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
					onlyOnce = true;
				}
			}
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// The halftrack's death makes G_ATGun a dumb group with each member stopped, deactivates
		// DetectorDummy, and returns G_player_Core to Player1 after the Player3 handover.
		if (unit.name == "GE_halftrack")
		{
			GetUnitGroup("G_ATGun").type = UnitGroup.UnitGroupType.Dumb;
			foreach (ServerUnit fob in GetUnitGroup("G_ATGun").units)
			{
				fob.state.isDumb = true;
				StopUnit(fob);
			}

			GetUnitByName("DetectorDummy").SetActive(false);
			SetPlayerForUnitGroup("G_player_Core", PlayerId.Player1);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// A halftrack still held by Player3 is returned to Player1 on reaching L_Close_In.
		if (locationName == "L_Close_In" && unit.name == "GE_halftrack" && unit.state.player == PlayerId.Player3) unit.state.player = PlayerId.Player1;
		// Reaching L_Pursuit gives the group to Player3, disables the location and stops the
		// halftrack.
		if (locationName == "L_Pursuit" && unit.unitGroup != null && unit.unitGroup.name == "G_player_Core")
		{
			SetPlayerForUnitGroup("G_player_Core", PlayerId.Player3);
			DisableLocation("L_Pursuit");
			StopUnit(GetUnitByName("GE_halftrack"));
		}
	}

	internal override void OnTutorialEvent(TutorialType type)
	{
		if (type == TutorialType.TipMoveUnitFailed && !chatterPlaying)
		{
			MissionChatter(Portrait.GE_Commander, "ge01_cmdr18", 0f, 2f);
			chatterPlaying = true;
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr18") chatterPlaying = false;

		// The step ends on ge01_cmdr06, the second of the two lines queued when the APC was hit.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr06")
		{
			HideObjective();
			CreateObjective<GE01_Obj7>("ge01_obj07");
			DestroyObjective();
		}
	}
}

[Serializable]
public class GE01_Obj7 : ObjectiveLogic
{
	private GE01 m;
	private ulong tutorialStart;
	private bool tutorialDisable;
	private Marker markerObj7 = new Marker();

	public override void OnStart()
	{
		m = (GE01)MonoBehaviourSingleton<Mission>.instance;
		markerObj7 = objective.AddMarker("L_Observe", MarkerType.Move, MarkerSize.Small);
		// Multiselect tip, using the same 15-second delayed popup pattern as the earlier steps.
		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipMultiSelectHardcore, true, 7f);
		tutorialStart = m.missionTimerSec;
		MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(false);
	}

	public override void OnServerUpdate()
	{
		if (!tutorialDisable && tutorialStart != 0 && tutorialStart + 15 <= m.missionTimerSec)
		{
			tutorialDisable = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipMultiSelectHardcore", "tut_multiselect");
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_sold03")
			StartTimer("ge01_sold03", 0.5f);

		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_serg03")
		{
			HideObjective();
			CreateObjective<GE01_Obj8>("ge01_obj08");
			DestroyObjective();
		}
	}
	public override void OnTimerEnded(string name)
	{
		if (name == "ge01_sold03")
			MissionChatter(Portrait.GE_Sergeant, "ge01_serg03", 0f, 2f);

		if (name == "ControlGroup")
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("ControlGroup", "tut_createcontrolgroup");

		if (name == "Chatter")
			MissionChatter(Portrait.GE_Rifleman, "ge01_sold03", 0f, 2f);
	}

	internal override void OnTutorialEvent(TutorialType type)
	{
		// When the tip is done, input is locked and two timers start: at 3 seconds the
		// control-group popup, at 4 seconds ge01_sold03. The end of sold03 waits 0.5 seconds for
		// ge01_serg03, and the end of that line creates GE01_Obj8.
		if (type == TutorialType.TipMultiSelectHardcore)
		{
			tutorialDisable = true;
			markerObj7.Destroy();
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			SetObjectiveSuccess();
			MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
			StartTimer("ControlGroup", 3);
			StartTimer("Chatter", 4);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Keeps Player1 units off L_BridgeCameraPos. The entering unit goes to Player3 and is
		// walked back to L_Observe, and the check below returns it to Player1 on arrival.
		// ge01_cmdr13 plays only while missionChatterUsed is false.
		if (locationName == "L_BridgeCameraPos" && unit.state.player == PlayerId.Player1)
		{
			unit.state.player = PlayerId.Player3;
			MoveToLocation(unit, "L_Observe", MoveMode.Normal);
			if (!MonoBehaviourSingleton<MissionHelper>.instance.missionChatterUsed)
				MissionChatter(Portrait.GE_Commander, "ge01_cmdr13", 0f, 2f);
		}

		if (locationName == "L_Observe" && unit.state.player == PlayerId.Player3)
			unit.state.player = PlayerId.Player1;
	}
}

[Serializable]
public class GE01_Obj8 : ObjectiveLogic
{
	/// <summary>
	/// Set at L_Destination2; from then on, combat with G_ATGun can finish the step.
	/// </summary>
	private bool routeReached;
	/// <summary>
	/// Guards the two finishing paths below so that only one of them runs.
	/// </summary>
	private bool notDumbAnymore;
	private Marker markerObj8 = new Marker();
	private Marker markerObj8b = new Marker();

	public override void OnStart()
	{
		markerObj8 = objective.AddMarker("L_Destination2", MarkerType.Move, MarkerSize.Small);
		MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(false);
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		// Combat path: after the route, a G_ATGun unit in combat turns the group into a Defender
		// group. isDumb is cleared on every member except PL_75mm_CanonDe75, which stays dumb.
		if (routeReached && !notDumbAnymore && unit.unitGroup != null && unit.unitGroup.name == "G_ATGun")
		{
			notDumbAnymore = true;
			MissionChatter(Portrait.GE_Rifleman, "ge01_sold04", 0f, 2f);
			GetUnitGroup("G_ATGun").type = UnitGroup.UnitGroupType.Defender;
			foreach (ServerUnit fob in GetUnitGroup("G_ATGun").units)
			{
				if (fob.name != "PL_75mm_CanonDe75")
				{
					fob.state.isDumb = false;
				}
			}
			markerObj8b.Destroy();
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			SetObjectiveSuccess();
			HideObjective();
			CreateObjective<GE01_Obj9>("ge01_obj09");
			DestroyObjective();
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_Destination2")
		{
			// The first waypoint swaps the marker to L_Destination and disables L_Destination2.
			markerObj8.Destroy();
			markerObj8b = objective.AddMarker("L_Destination", MarkerType.Move, MarkerSize.Small);
			DisableLocation("L_Destination2");
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			routeReached = true;
		}

		if (locationName == "L_Prohibited3")
		{
			// Entering L_Prohibited3 starts the stealth tip for 10 seconds on each entry.
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipStealthMidcore, true, 10f);
		}

		if (locationName == "L_OffensiveTutorialTrigger")
		{
			DisableLocation("L_OffensiveTutorialTrigger");
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("FireAtWillHardcore", "tut_offdeff");
		}

		// Same bridge-camera redirect as in GE01_Obj7.
		if (locationName == "L_BridgeCameraPos" && unit.state.player == PlayerId.Player1)
		{
			unit.state.player = PlayerId.Player3;
			MoveToLocation(unit, "L_Observe", MoveMode.Normal);
			if (!MonoBehaviourSingleton<MissionHelper>.instance.missionChatterUsed)
				MissionChatter(Portrait.GE_Commander, "ge01_cmdr13", 0f, 2f);
		}

		if (locationName == "L_Observe" && unit.state.player == PlayerId.Player3)
			unit.state.player = PlayerId.Player1;

		// Arrival path: a Player1 unit at L_Destination makes the same handover. Here isDumb is
		// cleared on every G_ATGun member, PL_75mm_CanonDe75 included.
		if (!notDumbAnymore && locationName == "L_Destination" & unit.state.player == PlayerId.Player1)
		{
			notDumbAnymore = true;
			MissionChatter(Portrait.GE_Rifleman, "ge01_sold04", 0f, 2f);
			GetUnitGroup("G_ATGun").type = UnitGroup.UnitGroupType.Defender;
			foreach (ServerUnit fob in GetUnitGroup("G_ATGun").units)
			{
				fob.state.isDumb = false;
			}
			markerObj8b.Destroy();
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			SetObjectiveSuccess();
			HideObjective();
			CreateObjective<GE01_Obj9>("ge01_obj09");
			DestroyObjective();
		}
	}
}

[Serializable]
public class GE01_Obj9 : ObjectiveLogic
{
	private Marker markerObj9 = new Marker();

	public override void OnStart()
	{
		markerObj9 = objective.AddMarker("L_ATGun", MarkerType.Attack, MarkerSize.Small);
		MissionChatter(Portrait.GE_Commander, "ge01_cmdr07", 0f, 2f);
		// Shows G_p1_Reinf1 and sends it to L_Close_In while the commander line plays.
		ShowUnitGroup("G_p1_Reinf1", true);
		MoveToLocation("G_p1_Reinf1", "L_Close_In", MoveMode.Normal);
	}

	public override void OnUnitAbandoned(ServerUnit unit)
	{
		// Abandoning PL_75mm_CanonDe75 completes the step. G_ATGun is then ordered to
		// L_escape_Point with EdgeWalk, after the handover calls.
		if (unit.name == "PL_75mm_CanonDe75")
		{
			markerObj9.Destroy();
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			SetObjectiveSuccess();
			HideObjective();
			CreateObjective<GE01_Obj10>("ge01_obj10");
			DestroyObjective();
			MoveToLocation("G_ATGun", "L_escape_Point", MoveMode.EdgeWalk);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_BridgeCameraPos" && unit.state.player == PlayerId.Player1)
		{
			unit.state.player = PlayerId.Player3;
			MoveToLocation(unit, "L_Observe", MoveMode.Normal);
			if (!MonoBehaviourSingleton<MissionHelper>.instance.missionChatterUsed)
				MissionChatter(Portrait.GE_Commander, "ge01_cmdr13", 0f, 2f);
		}

		if (locationName == "L_Observe" && unit.state.player == PlayerId.Player3)
			unit.state.player = PlayerId.Player1;
	}
}

[Serializable]
public class GE01_Obj10 : ObjectiveLogic
{
	private GE01 m;
	private ulong tutorialStart;
	private bool tutorialDisable;
	private bool captureTrigger;
	/// <summary>
	/// The most recently captured unit of any kind, which OnServerUpdate keeps in defensive
	/// behaviour.
	/// </summary>
	private ServerUnit ATGun;
	private Marker markerObj10 = new Marker();

	public override void OnStart()
	{
		m = (GE01)MonoBehaviourSingleton<Mission>.instance;
		markerObj10 = objective.AddMarker("L_ATGun", MarkerType.Attack, MarkerSize.Small);
		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipCaptureHardcore, true, 7f);
		tutorialStart = m.missionTimerSec;
		// The gun is set to Defensive before it is captured.
		GetUnitByName("PL_75mm_CanonDe75").state.behaviour = UnitState.Behaviour.Defensive;
	}

	public override void OnServerUpdate()
	{
		if (!tutorialDisable && tutorialStart != 0 && tutorialStart + 15 <= m.missionTimerSec)
		{
			tutorialDisable = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipCaptureHardcore", "tut_entergun");
		}
		// After any capture, every 20th frame reapplies Defensive to ATGun and stops it again.
		if (m.serverFrameCount % 20 == 0 && captureTrigger)
		{
			ATGun.state.behaviour = UnitState.Behaviour.Defensive;
			StopUnit(ATGun);
		}
	}

	public override void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
	{
		// Only capturing PL_75mm_CanonDe75 completes the step and plays ge01_sold05. The end of
		// that line waits 0.5 seconds and plays ge01_cmdr08, whose end creates GE01_Obj11. Any
		// captured unit is still set Defensive, stopped and stored in ATGun below.
		if (captured.name == "PL_75mm_CanonDe75")
		{
			markerObj10.Destroy();
			tutorialDisable = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			SetObjectiveSuccess();
			MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
			MissionChatter(Portrait.GE_Rifleman, "ge01_sold05", 0f, 2f);
		}

		captured.state.behaviour = UnitState.Behaviour.Defensive;
		ATGun = captured;
		captureTrigger = true;
		StopUnit(captured);
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Units handed to Player3 by the earlier bridge redirect are returned to Player1 when they
		// reach L_Observe.
		if (locationName == "L_Observe" && unit.state.player == PlayerId.Player3)
			unit.state.player = PlayerId.Player1;
	}

	public override void OnTimerEnded(string name)
	{
		if (name == "ge01_sold05")
			MissionChatter(Portrait.GE_Commander, "ge01_cmdr08", 0f, 2f);
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_sold05")
			StartTimer("ge01_sold05", 0.5f);

		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr08")
		{
			HideObjective();
			CreateObjective<GE01_Obj11>("ge01_obj11");
			DestroyObjective();
		}
	}
}
