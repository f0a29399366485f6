/*
 * Runs the third objective at the second airport and prepares the fourth. It reveals hostile obj3
 * and obj4 groups, keeps most obj4 cave groups untargetable, creates three markers, and lands a
 * reinforcement group from a large boat. Two commander lines play, the second after 10 seconds.
 * When that second line ends, the fourth objective is created 2 seconds later while this one is
 * still active. The objective completes once the marker dictionary is empty.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

[Serializable]
public class Addon2_US05_IwoJima_Obj3 : ObjectiveLogic
{
	private Addon2_US05_IwoJima m;
	private Dictionary<List<UnitGroup>, Marker> objectiveMarkers = new Dictionary<List<UnitGroup>, Marker>();

	public override void OnStart()
	{
		m = (Addon2_US05_IwoJima)Mission.instance;
		m.thirdObjective = this.objective;

		IncreaseLevelLimits();
		AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);

		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true) <= 0)
				continue;

			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;

			if (unitGroup.name.Contains("obj3"))
			{
				unitGroup.ShowUnitGroup(true);
			}
			else if (unitGroup.name.Contains("obj4"))
			{
				unitGroup.ShowUnitGroup(true);

				// Cave groups without _TE stay untargetable until the fourth objective's entrance
				// triggers turn targeting back on.
				if (unitGroup.name.Contains("Cave") && !unitGroup.name.Contains("_TE"))
					unitGroup.EnableTargeting(false);
			}
		}

		GetUnitGroup("G_obj3_HiddenReserveCaves").ShowUnitGroup(true);

		m.CreateObjectiveMarker(objectiveMarkers, objective, "Airport#2_Marker1");
		m.CreateObjectiveMarker(objectiveMarkers, objective, "Airport#2_Marker2");
		m.CreateObjectiveMarker(objectiveMarkers, objective, "Airport#2_Marker3");

		DelayCall(10.0f, delegate
		{
			MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr10", 0.0f, 2.0f);
		});

		// This line plays right away. The delayed cmdr10 line is the one OnChatterEnded waits for.
		MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr09", 0.0f, 2.0f);

		// reinforcements
		UnitGroup reinforcement = GetUnitGroup("G_player1_Reinforcement_2");
		reinforcement.ShowUnitGroup(true);
		m.thirdObjectiveBigBoat.SetActive(true);

		// The group is carried as Player3 and handed to Player1 only in the completion delegate,
		// after delivery. The cmd_reinf line played there then triggers the minimap warning in
		// OnChatterEnded.
		CallLandingCraft(m.thirdObjectiveBigBoat, "P_LSM201_Reinforcement_2_In", string.Empty, string.Empty, PlayerId.Player3, reinforcement.units, Player.DeliveryFlags.FullSpeed, null, delegate(ServerUnit _, UnitCommand command)
		{
			SetPlayerForUnitGroup(reinforcement, PlayerId.Player1);
			MissionChatter(Portrait.USMC_Commander, "cmd_reinf", 0.0f, 2.0f);
		});
	}
	
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) 
	{
		if (unit.state.player != PlayerId.Player1)
			return;

		// Aircraft passing over the trigger do not start the charge.
		if (unit.GetUnitType() == UnitType.Aircraft)
			return;

		if (locationName == "L_obj3_BanzaiTrigger")
		{
			DisableLocation("L_obj3_BanzaiTrigger");

			m.EnableBanzaiChargeForUnitGroup("G_obj3_Airport#2_Banzai");
			// The banzai group attack-moves to the trigger location itself.
			AttackMoveToLocation("G_obj3_Airport#2_Banzai", "L_obj3_BanzaiTrigger");
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		m.HandleWipedUnitGroup(objectiveMarkers, unitGroup);

		if (objectiveMarkers.Count <= 0)
			m.OnObjectiveCompleted(this.objective);
	}

	public override void OnChatterEnded() 
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

		if (chatterCode == "a2_us05_cmdr10")
		{
			DelayCall(2.0f, delegate
			{
				// The fourth objective is started from chatter, not from completion, so the two
				// objectives run at the same time.
				CreateObjective<Addon2_US05_IwoJima_Obj4>("a2_us05_obj4");
			});
		}
		else if (chatterCode == "cmd_reinf")
		{
			SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_Reinforcement_2").units));
		}
	}

	public override void OnSkipObjective()
	{
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true) <= 0)
				continue;

			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;

			if (unitGroup.name.Contains("obj3"))
				MissionHelper.WipeUnitGroup(unitGroup);
		}
	}
}
