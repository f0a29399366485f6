/*
 * Runs the first objective: it marks the bridge and collects every group whose name contains
 * "obj1_mainBridge". The bridge is blown when all those groups are wiped out, when the
 * retreat-bridge group enters combat after the detector dummies are active, or when Player1 enters
 * L_Obj1bTrigger_Bridge. When the resulting ge02_cmdr04 chatter ends, the retreat-bridge group is
 * released to retreat, GE02_Obj1b is created and this objective is destroyed. Mission state is
 * shared through m.
 */
using UnityEngine;
using Kite;
using System.Collections.Generic;
using System;

[Serializable]
public class GE02_Obj1 : ObjectiveLogic
{
	/////////////////////////////////////////////////////////////////////////////
	//
	// ENUMS
	//

	/////////////////////////////////////////////////////////////////////////////
	//
	// STRUCTS
	//

	/////////////////////////////////////////////////////////////////////////////
	//
	// VARIABLES
	//
	GE02 m = null;
	GameLogic Game => MonoBehaviourSingleton<GameLogic>.instance;
	MissionHelper missionHelper => MonoBehaviourSingleton<MissionHelper>.instance;

	Marker bridgeMarker;

	List<UnitGroup> mainBridgeGroups;
	bool bridgeBlewUp = false;

	/////////////////////////////////////////////////////////////////////////////
	//
	// FUNCTIONS
	//
	override public void OnStart()
	{
		// Every later callback reads m, so OnStart must run before them.
		m = (GE02)MonoBehaviourSingleton<Mission>.instance; 
		bridgeMarker = objective.AddMarker("L_Bridge", MarkerType.Move, MarkerSize.Large);
		mainBridgeGroups = new List<UnitGroup>();

		foreach(UnitGroup group in Game.unitGroups.Values)
		{
			if(group.name.Contains("obj1_mainBridge"))
			{
				mainBridgeGroups.Add(group);
			}
		}

		missionHelper.EnableServerEvent(TutorialServerEventType.SufferingStarted);
		missionHelper.EnableServerEvent(TutorialServerEventType.HelpProjectileShot);
	}

	bool IsBridgeBlownUp()
	{
		return bridgeBlewUp;
	}

	void BlowUpBridge()
	{
		// bridgeBlewUp guards against a second run, so the chatters and marker destruction happen
		// only once.
		if (IsBridgeBlownUp()) return;

		UnitGroup unitGroup = GetUnitGroup("StoneBridge01");

		foreach (ServerUnit unit in unitGroup.units)
		{
			// Every StoneBridge01 unit has its hp set straight to 0.
			unit.state.hp = 0;
		}
		bridgeBlewUp = true;

		bridgeMarker.Destroy();
		MissionChatter(Portrait.GE_Sergeant, "ge02_srgnt01");
		MissionChatter(Portrait.GE_Commander, "ge02_cmdr04");
		HideObjective();
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 == 0)
		{
		}
	}

	public override void OnUnitGroupRetreated(UnitGroup unitGroup)
	{
		if (unitGroup.name == "G_obj1_mainRoad_1")
		{
			// When the main road group retreats, its gun is unhitched and retreatTank unloads its
			// crew, loses critical immunity and gets a damaged engine for the repair tutorial.
			UnHitch(unitGroup.GetUnitByName("Tractor"));
			if (m.retreatTank != null)
			{
				m.retreatTank.crewManager.UnloadAllUnit();
				m.retreatTank.state.isImmuneToCritical = false;
				m.retreatTank.state.engineDamaged = true;
				missionHelper.StartTutorial(TutorialType.CriticalRepairUnitHardcore, false, 20.0f);
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if(mainBridgeGroups.Contains(unitgroup))
		{
			mainBridgeGroups.Remove(unitgroup);
			// Only the last wiped-out main-bridge group blows the bridge, activating the dummies
			// first if needed.
			if(mainBridgeGroups.Count == 0 && !IsBridgeBlownUp())
			{
				if (m.IsDetectorDummiesActivated() == false)
				{
					m.ActivateBridgeDetectorDummies();
				}
				BlowUpBridge();
			}
		}
		
	}

	override public void OnUnitGotInCombat(ServerUnit unit)
	{
		// A Player2 main-bridge unit in combat activates the dummies; only once they are active
		// can the retreat-bridge group entering combat blow the bridge.
		if (m.IsDetectorDummiesActivated() == false &&  unit.unitGroup && unit.state.player == PlayerId.Player2 && mainBridgeGroups.Contains(unit.unitGroup))
		{
			m.ActivateBridgeDetectorDummies();
		}
		else if (!IsBridgeBlownUp() && m.IsDetectorDummiesActivated() && unit.unitGroup && unit.unitGroup.name == "G_obj2_retreatBridge")
		{
			BlowUpBridge();
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (!IsBridgeBlownUp() && unit.state.player == PlayerId.Player1 &&
			locationName == "L_Obj1bTrigger_Bridge")
		{
			BlowUpBridge();
		}
		else if (unit.state.player == PlayerId.Player1 &&
			locationName == "L_obj1_hurryChatter")
		{
			MissionChatter(Portrait.GE_Commander, "ge02_cmdr01");
			DisableLocation("L_obj1_hurryChatter");
		}
	}

	override public void OnUnitLeftLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player1 && locationName == "L_PlayerStartZone")
		{
			AttackMoveToLocation("G_obj1_mainRoad_1", "L_FL_BridgeRoad_1", MoveMode.Directional);
			// Disabled so the attack-move is ordered once.
			DisableLocation("L_PlayerStartZone");
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = missionHelper.lastChatter.chatterCode;

		if (chatterCode == "ge02_cmdr04")
		{
			// ge02_cmdr04 is the second chatter queued in BlowUpBridge, so this runs after the
			// bridge is down.
			IncreaseLevelLimits();

			UnitGroup unitGroup = GetUnitGroup("G_obj2_retreatBridge");
			if (unitGroup != null)
			{
				unitGroup.EnableTargeting(true);
				unitGroup.Retreat();
				foreach (ServerUnit unit in unitGroup.units)
				{
					unit.state.isInvulnerable = false;
				}
			}
			CreateObjective<GE02_Obj1b>("ge02_obj1b");
			HideObjective();
			DestroyObjective();
		}
	}

	override public void OnSkipObjective()
	{
		// Activates the dummies and sets hp to 0 on every unit of the main-bridge groups not yet
		// wiped out.
		if (m.IsDetectorDummiesActivated() == false)
		{
			m.ActivateBridgeDetectorDummies();
		}
		foreach (UnitGroup unitGroup in mainBridgeGroups)
		{
			if(!unitGroup.isWipedOut)
			{
				foreach (ServerUnit unit in unitGroup.units)
				{
					unit.state.hp = 0;
				}
			}
		}
	}
}
