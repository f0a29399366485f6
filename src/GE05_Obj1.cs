/*
 * Runs the first objective of the GE05 mission from engine callbacks: location entries, combat
 * starts and group wipe-outs. Two flanks are tracked by counters. obj1state goes from 0 to 1 when
 * a side's first group falls, which brings infantry reinforcements. It goes to 2 when both groups
 * of one side are gone, which brings armor and sets the mission's rightPuzzleDone or
 * leftPuzzleDone. That flag arms the industrial-area entrance triggers, and wiping the entrance
 * defenders ends the objective with success. Meanwhile the mission's weatherState advances through
 * steps 0 to 3, and an armor attack trigger starts a timed minimap warning.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

[Serializable]
public class GE05_Obj1 : ObjectiveLogic
{
	private Marker industrialAreaEntrance;
	/// <summary>
	/// Each counts wipe-outs among that side's two defensive groups; a value of 2 means both groups
	/// of that side are gone.
	/// </summary>
	private int rightPuzzleSolved = 0;
	private int leftPuzzleSolved = 0;
	private bool entranceTriggered;
	private bool attackTriggered;
	/// <summary>
	/// Incremented every 20 server frames once an attack trigger has fired; the warning plays when
	/// it equals warningTime, which is 20 or 16 depending on which trigger fired.
	/// </summary>
	private int attackWarningTimer = 0;
	private int warningTime = 0;
	/// <summary>
	/// Set by any flank group wipe-out, so the main-road chatter in OnUnitGroupWipedOut only plays
	/// if the main-road infantry fall before any flank group.
	/// </summary>
	private bool goneAround = false;
	private bool x1_houseTriggered;
	private bool x3_houseTriggered;
	private bool help_5_Triggered;
	private bool towedShitTriggered;
	private GE05 m;

	private int obj1state = 0; //0 - kezdeti állapot, 1 - forgalom alternáló verziója, 2 = végállapot, két oldal együttesen

	public override void OnStart()
	{
		// The mission singleton is cast to GE05 to reach its shared flags, counters and units;
		// every other handler reads m through this reference.
		this.m = (GE05)MonoBehaviourSingleton<Mission>.instance;
		this.industrialAreaEntrance = this.objective.AddMarker("L_Obj1_industrialAreaEntrance", MarkerType.Move, MarkerSize.Large);
	}

	public override void OnUnitEnteredBuilding(ServerUnit buildingUnit, ServerUnit enteringUnit)
	{
		// A unit without a group is skipped; the grenade count is set to 1 rather than added to,
		// so repeated building entries never give more than one.
		if (enteringUnit.unitGroup && enteringUnit.name == "dzsokker")
			enteringUnit.state.resources.grenade = 1;
	}

	public override void OnServerUpdate()
	{
		// Runs once every 20 server frames, and only after one of the two armor attack triggers
		// has fired.
		if (this.m.serverFrameCount % 20UL == 0UL && this.attackTriggered)
		{
			this.attackWarningTimer++;
			// warningTime is 20 for the first trigger and 16 for the second, so the inner checks
			// pick the text for whichever trigger fired. For example, if trigger 2 fires, the
			// timer reaches 16 after 16 ticks (320 frames) and only the second warning plays. The
			// timer keeps rising afterwards, so the warning does not repeat.
			if (this.attackWarningTimer == this.warningTime)
			{
				if (this.attackWarningTimer == 20)
				{
					SendMinimapWarning(MinimapWarningType.Normal, "L_Obj1_AttackTrigger_1_warning");
				}
				if (this.attackWarningTimer == 16)
				{
					SendMinimapWarning(MinimapWarningType.Normal, "L_Obj1_AttackTrigger_2_warning");
				}
				base.MissionChatter(Portrait.GE_Rifleman, "ge05_soldier13", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{

        // The flag makes this run once: the first unit of G_x1 or G_help_1 to enter combat loads
        // G_x1 into the x1_house building and switches all of its units to offensive behaviour.
        if (!x1_houseTriggered && unit.unitGroup && (unit.state.unitGroup.name == "G_x1" || unit.state.unitGroup.name == "G_help_1"))
        {
            x1_houseTriggered = true;
            LoadGroupIntoUnit("G_x1", m.x1_house);
            foreach (ServerUnit serverUnit in GetUnitGroup("G_x1").units)
            {
				serverUnit.state.behaviour = UnitState.Behaviour.Offensive;
            }
        }

		// Player2 units of either first flank group entering combat widen G_help_3's defense
		// radius to 20.
		if (unit.unitGroup && unit.state.player == PlayerId.Player2 && unit.state.unitGroup.name == "G_Def_Obj1_Right_1")
        {
			GetUnitGroup("G_help_3").defenseRadius = 20f;
			GetUnitGroup("G_help_3").defenseRadius = 20f;
		}

		if (unit.unitGroup && unit.state.player == PlayerId.Player2 && unit.state.unitGroup.name == "G_Def_Obj1_Left_1")
		{
			GetUnitGroup("G_help_3").defenseRadius = 20f;
			GetUnitGroup("G_help_3").defenseRadius = 20f;
		}

		// Same one-shot pattern as G_x1, for G_x3 and the x3_house building.
		if (!x3_houseTriggered && unit.unitGroup && unit.state.unitGroup.name == "G_x3")
		{
			x3_houseTriggered = true;
			LoadGroupIntoUnit("G_x3", m.x3_house);
			foreach (ServerUnit serverUnit in GetUnitGroup("G_x3").units)
			{
				serverUnit.state.behaviour = UnitState.Behaviour.Offensive;
			}
		}

		// G_help_5 starts its path the first time one of its units engages; when it reaches
		// L_Def_Help_Right_2_Target it is merged into another group in OnUnitEnteredLocation.
		if (!help_5_Triggered && unit.unitGroup && unit.state.unitGroup.name == "G_help_5")
        {
			help_5_Triggered = true;
			MoveOnPath("G_help_5", "P_help_5");
        }
	}

	public override void OnUnitLeftLocation(string locationName, ServerUnit unit)
	{
		// A Player1 unit leaving the factory entrance widens the entrance defenders' radius to
		// 100; disabling the location keeps this from repeating.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_Obj3_TractorFactory_Entrance")
        {
			GetUnitGroup("G_Def_Obj1_IndustrialAreaEntrance").defenseRadius = 100f;
			base.DisableLocation(locationName);
        }
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Armed only while obj1state is 1, that is, after one side's first group is wiped and
		// before either side is finished. The transporters then drive their paths, and each
		// unloads its passengers at its own drop location, which is disabled after one use.
		if (!towedShitTriggered && this.obj1state == 1 && unit.state.player == PlayerId.Player1 && locationName == "L_towed_trigger")
		{
			towedShitTriggered = true;
			MoveOnPath(m.t1_transporter, "P_y1");
			MoveOnPath(m.t2_transporter, "P_y2");
			base.DisableLocation("L_towed_trigger");
		}

		if (unit.name == "t1" && locationName == "L_towed_y1_InfantryOut")
		{
			m.t1_transporter.crewManager.UnloadPassengers(null);
			base.DisableLocation("L_towed_y1_InfantryOut");
		}
		if (unit.name == "t2" && locationName == "L_towed_y2_InfantryOut")
		{
			m.t2_transporter.crewManager.UnloadPassengers(null);
			base.DisableLocation("L_towed_y2_InfantryOut");
		}

		// When G_help_5 arrives at its target, its units are moved into G_Def_Help_Right_2 and act
		// as that group from then on.
		if (unit.unitGroup && locationName == "L_Def_Help_Right_2_Target" && unit.unitGroup.name == "G_help_5")
        {
			m.MoveUnitsToAnotherGroup(unit.state.unitGroup.name, "G_Def_Help_Right_2");
			base.DisableLocation(locationName);
        }

		if (!this.entranceTriggered)
		{
			// The entrance triggers stay inert until one flank is fully cleared. The first Player1
			// unit to enter either trigger then sends the entrance defenders to attack and
			// disables both triggers.
			if (m.rightPuzzleDone || m.leftPuzzleDone)
            {
				if (unit.state.player == PlayerId.Player1)
                {
					if (locationName == "L_Obj1_entranceTrigger_Right" || locationName == "L_Obj1_entranceTrigger_Left")
                    {
						this.entranceTriggered = true;
						AttackMoveToLocation("G_Def_Obj1_IndustrialAreaEntrance", "L_Obj1_industrialAreaEntrance", MoveMode.Normal, null);
						// Weather moves from step 2 to step 3 here only if it is still at 2.
						if (m.weatherState == 2)
						{
							m.weatherState = 3;
							m.ChangeToNextWeather(5f);
						}
						base.DisableLocation("L_Obj1_entranceTrigger_Right");
						base.DisableLocation("L_Obj1_entranceTrigger_Left");
					}
                }
            }


			
		}

		// Only the first armor unit to enter either attack trigger releases that trigger's hidden
		// group, because both checks test attackTriggered. Any Player1 unit entering before then
		// still advances the weather from step 1 to step 2.
		if (!attackTriggered && unit.state.player == PlayerId.Player1 && locationName == "L_Obj1_AttackTrigger_1")
        {
			if (unit.GetUnitType() == UnitType.Armor)
            {
				GetUnitGroup("G_Free_Obj1_AttackTrigger_1").ShowUnitGroup();
				attackTriggered = true;
				warningTime = 20;
				AttackMoveToLocation("G_Free_Obj1_AttackTrigger_1", "L_Player1_Reinforcement_2_right", MoveMode.EdgeWalk);
				base.DisableLocation("L_Obj1_AttackTrigger_1");
			}

			if (m.weatherState == 1)
            {
				m.ChangeToNextWeather(m.secondWeatherChangeTime);
				m.weatherState = 2;
				m.SetVehicleLights(true, 5f);
            }
        }

		if (!attackTriggered && unit.state.player == PlayerId.Player1 && locationName == "L_Obj1_AttackTrigger_2")
		{
			if (unit.GetUnitType() == UnitType.Armor)
			{
				GetUnitGroup("G_Free_Obj1_AttackTrigger_2").ShowUnitGroup();
				attackTriggered = true;
				warningTime = 16;
				AttackMoveToLocation("G_Free_Obj1_AttackTrigger_2", "L_Player1_Reinforcement_2_left");
			}

			if (m.weatherState == 1)
			{
				m.ChangeToNextWeather(m.secondWeatherChangeTime);
				m.weatherState = 2;
				m.SetVehicleLights(true, 5f);
			}
		}


		// Step 0 to 1 can also be reached through a first flank wipe-out; each weather step checks
		// the current value, so it happens only once.
		if (m.weatherState == 0 && unit.state.player == PlayerId.Player1)
        {
			if (locationName == "L_Light_Rain_right" || locationName == "L_Light_Rain_left")
            {
				m.ChangeToNextWeather(m.firstWeatherChangeTime);
				m.weatherState = 1;
				base.DisableLocation("L_Light_Rain_right");
				base.DisableLocation("L_Light_Rain_left");
			}
        }
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Wiping either right group counts toward the right side. Worked example: wiping Right_2
		// first gives count 1 and no action. Wiping Right_1 next gives count 2 and moves state 0
		// to 1 with infantry reinforcements. In the same call it also passes the count-2 check, so
		// armor arrives and state becomes 2.
		if (this.obj1state == 0 || this.obj1state == 1)
        {
			if (wipedGroup.name == "G_Def_Obj1_Right_1" || wipedGroup.name == "G_Def_Obj1_Right_2")
            {
				this.goneAround = true;
				this.rightPuzzleSolved++;
				if (wipedGroup.name == "G_Def_Obj1_Right_1" && obj1state == 0)
                {
					GetUnitGroup("G_player1_Reinforcement_Infantry_1").ShowUnitGroup();
					MoveToLocation("G_player1_Reinforcement_Infantry_1", "L_Player1_Reinforcement", MoveMode.Directional | MoveMode.EdgeWalk);
					if (m.weatherState == 0)
					{
						m.ChangeToNextWeather(m.firstWeatherChangeTime);
						m.weatherState = 1;
					}
					obj1state = 1;
				}
				// Once state 2 is reached, all further flank handling stops, since both blocks
				// require state 0 or 1.
				if (rightPuzzleSolved == 2 && obj1state == 1)
				{
					base.MissionChatter(Portrait.GE_Commander, "ge05_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
					GetUnitGroup("G_player1_Reinforcement_Armoured_1").ShowUnitGroup();
					MoveToLocation("G_player1_Reinforcement_Armoured_1", "L_Player1_Reinforcement", MoveMode.Directional | MoveMode.EdgeWalk);
					m.rightPuzzleDone = true;

					if (m.weatherState == 1)
					{
						m.ChangeToNextWeather(m.secondWeatherChangeTime);
						m.weatherState = 2;
						m.SetVehicleLights(true, 5f);
					}


					obj1state = 2;
				}
			}
        }

		// Mirrors the right side; the first left wipe-out also releases the four swarm groups,
		// sent in pairs onto two targets.
		if (this.obj1state == 0 || this.obj1state == 1)
		{
			if (wipedGroup.name == "G_Def_Obj1_Left_1" || wipedGroup.name == "G_Def_Obj1_Left_2")
			{
				this.goneAround = true;
				this.leftPuzzleSolved++;
				if (wipedGroup.name == "G_Def_Obj1_Left_1" && obj1state == 0)
				{
					GetUnitGroup("G_player1_Reinforcement_Infantry_1").ShowUnitGroup();
					MoveToLocation("G_player1_Reinforcement_Infantry_1", "L_Player1_Reinforcement", MoveMode.EdgeWalk);
					if (m.weatherState == 0)
					{
						m.ChangeToNextWeather(m.firstWeatherChangeTime);
						m.weatherState = 1;
					}
					//bal oldali kohorsz indulás gyalogból
					GetUnitGroup("G_Russian_Swarm_1_a").ShowUnitGroup();
					GetUnitGroup("G_Russian_Swarm_1_b").ShowUnitGroup();
					GetUnitGroup("G_Russian_Swarm_1_c").ShowUnitGroup();
					GetUnitGroup("G_Russian_Swarm_1_d").ShowUnitGroup();

					AttackMoveToLocation("G_Russian_Swarm_1_a", "L_Russian_Swarm_1_a_Target");
					AttackMoveToLocation("G_Russian_Swarm_1_c", "L_Russian_Swarm_1_a_Target");
					AttackMoveToLocation("G_Russian_Swarm_1_b", "L_Russian_Swarm_1_b_Target");
					AttackMoveToLocation("G_Russian_Swarm_1_d", "L_Russian_Swarm_1_b_Target");

					obj1state = 1;
				}
				if (leftPuzzleSolved == 2 && obj1state == 1)
				{
					base.MissionChatter(Portrait.GE_Commander, "ge05_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
					GetUnitGroup("G_player1_Reinforcement_Armoured_1").ShowUnitGroup();
					MoveToLocation("G_player1_Reinforcement_Armoured_1", "L_Player1_Reinforcement", MoveMode.EdgeWalk);
					m.leftPuzzleDone = true;

					if (m.weatherState == 1)
					{
						m.ChangeToNextWeather(m.secondWeatherChangeTime);
						m.weatherState = 2;
						m.SetVehicleLights(true, 5f);
					}



					obj1state = 2;
				}
			}
		}




		// Plays only if the main-road infantry are wiped before any flank group.
		if (!this.goneAround && wipedGroup.name == "G_Def_Obj1_Infantry_MainRoad")
		{
			this.goneAround = true;
			base.MissionChatter(Portrait.GE_Rifleman, "ge05_soldier15", 0f, 2f, MissionVoiceMode.Normal);
		}
		// Wiping the entrance defenders completes the objective. If the weather is still at step
		// 2, it is pushed to 3 here and weatherDidNotGoAsPlanned records that.
		if (wipedGroup.name == "G_Def_Obj1_IndustrialAreaEntrance")
		{
			base.MissionChatter(Portrait.GE_Commander, "ge05_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
			this.industrialAreaEntrance.Destroy();
			base.SetObjectiveSuccess();
			base.DestroyObjective();
			if (m.weatherState == 2)
			{
				m.weatherState = 3;
				m.ChangeToNextWeather(5f);
				m.weatherDidNotGoAsPlanned = true;
			}
		}
	}
}
