/*
 * Runs one mission objective in which the player must clear three enemy positions: the left camp,
 * the right camp and the left bunker. OnStart gathers the surviving groups for each position, adds
 * an attack marker for each position that still has groups, and counts empty positions as
 * liberated. OnUnitGroupWipedOut then removes groups until all three lists are empty, which marks
 * the objective as won and starts two commander lines. Victory is granted when the second line
 * ends. Alongside this, a small state machine makes the "dzsokker" unit board a vehicle and flee
 * once it is spotted or enters combat, then leave on foot after the vehicle immerses.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;

[System.Serializable]
public class Addon3_FI02_Mannerheim_OBJ3 : ObjectiveLogic
{
	private Addon3_FI02_Mannerheim m;
	
	private Marker[] objectiveMarkers;

	private List<UnitGroup> leftDefenders;
	private List<UnitGroup> rightDefenders;
	private List<UnitGroup> leftBunker;

	/// <summary>
	/// Sets the size of objectiveMarkers and the total in the counter text. Slots 0, 1 and 2 stand
	/// for the left camp, right camp and left bunker.
	/// </summary>
	private int campsNumber = 3;
	/// <summary>
	/// The counter shows campsNumber minus campsLiberated, so with one position empty at start it
	/// shows 2 of 3.
	/// </summary>
	private int campsLiberated = 0;

	ServerUnit dzsokker;
	ServerUnit dzsokkerVehicle;
	/// <summary>
	/// 0 means waiting, 1 means the load command was issued, and 2 means the vehicle immersion was
	/// handled. Each step happens at most once.
	/// </summary>
	int dzsokkerState = 0;

	/// <summary>
	/// Counts the 20-frame samples in a row on which the unit was visible, and resets to zero when
	/// it is not seen.
	/// </summary>
	int dzsokkerVisible = 0;
	bool isDzsokkerSpotted;

	/// <summary>
	/// Becomes 1 on success, which stops further wipe-out handling and makes skipping do nothing.
	/// </summary>
	int obj3State = 0;

	public override void OnStart()
	{
		m = MonoBehaviourSingleton<Mission>.instance as Addon3_FI02_Mannerheim;
		m.activeObjective = this.objective;

		dzsokkerState = 0;

		IncreaseLevelLimits();

		leftDefenders = new List<UnitGroup>();
		rightDefenders = new List<UnitGroup>();
		leftBunker = new List<UnitGroup>();

		foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (ug.GetActiveUnitCount(true, false) > 0 && ug.name.Contains("obj3"))
			{
				ug.ShowUnitGroup(true);
			}
		}

		// Groups that are already wiped out are left out, because they would never raise a
		// wipe-out event that removes them.
		leftDefenders.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => (u.name.Contains("obj3_LeftCamp") && !u.IsWipedOut)).ToList());
		rightDefenders.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => (u.name.Contains("obj3_RightCamp") && !u.IsWipedOut)).ToList());
		leftBunker.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => (u.name.Contains("obj3_LeftBunker") && !u.IsWipedOut)).ToList());

		objectiveMarkers = new Marker[campsNumber];

		// An empty position leaves its marker slot null. This is harmless because its list can
		// never match a wiped-out group.
		if (this.leftDefenders.Count > 0)
		{
			objectiveMarkers[0] = objective.AddMarker("L_obj3_leftTarget", MarkerType.Attack, MarkerSize.Large);
		}
		else
		{
			campsLiberated++;
		}
		if (this.rightDefenders.Count > 0)
		{
			objectiveMarkers[1] = objective.AddMarker("L_obj3_rightTarget", MarkerType.Attack, MarkerSize.Large);
		}
		else
		{
			campsLiberated++;
		}
		if (this.leftBunker.Count > 0)
		{
			objectiveMarkers[2] = objective.AddMarker("L_obj3_leftBunker", MarkerType.Attack, MarkerSize.Large);
		} else
		{
			campsLiberated++;
		}

		GetUnitGroup("G_player1_Core").ShowUnitGroup(true);
		MoveToLocation("G_player1_Core", "L_reinforcementSensor_1", MoveMode.EdgeWalk);
		m.StopCreatingGenericAttackers();
		UpdateObjectiveText("addon3_fi02_obj3_counter", new object[] { campsNumber - campsLiberated, campsNumber });

		m.StartInactivePatrols();

		AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);

		dzsokker = GetUnitByName("dzsokker");
		dzsokker.state.isDumb = true;
		dzsokkerVehicle = GetUnitByName("dzsokkerVehicle");

		TeleportGroupInUnit("G_obj3_RightCamp_3", GetUnitByName("T_obj3_RightCamp_1"));
		TeleportGroupInUnit("G_obj3_RightCamp_4", GetUnitByName("T_obj3_RightCamp_2"));
	}

	public override void OnServerUpdate()
	{
		if (dzsokkerState == 0)
		{
			if (dzsokker.IsVisible(PlayerId.Player1))
			{
				isDzsokkerSpotted = true;
			}
			else
			{
				isDzsokkerSpotted = false;
			}

			if (isDzsokkerSpotted)
			{
				// Visibility is sampled only on every 20th server frame, so the unit must be seen
				// on two samples in a row, such as frames 20 and 40.
				if (m.serverFrameCount % 20 == 0)
				{
					dzsokkerVisible++;
					if (dzsokkerVisible == 2)
					{
						TriggerDzsokker();
					}
				}
			}
			else
			{
				dzsokkerVisible = 0;
			}
				
		}
		else if (dzsokkerState == 1 && dzsokkerVehicle.state.sinkState == UnitState.SinkState.Immerse)
		{
			// The state advances before the survival check, so this branch runs only once even
			// when the unit is already dead.
			dzsokkerState = 2;

			if (dzsokker.isDead || dzsokker.IsNeutral() || dzsokker.isDestroyed)
				return;

			UnitCommand exitVehicle = new UnitCommand(UnitCommandType.UnloadAllUnit);
			dzsokkerVehicle.ExecuteCommand(exitVehicle);

			// The one-second delay lets the unload happen before OnTimerEnded sends the unit along
			// the path.
			StartTimer("t_DZSOKKER_RUN", 1f, null);
		}
	}

	private void TriggerDzsokker()
	{
		// This guard keeps the visibility and combat triggers from issuing the boarding commands
		// twice.
		if (dzsokkerState != 0)
			return;

		// With the vehicle gone, the state stays 0, so a later trigger tries again.
		if (dzsokkerVehicle.isDead || dzsokkerVehicle.isDestroyed)
			return;

		dzsokkerState = 1;

		UnitCommand idleStance = new UnitCommand(UnitCommandType.SetBaseStand);
		UnitCommand loadVehicle = new UnitCommand(UnitCommandType.LoadUnit)
		{
			targetUnit = dzsokkerVehicle
		};

		// Both units stay invulnerable until boarding completes, and then the vehicle drives the
		// same path the unit later walks.
		loadVehicle.CompletionDelegate += delegate (ServerUnit u, UnitCommand c)
		{
			dzsokker.state.isInvulnerable = false;
			dzsokkerVehicle.state.isInvulnerable = false;
			MoveOnPath(dzsokkerVehicle, "P_dzsokker_Out");
		};

		// A lying unit must stand up first, so the load command is queued behind the stance
		// change.
		if (dzsokker.state.stance == UnitState.Stance.Lying)
		{
			dzsokker.ExecuteCommand(idleStance);
			dzsokker.QueueCommand(loadVehicle);
		}
		else
		{
			dzsokker.ExecuteCommand(loadVehicle);
		}
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (dzsokkerState == 0)
		{
			if (unit == dzsokker)
			{
				TriggerDzsokker();
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		// After success, further wipe-outs are ignored so the counter and the victory chatter do
		// not repeat.
		if (obj3State > 0)
			return;

		if (leftDefenders.Contains(unitGroup))
		{
			Debug.Log($"Unitgroup wiped out: <color=green>{unitGroup.name}</color>");
			leftDefenders.Remove(unitGroup);
			// Each position is counted only once, on the wipe-out that empties its list.
			if (leftDefenders.Count <= 0)
			{
				campsLiberated++;
				objectiveMarkers[0].Destroy();
				UpdateObjectiveText("addon3_fi02_obj3_counter", new object[] { campsNumber - campsLiberated, campsNumber });
			}
		}
		else if (rightDefenders.Contains(unitGroup))
		{
			Debug.Log($"Unitgroup wiped out: <color=green>{unitGroup.name}</color>");
			rightDefenders.Remove(unitGroup);
			if (rightDefenders.Count <= 0)
			{
				campsLiberated++;
				objectiveMarkers[1].Destroy();
				UpdateObjectiveText("addon3_fi02_obj3_counter", new object[] { campsNumber - campsLiberated, campsNumber });
			}
		}
		else if (leftBunker.Contains(unitGroup))
		{
			Debug.Log($"Unitgroup wiped out: <color=green>{unitGroup.name}</color>");
			leftBunker.Remove(unitGroup);
			if (leftBunker.Count <= 0)
			{
				campsLiberated++;
				objectiveMarkers[2].Destroy();
				UpdateObjectiveText("addon3_fi02_obj3_counter", new object[] { campsNumber - campsLiberated, campsNumber });
			}
		}

		// This check runs on every group wipe-out, including groups outside the lists. If all
		// positions were empty at start, the first wipe-out of any group wins the objective.
		if (leftDefenders.Count <= 0 && rightDefenders.Count <= 0 && leftBunker.Count <= 0)
		{
			obj3State = 1;

			UpdateObjectiveText("addon3_fi02_obj3");
			SetObjectiveSuccess();

			MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr10_victory", 0, 0.5f, MissionVoiceMode.Normal);
			MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr11_victory", 0, 5f, MissionVoiceMode.Normal);
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		// Victory waits for the second line, which is queued with a 5-second delay, to finish.
		if (chatterCode == "addon3_fi02_cmdr11_victory")//Mission Success 
		{
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			DestroyObjective();
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Entering any swamp location disables all three, so the sergeant lines play only once.
		if (unit.state.player == PlayerId.Player1 && locationName.Contains("EnterSwamp"))
		{
			DisableLocation("L_obj3_EnterSwamp_1");
			DisableLocation("L_obj3_EnterSwamp_2");
			DisableLocation("L_obj3_EnterSwamp_3");

			MissionChatter(Portrait.FIN_Sergeant, "addon3_fi02_srgnt04", 0f, 2f, MissionVoiceMode.Normal);
			MissionChatter(Portrait.FIN_Sergeant, "addon3_fi02_srgnt05", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (unit.state.player == PlayerId.Player1 && locationName.Contains("tutorialTowing"))
		{
			DisableLocation("L_tutorialTowing_1");
			DisableLocation("L_tutorialTowing_2");

			string hintKey = "TipTowFromMud";
			string missionHelpPage = "a3_su02_recovery";
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup(hintKey, missionHelpPage);
		}
	}

	public override void OnTimerEnded(string timerName)
	{
		if (timerName == "t_DZSOKKER_RUN")
		{
			MoveOnPath(dzsokker, "P_dzsokker_Out", MoveMode.EdgeWalk, delegate (ServerUnit u, UnitCommand c)
			{
				// When the path ends, the unit is removed from play unless it is already dead,
				// neutral or destroyed.
				if (dzsokker.IsNeutral() || dzsokker.isDead || dzsokker.isDestroyed)
					return;

				RemoveUnit(dzsokker);
			});
		}
	}

	public override void OnSkipObjective()
	{
		// Only groups that are still listed are wiped, and nothing happens once the objective has
		// already succeeded.
		if (obj3State == 0)
		{
			foreach (UnitGroup ug in leftDefenders)
			{
				MissionHelper.WipeUnits(ug.units);
			}
			foreach (UnitGroup ug in rightDefenders)
			{
				MissionHelper.WipeUnits(ug.units);
			}
			foreach (UnitGroup ug in leftBunker)
			{
				MissionHelper.WipeUnits(ug.units);
			}
		}
	}

}
