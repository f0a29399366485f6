/*
 * Runs the mission-level script. OnStart sets up teams, nations and countries, trims enemy ammo,
 * adds grenades, hides later groups and parks the player's and reinforcement groups under Player3.
 * OnServerUpdate counts 20-frame ticks, starts the opening moves once animationFadingTime runs
 * out, and then counts missionTimerSec, which queues the first two commander lines on its fifth
 * tick. OnChatterEnded reacts as lines finish: cmdr01 hands the starting groups to Player1 and
 * cmdr02 creates GE08_Obj1, from which the objectives chain on. The objective classes read and
 * write serverFrameCount, obj1counter, obj3counter and the east observation house through
 * Mission.instance, while combat, retreat, death and location events drive one-off enemy
 * reactions, reinforcement hand-overs and defeat.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

public class GE08 : Mission
{
	//how many frames have been played
	internal ulong serverFrameCount;

	//how much every 20th frame (a second?) has passed
	internal ulong missionTimerSec;

	//used to mark that a one-time event already happened
	private bool obj1ArtilleryAttacked;
	/// <summary>
	/// Set either when a SideHill unit first enters combat or when Player1 enters L_plusSupplies_1;
	/// both paths disable that location.
	/// </summary>
	private bool plusSuppliesSearched;

	//track the amount of times objectives have been passed
	internal int obj1counter;
	/// <summary>
	/// Passed as the starting count when GE08_Obj3 creates GE08_Obj4.
	/// </summary>
	internal int obj3counter;

	//observation houses the player has to hold
	internal ServerUnit observationHouseEast;
	internal ServerUnit observationHouseNorth1;
	internal ServerUnit observationHouseNorth2;

	//used to control the observation houses
	internal int observationHouseEastState;
	/// <summary>
	/// 1 means the house is held and its death defeats the player, and -1 means a loss was already
	/// handled; GE08_Obj3 sets the east state to 1.
	/// </summary>
	internal int observationHouseNorth1State;
	internal int observationHouseNorth2State;

	/// <summary>
	/// These are compared by reference against unit.prototype: usParatrooperRifle picks the grenade
	/// and smoke throwers, and usSniper picks the forest snipers.
	/// </summary>
	public UnitPrototype usRifle;
	public UnitPrototype usSniper;
	public UnitPrototype usRocket;
	public UnitPrototype usSmg;
	public UnitPrototype usMg;
	public UnitPrototype usParatrooperRifle;
	public UnitPrototype usJackson;
	public UnitPrototype usSherman;

	//keeps track of which reinforcements have arrived
	internal bool obj9Assigned = false;
	internal bool obj10Assigned = false;
	/// <summary>
	/// Collects the units handed over at reinforcement sensors; it is emptied in OnChatterEnded
	/// after cmd_reinf, once its first unit has been marked on the minimap.
	/// </summary>
	internal List<ServerUnit> actualReinforcementUnits = new List<ServerUnit>();

	//seconds to wait before the opening moves start
	private int animationFadingTime = 5;

	/// <summary>
	/// Each resource the prototype carries (prototype value above 0) gets its own random fraction:
	/// 0.35 to 0.45, or 0.19 to 0.25 on ChallengeType.First. Resources the prototype lacks are left
	/// untouched. The value is assigned, not multiplied, so the result does not depend on what the
	/// unit held before.
	/// </summary>
	private void reduceAmmoForUnit(ServerUnit unit)
	{
		float minFraction = 0.35f;
		float maxFraction = 0.45f;
		if (GetCurrentChallenge() == ChallengeType.First)
		{
			minFraction = 0.19f;
			maxFraction = 0.25f;
		}
		float fraction = Kite.ServerRandom.Range(minFraction, maxFraction);
		if (unit.prototype.ammoAP > 0)
		{
			unit.state.resources.ammoAP = fraction;
		}
		fraction = Kite.ServerRandom.Range(minFraction, maxFraction);
		if (unit.prototype.ammoHE > 0)
		{
			unit.state.resources.ammoHE = fraction;
		}
		fraction = Kite.ServerRandom.Range(minFraction, maxFraction);
		if (unit.prototype.ammoBullet > 0)
		{
			unit.state.resources.ammoBullet = fraction;
		}
		fraction = Kite.ServerRandom.Range(minFraction, maxFraction);
		if (unit.prototype.fuel > 0)
		{
			unit.state.resources.fuel = fraction;
		}
	}

	/// <summary>
	/// Two counters run over the group in order. Every second SMG gets an AT grenade, and every
	/// third unit that is a rifle or SMG gets a grenade. For SMG, Rifle, SMG, the third unit is
	/// both the second SMG and the third rifle-or-SMG, so it gets both. The counters restart for
	/// each group, and values are set to 1, not added.
	/// </summary>
	private void addGrenadeToGroup(UnitGroup unitGroup)
	{
		int grenadeCount = 0;
		int smgCount = 0;
		foreach (ServerUnit unit in unitGroup.units)
		{
			if (unit.prototype.subtype == Subtype.SMG)
			{
				smgCount++;
				if (smgCount % 2 == 0)
				{
					unit.state.resources.grenadeAT = 1;
				}
			}
			if (unit.prototype.subtype == Subtype.Rifle || unit.prototype.subtype == Subtype.SMG)
			{
				grenadeCount++;
				if (grenadeCount % 3 == 0)
				{
					unit.state.resources.grenade = 1;
				}
			}
		}
	}

	internal override void OnStart()
	{
		year = 1944;
		month = 12;
		secondStarThreshold = 48000;
		thirdStarThreshold = 70000;
		// Defeat stays off until GE08_Obj1.OnStart turns it back on.
		MissionHelper.instance.playerDefeatEnabled = false;

		// Player1 and Player3 form the German team; Player2 and Player4 to Player7 form the US
		// side.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player5, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player6, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player7, TeamId.Team2);
		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player4, Nation.Allied);
		SetPlayerNation(PlayerId.Player5, Nation.Allied);
		SetPlayerNation(PlayerId.Player6, Nation.Allied);
		SetPlayerNation(PlayerId.Player7, Nation.Allied);
		SetPlayerCountry(PlayerId.Player1, Country.Germany);
		SetPlayerCountry(PlayerId.Player3, Country.Germany);
		SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player4, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player5, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player6, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player7, Country.UnitedStates);

		// The seed is set once, just before the loop, so all of the reduceAmmoForUnit draws below
		// come from this fixed starting seed.
		Kite.ServerRandom.SetSeed(0);
		foreach (ServerUnit activeServerUnit in GameLogic.instance.activeServerUnits)
		{
			// Only units of player 0 that are not neutral targets lose ammo. For ground vehicles
			// the crew units inside are trimmed as well.
			if (activeServerUnit.state.player != 0 || activeServerUnit.IsNeutralTarget())
			{
				continue;
			}
			reduceAmmoForUnit(activeServerUnit);
			if (activeServerUnit.IsGroundVehicle())
			{
				foreach (ServerUnit unit in activeServerUnit.crewManager.units)
				{
					reduceAmmoForUnit(unit);
				}
			}
		}

		// Side Hill Defenders
		TeleportGroupInUnit("G_SideHill_5", GetUnitByName("sideHillWatchTower_1"), false);
		TeleportGroupInUnit("G_SideHill_6", GetUnitByName("sideHillHouse_1"), false);
		TeleportGroupInUnit("G_SideHill_7", GetUnitByName("sideHillHouse_2"), false);

		//get the observation house(s) from their respective maps
		observationHouseEast = GetUnitByName("FrenchHouse02B_observation");
		observationHouseNorth1 = GetUnitByName("FrenchHouse03Row_obj4_observation");
		observationHouseNorth2 = GetUnitByName("FrenchHouse02B_obj4_observation");

		//add grenades to initialize groups
		foreach (UnitGroup grp in GameLogic.instance.unitGroups.Values)
		{
			// The branches are checked in this order with case-sensitive Contains, so the first
			// match wins. Obj1 groups stay visible, obj9 groups are hidden without grenades, and a
			// name that matches none, such as one with lower-case obj10, is left as it is.
			if (grp.name.Contains("Obj1"))
			{
				addGrenadeToGroup(grp);
			}
			else if (grp.name.Contains("Obj2"))
			{
				addGrenadeToGroup(grp);
				grp.ShowUnitGroup(false);
			}
			else if (grp.name.Contains("Obj4"))
			{
				addGrenadeToGroup(grp);
				grp.ShowUnitGroup(false);
			}
			else if (grp.name.Contains("SideHill"))
			{
				addGrenadeToGroup(grp);
				grp.ShowUnitGroup(false);
			}
			else if(grp.name.Contains("obj7_wave"))
			{
				addGrenadeToGroup(grp);
				grp.ShowUnitGroup(false);
			}
			else if (grp.name.Contains("obj9"))
			{
				grp.ShowUnitGroup(false);
			}
		}
		//hide the left flank groups of objective 10
		GetUnitGroup("G_obj10_leftFlank_1").ShowUnitGroup(false);
		GetUnitGroup("G_obj10_leftFlank_2").ShowUnitGroup(false);

		//hitch the trailer of the first reinforcement convoy
		UnitGroup group = GetUnitGroup("G_reinforcementConvoy_1");
		Hitch(group.GetUnitByName("transport_a"), group.GetUnitByName("transported_a"), HitchOptions.TeleportTrailer);

		//hitch the transported unit to its transport in objective 1
		group = GetUnitGroup("G_Obj1_help_5");
		Hitch(group.GetUnitByName("transport"), group.GetUnitByName("transported"), HitchOptions.TeleportTrailer);

		SkillSystem.instance.InitSkills();

		// The player's starting groups begin under Player3. The end of cmdr01 returns
		// G_player1_Core and G_Player1_East to Player1.
		SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
		SetPlayerForUnitGroup("G_Player1_East", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		//reinforcement stuff
		SetPlayerForUnitGroup("G_reinforcementConvoy_1", PlayerId.Player3);
		// Reinforcements are held by Player3 and hidden; OnUnitEnteredLocation passes each group
		// to Player1 when it reaches a Reinforcement_Sensor location.
		SetPlayerForUnitGroup("G_reinforcementConvoy_2", PlayerId.Player3);
		SetPlayerForUnitGroup("G_Reinforcement_3", PlayerId.Player3);
		SetPlayerForUnitGroup("G_reinforcementConvoy_4", PlayerId.Player3);
		//hide just in case
		GetUnitGroup("G_reinforcementConvoy_1").ShowUnitGroup(false);
		GetUnitGroup("G_reinforcementConvoy_2").ShowUnitGroup(false);
		GetUnitGroup("G_Reinforcement_3").ShowUnitGroup(false);
		GetUnitGroup("G_reinforcementConvoy_4").ShowUnitGroup(false);
	}
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		// Every 20th frame counts as one tick and resets the frame count. With animationFadingTime
		// at 5, ticks 1 to 5 count it down, and the opening moves are ordered on tick 5, when it
		// equals 1. From tick 6 on, missionTimerSec grows and reaches 5 on tick 10.
		if (serverFrameCount % 20 == 0L)
		{
			serverFrameCount = 0L;
			if (animationFadingTime > 0)
			{
				//start animations after X amount of seconds
				if(animationFadingTime == 1)
				{
					MoveToLocation("G_player1_Core", "L_Player1_West", MoveMode.Directional);
					MoveToLocation("G_Player1_East", "L_Player1_East", MoveMode.Directional | MoveMode.EdgeWalk);
				}
				animationFadingTime--;
			}
			else
			{
				missionTimerSec++;
			}
			// This is checked only inside the tick block, so although missionTimerSec stays 5 for
			// 20 frames, the two lines are queued once.
			if (missionTimerSec == 5)
			{
				MissionChatter(Portrait.GE_Commander, "ge08_cmdr01");
				MissionChatter(Portrait.GE_Commander, "ge08_cmdr02");
			}
		}
	}
	internal override void OnUnitGotInCombat(ServerUnit unit)
	{
		//first time the artillery group fights, its paratroopers throw grenades at the supply target
		if (!obj1ArtilleryAttacked && unit.unitGroup && unit.unitGroup.name == "G_Def_Obj1_Artillery")
		{
			// The grenade count is set to 1 before each command, so every paratrooper rifle in the
			// group has something to throw. The flag is set after the loop, so this runs once even
			// when other group members report combat later.
			Vector3 pos = GetUnitByName("US_supply_grenadeOn").ServerPosition;
			UnitCommand command = new UnitCommand(UnitCommandType.AttackGroundWithGrenade, pos);
			foreach (ServerUnit unit2 in unit.unitGroup.units)
			{
				if (unit2.prototype == usParatrooperRifle)
				{
					unit2.state.resources.grenade = 1;
					unit2.ExecuteCommand(command, true);
				}
			}
			obj1ArtilleryAttacked = true;
		}
		//once the side hill is in combat, the supplies hint is no longer needed
		if (!plusSuppliesSearched && unit.unitGroup && unit.unitGroup.name.Contains("SideHill"))
		{
			plusSuppliesSearched = true;
			DisableLocation("L_plusSupplies_1");
		}
		// Each sniper is moved into G_snipersBusted on its first combat, so the line and the
		// minimap warning fire once per sniper.
		if (unit.prototype == usSniper && unit.unitGroup && unit.unitGroup.name == "G_forestSnipers")
		{
			MissionChatter(Portrait.GE_Rifleman, "ge_rifle_generic07");
			SendMinimapWarning(MinimapWarningType.Normal, unit.ServerPosition);
			SetUnitGroup(unit, "G_snipersBusted");
		}
	}

	internal override void OnUnitGroupRetreated(UnitGroup unitGroup)
	{
		//if ambushers retreat, throw smoke grenades
		if (unitGroup.name == "G_Obj1_help_3" && !GetUnitGroup("G_Obj1_smokeGroup_1").isWipedOut)
		{
			// Only paratrooper rifles in the smoke group throw. Each gets one smoke grenade and
			// its own point from ServerRandom.PosAround, taken around the x and z of L_Obj1_smoke.
			foreach (ServerUnit unit in GetUnitGroup("G_Obj1_smokeGroup_1").units)
			{
				if (unit.prototype == usParatrooperRifle)
				{
					Vec2 smokeCenter;
					Vector3 position_vect3 = GetLocation("L_Obj1_smoke").position;
					smokeCenter.z = position_vect3.z;
					smokeCenter.x = position_vect3.x;
					unit.state.resources.smokeGrenade = 1;
					UnitCommand command = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade, ServerRandom.PosAround(smokeCenter, 2, 12));
					unit.ExecuteCommand(command, true);
				}
			}
		}
	}
	/// <summary>
	/// A house's death only counts while its state is 1. Any such loss sets all three states to -1,
	/// so a second house dying afterwards queues no second cmdr25. Defeat itself comes when that
	/// line finishes, in OnChatterEnded.
	/// </summary>
	internal override void OnUnitDied(ServerUnit unit)
	{
		//losing a held observation house leads to defeat
		if (observationHouseEastState == 1 && unit == observationHouseEast)
		{
			MissionChatter(Portrait.GE_Commander, "ge08_cmdr25");
			observationHouseEastState = -1;
			observationHouseNorth1State = -1;
			observationHouseNorth2State = -1;
		}
		if (observationHouseNorth1State == 1 && unit == observationHouseNorth1)
		{
			MissionChatter(Portrait.GE_Commander, "ge08_cmdr25");
			observationHouseEastState = -1;
			observationHouseNorth1State = -1;
			observationHouseNorth2State = -1;
		}
		if (observationHouseNorth2State == 1 && unit == observationHouseNorth2)
		{
			MissionChatter(Portrait.GE_Commander, "ge08_cmdr25");
			observationHouseEastState = -1;
			observationHouseNorth1State = -1;
			observationHouseNorth2State = -1;
		}
	}
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// The location is disabled on Player1's first entry, so the M5 attack order is given at
		// most once, and only if both the AT gun target and US_M5_target exist.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_enterNearSupplyTruck")
		{
			//attack nearby US_supply_ATGunTarget
			DisableLocation("L_enterNearSupplyTruck");
			ServerUnit atgun = GetUnitByName("US_supply_ATGunTarget");
			if (atgun != null)
			{
				ServerUnit m5 = GetUnitGroup("G_Obj1_left_atg_1").GetUnitByName("US_M5_target");
				if (m5 != null)
				{
					UnitCommand command = new UnitCommand(UnitCommandType.AttackUnit, atgun);
					m5.ExecuteCommand(command, true);
				}
			}
		}
		// Setting plusSuppliesSearched here keeps the SideHill path in OnUnitGotInCombat from
		// disabling the location again.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_plusSupplies_1")
		{
			MissionChatter(Portrait.GE_Commander, "ge08_cmdr19");
			DisableLocation("L_plusSupplies_1");
			plusSuppliesSearched = true;
		}
		//player 3 holds the incoming reinforcements
		if (unit.unitGroup && unit.state.player == PlayerId.Player3)
		{
			// Contains is case-sensitive: G_Reinforcement_3 matches the first test and the convoy
			// groups match the second. Only convoy groups are disbanded before the hand-over.
			if (unit.unitGroup.name.Contains("Reinforcement") || unit.unitGroup.name.Contains("reinforcementConvoy"))
			{
				if (locationName.Contains("Reinforcement_Sensor"))
				{
					//tell the game the convoy units are no longer a part of the convoy
					if (unit.unitGroup.name.Contains("reinforcementConvoy"))
					{
						DisbandConvoy(unit.unitGroup.name);
					}
					//hand the group over to the player and move them to the reinforcement group
					SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
					MissionChatter(Portrait.GE_Commander, "cmd_reinf", 0f, 4f);
					// Units are added before they move to G_ReinforcementPack. The list keeps
					// every unit added since the last cmd_reinf ending, so the StopUnit loop also
					// stops earlier arrivals again.
					actualReinforcementUnits.AddRange(unit.unitGroup.units);
					MoveUnitsToAnotherGroup(unit.unitGroup.name, "G_ReinforcementPack");
					//stop them where they arrived
					foreach (ServerUnit arrivedReinforcement in actualReinforcementUnits)
					{
						StopUnit(arrivedReinforcement);
					}
				}
			}
		}
	}

	internal override void OnChatterEnded()
	{
		// Each branch fires on the line that just ended, which is how mission start, the first
		// objective and defeat are chained.
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;
		if (chatterCode == "ge08_cmdr01")
		{
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
			SetPlayerForUnitGroup("G_Player1_East", PlayerId.Player1);
		}
		if (chatterCode == "ge08_cmdr02")
		{
			CreateObjective<GE08_Obj1>("ge08_obj01", obj1counter);
		}
		// Only the first collected unit is marked on the minimap; the list is then cleared for the
		// next arrival.
		if (chatterCode == "cmd_reinf" && actualReinforcementUnits != null && actualReinforcementUnits.Count > 0)
		{
			SendMinimapWarning(MinimapWarningType.Reinforcement, actualReinforcementUnits[0].ServerPosition);
			actualReinforcementUnits.Clear();
		}
		if (chatterCode == "ge08_cmdr19")
		{
			//show the location of the supplies on the radar
			SendMinimapWarning(MinimapWarningType.POI, "L_plusSuppliesWarning_1");
			SendMinimapWarning(MinimapWarningType.POI, "L_plusSuppliesWarning_2");
			SendMinimapWarning(MinimapWarningType.POI, "L_plusSuppliesWarning_3");
		}
		//lost observation house, defeat
		if(chatterCode == "ge08_cmdr25")
		{
			Defeat();
		}
	}
}
