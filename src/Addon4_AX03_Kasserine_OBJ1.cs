/*
 * Runs the first objective of a mission. On start it sorts every unit group whose name contains
 * FaidPass or MaizilaPass into two enemy sets, places one attack marker per set, sets weather and
 * recon support, and unloads and deploys the player's starting core and, later, Italian forces.
 * The first combat involving a set makes its groups tow guns into place and become defenders after
 * ten seconds. Each wiped group leaves its set, an emptied set loses its marker, and when both
 * sets are empty the objective completes. Every handler uses m, which is assigned in OnStart.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

[Serializable]
public class Addon4_AX03_Kasserine_OBJ1 : ObjectiveLogic
{
	/// <summary>
	/// The list passed to UnloadPassengers is later given to the infantry movement order. The
	/// transport group's own move ends by handing it to Player1 and unloading everything standing.
	/// </summary>
	private void TeamToFormation(string unitGroupName, string transportGroupName, string infantryLocationName, string transportLocationName)
	{
		UnitGroup unitGroup = base.GetUnitGroup(unitGroupName);
		UnitGroup transportGroup = base.GetUnitGroup(transportGroupName);
		Location infantryLocation = base.GetLocation(infantryLocationName);
		Location transportLocation = base.GetLocation(transportLocationName);
		List<ServerUnit> infantryUnits = new List<ServerUnit>();
		// Walks from the end, so regrouping a unit out of this list would not skip entries still
		// to visit.
		for (int i = unitGroup.units.Count - 1; i >= 0; i--)
		{
			ServerUnit unit = unitGroup.units[i];
			if (unit.prototype.subtype == Subtype.Transporter)
			{
				unit.crewManager.UnloadPassengers(infantryUnits);
				// Only transporters with no gunners and no slave unit move to the transport group.
				// Armed ones stay in the player's group.
				if (unit.gunners.Length <= 0 && !unit.HasSlaveUnit())
				{
					this.SetUnitGroup(unit, transportGroup);
				}
			}
		}
		// The movement orders are issued one frame after the unloading and regrouping above.
		this.DelayCallNextFrame(delegate()
		{
			this.m.AddCommand("InfantryToFormation", delegate()
			{
				UnitCommand unitCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
				unitCommand.targetPoint = infantryLocation.position;
				unitCommand.direction = infantryLocation.rotation.eulerAngles.y;
				unitCommand.intParam = 4;
				MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(infantryUnits, unitCommand, null, null));
			});
			this.MoveToLocation(transportGroup, transportLocation, MoveMode.Directional, delegate(UnitGroup g)
			{
				this.SetPlayerForUnitGroup(transportGroup, PlayerId.Player1);
				for (int j = transportGroup.units.Count - 1; j >= 0; j--)
				{
					ServerUnit serverUnit = transportGroup.units[j];
					serverUnit.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
				}
			}, 2);
		});
	}

	public override void OnStart()
	{
		Debug.Log(string.Format("{0} objective has been created!", base.objective.objectiveLogic.GetType()));
		// A direct cast, so it throws if the running mission is another type.
		this.m = (Addon4_AX03_Kasserine)MonoBehaviourSingleton<Mission>.instance;
		this.m.firstObjective = base.objective;
		// Matches by substring. A name containing both words goes only to the FaidPass set,
		// because that test comes first.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("FaidPass"))
			{
				this.faidPassGroups.Add(unitGroup);
			}
			else if (unitGroup.name.Contains("MaizilaPass"))
			{
				this.maizilaPassGroups.Add(unitGroup);
			}
		}
		this.m.SetPlayerAirSupport(AircraftType.Recon, 2);
		this.m.ChangeToWeather(0, 180f);
		// The log after 180 seconds appears only if firstObjective is still non-null by then.
		this.DelayCall(180f, delegate()
		{
			if (this.m.firstObjective != null)
			{
				Debug.Log(">>> <color=magenta>CURRENT WEATHER STATE IS: BEFORE-SANDSTORM</color> <<<");
			}
		});
		// Index 0 is FaidPass and index 1 is MaizilaPass. OnUnitGroupWipedOut relies on this
		// order.
		this.objectiveMarkers[0] = base.objective.AddMarker("L_Obj1_FaidPass_Center", MarkerType.Attack, MarkerSize.Large);
		this.objectiveMarkers[1] = base.objective.AddMarker("L_Obj1_MaizilaPass_Center", MarkerType.Attack, MarkerSize.Large);
		this.TeamToFormation("G_player1_Starter_Core", "G_player3_CoreTransporter", "L_Core_InfantryFormation", "L_Obj1_CoreTransport_Loc");
		// After two seconds the core group becomes Player1's, can target, and player defeat is
		// enabled. The Italian group is sent to L_ItalianArmy_Starter, which OnUnitEnteredLocation
		// watches.
		base.StartTimer("DelayCall_HandleCoreGroup", 2f, delegate
		{
			this.SetPlayerForUnitGroup("G_player1_Starter_Core", PlayerId.Player1);
			this.GetUnitGroup("G_player1_Starter_Core").EnableTargeting(true);
			MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
			this.MoveToLocation("G_player1_ItalianArmy_Core", "L_ItalianArmy_Starter", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
		});
		this.DelayCall(10f, delegate()
		{
			this.MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_14", 0f, 2f, MissionVoiceMode.Normal);
		});
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Aircraft never trigger location logic.
		if (unit.GetUnitType() == UnitType.Aircraft)
		{
			return;
		}
		if (unit.unitGroup && unit.unitGroup.name == "G_player1_ItalianArmy_Core" && locationName == "L_ItalianArmy_Starter")
		{
			// On a matching arrival the location is disabled, and a five second timer starts. The
			// timer deploys the Italian group and, two seconds later, gives it to Player1 with a
			// reinforcement warning at its units' center.
			this.DisableLocation(locationName);
			this.StartTimer("DelayCall_HandleItalianGroup", 5f, delegate()
			{
				this.TeamToFormation("G_player1_ItalianArmy_Core", "G_player3_ItalianTransporter", "L_ItalianArmy_InfantryFormation", "L_Obj1_ItalianTransport_Loc");
				this.DelayCall(2f, delegate()
				{
					UnitGroup unitGroup = this.GetUnitGroup("G_player1_ItalianArmy_Core");
					this.SetPlayerForUnitGroup(unitGroup, PlayerId.Player1);
					unitGroup.EnableTargeting(true);
					this.SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(unitGroup.units));
				});
			});
		}
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		// Each branch has a one-shot flag, and the else-if chain lets one event trigger at most
		// one reaction.
		if (!this.maizilaPassGotInCombat && unit.unitGroup && this.maizilaPassGroups.Contains(unit.unitGroup))
		{
			this.HandleMaizilaPassGotInCombat();
		}
		else if (!this.faidPassGotInCombat && unit.unitGroup && this.faidPassGroups.Contains(unit.unitGroup))
		{
			this.HandleFaidPassGotInCombat();
		}
		else if (!this.retreatInfantryGotInCombat && unit.unitGroup && unit.unitGroup.name == "G_obj1_RetreatTo")
		{
			// The flag is set before any other work, so later combat events from this group skip
			// the branch.
			this.retreatInfantryGotInCombat = true;
			Location location = base.GetLocation("L_obj1_SmokeGrenade_3");
			foreach (ServerUnit u in unit.unitGroup.units)
			{
				// Each unit throws smoke toward its own random point around the smoke location.
				this.m.ThrowSmokeGrenade(u, (Vector3)Kite.ServerRandom.PosAround((Kite.Vec2)location.position, 2f, 10f));
			}
			// Five seconds after the smoke, the group is made Freelancer and ordered to retreat.
			this.StartTimer("DelayCall_RetreatInfantry", 5f, delegate()
			{
				this.ChangeUnitGroupType("G_obj1_RetreatTo", UnitGroup.UnitGroupType.Freelancer);
				this.GetUnitGroup("G_obj1_RetreatTo").Retreat();
			});
		}
	}

	private void HandleMaizilaPassGotInCombat()
	{
		this.maizilaPassGotInCombat = true;
		// The groups stay Dumb while guns are towed and the tank backs up. The timer below turns
		// them into Defender.
		this.ChangeUnitGroupType("G_obj1_MaizilaPass_1", UnitGroup.UnitGroupType.Dumb);
		this.ChangeUnitGroupType("G_obj1_MaizilaPass_3", UnitGroup.UnitGroupType.Dumb);
		this.ChangeUnitGroupType("G_obj1_MaizilaPass_4", UnitGroup.UnitGroupType.Dumb);
		// Maizila guns use tow locations 1 to 4; Faid guns use 5 to 8.
		this.m.PushAtgAndFortify(this.GetUnitGroup("G_obj1_MaizilaPass_1").GetUnitByName("FR_75mm_CanonDe75_1"), "L_obj1_TowATG_1");
		this.m.PushAtgAndFortify(this.GetUnitGroup("G_obj1_MaizilaPass_1").GetUnitByName("FR_75mm_CanonDe75_2"), "L_obj1_TowATG_2");
		this.m.PushAtgAndFortify(this.GetUnitGroup("G_obj1_MaizilaPass_3").GetUnitByName("FR_75mm_CanonDe75_1"), "L_obj1_TowATG_3");
		this.m.PushAtgAndFortify(this.GetUnitGroup("G_obj1_MaizilaPass_3").GetUnitByName("FR_75mm_CanonDe75_2"), "L_obj1_TowATG_4");
		this.m.SmokeBackUpAndFortify(this.GetUnitGroup("G_obj1_MaizilaPass_4").GetUnitByName("US_tank_M3Lee_desert_1"), this.GetLocation("L_obj1_BackUpTank_1"), true);
		this.StartTimer("DelayCall_SetUnitGroupToDefender", 10f, delegate()
		{
			this.ChangeUnitGroupType("G_obj1_MaizilaPass_1", UnitGroup.UnitGroupType.Defender);
			this.ChangeUnitGroupType("G_obj1_MaizilaPass_3", UnitGroup.UnitGroupType.Defender);
			this.ChangeUnitGroupType("G_obj1_MaizilaPass_4", UnitGroup.UnitGroupType.Defender);
		});
	}

	private void HandleFaidPassGotInCombat()
	{
		this.faidPassGotInCombat = true;
		// Like the Maizila handler but with two groups, four guns and no tank.
		this.ChangeUnitGroupType("G_obj1_FaidPass_1", UnitGroup.UnitGroupType.Dumb);
		this.ChangeUnitGroupType("G_obj1_FaidPass_4", UnitGroup.UnitGroupType.Dumb);
		this.m.PushAtgAndFortify(this.GetUnitGroup("G_obj1_FaidPass_1").GetUnitByName("FR_75mm_CanonDe75_1"), "L_obj1_TowATG_5");
		this.m.PushAtgAndFortify(this.GetUnitGroup("G_obj1_FaidPass_1").GetUnitByName("FR_75mm_CanonDe75_2"), "L_obj1_TowATG_6");
		this.m.PushAtgAndFortify(this.GetUnitGroup("G_obj1_FaidPass_4").GetUnitByName("FR_75mm_CanonDe75_1"), "L_obj1_TowATG_7");
		this.m.PushAtgAndFortify(this.GetUnitGroup("G_obj1_FaidPass_4").GetUnitByName("FR_75mm_CanonDe75_2"), "L_obj1_TowATG_8");
		this.StartTimer("DelayCall_SetUnitGroupToDefender", 10f, delegate()
		{
			this.ChangeUnitGroupType("G_obj1_FaidPass_1", UnitGroup.UnitGroupType.Defender);
			this.ChangeUnitGroupType("G_obj1_FaidPass_4", UnitGroup.UnitGroupType.Defender);
		});
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		// The Contains check means each group is removed once, so a marker is destroyed and nulled
		// only once.
		if (this.faidPassGroups.Contains(unitGroup))
		{
			this.faidPassGroups.Remove(unitGroup);
			if (this.faidPassGroups.Count <= 0)
			{
				this.objectiveMarkers[0].Destroy();
				this.objectiveMarkers[0] = null;
			}
		}
		else if (this.maizilaPassGroups.Contains(unitGroup))
		{
			this.maizilaPassGroups.Remove(unitGroup);
			if (this.maizilaPassGroups.Count <= 0)
			{
				this.objectiveMarkers[1].Destroy();
				this.objectiveMarkers[1] = null;
			}
		}
		// This runs on every wipe, including groups in neither set.
		if (this.faidPassGroups.Count <= 0 && this.maizilaPassGroups.Count <= 0)
		{
			this.m.OnObjectiveCompleted(base.objective);
		}
	}

	public override void OnSkipObjective()
	{
		// Wipes every enemy group, relative to Player1, that still has active units and whose name
		// contains obj1.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true, false) > 0)
			{
				if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
				{
					if (unitGroup.name.Contains("obj1"))
					{
						MissionHelper.WipeUnitGroup(unitGroup);
					}
				}
			}
		}
		// Stops any running weather blend before switching to weather 0 over five seconds.
		MonoBehaviourSingletonEditMode<WeatherControl>.Instance.StopInterpolating();
		this.m.ChangeToWeather(0, 5f);
	}

	private Addon4_AX03_Kasserine m;

	/// <summary>
	/// Filled in OnStart and shrunk as groups are wiped out. An empty list means that pass is
	/// cleared.
	/// </summary>
	private List<UnitGroup> faidPassGroups = new List<UnitGroup>();

	private List<UnitGroup> maizilaPassGroups = new List<UnitGroup>();

	private Marker[] objectiveMarkers = new Marker[2];

	/// <summary>
	/// One-shot guards, so each pass and the retreat group react to combat only once.
	/// </summary>
	private bool maizilaPassGotInCombat;

	private bool faidPassGotInCombat;

	private bool retreatInfantryGotInCombat;
}
