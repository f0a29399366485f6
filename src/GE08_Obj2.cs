/*
 * Second objective. On start it raises level limits, makes the remaining Obj1 groups surrender
 * except minefields, reveals the Obj2, Obj4 and SideHill groups and starts the first reinforcement
 * convoy. Obj2 groups with def in their name are the village defenders, and wiping all of them out
 * ends the objective. Groups with Middle are the counterattack groups, whose loss only triggers a
 * comment line. Player1 armor reaching L_Obj2_MiddleTarget sends the middle groups in under smoke,
 * and when cmdr22 finishes it creates GE08_Obj3 and removes itself.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

[System.Serializable]
public class GE08_Obj2 : ObjectiveLogic
{
	Marker Obj3;
	List<UnitGroup> counterAttackGroups;
	List<UnitGroup> villageDefenders;
	public override void OnStart()
	{
		counterAttackGroups = new List<UnitGroup>();
		villageDefenders = new List<UnitGroup>();
		//since now the player has access to new drops
		IncreaseLevelLimits();

		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			//remaining objective 1 groups surrender
			if (group.isWipedOut == false && group.GetActiveUnitCount() > 0)
			{
				if (group.name.Contains("Obj1"))
				{
					if (group.name.Contains("mine"))
					{
						//minefields stay
						continue;
					}
					else
					{
						// Dumb groups are switched to Freelancer first; all others surrender with
						// their type as it is.
						if (group.type == UnitGroup.UnitGroupType.Dumb)
						{
							//set group type so that they surrender
							ChangeUnitGroupType(group.name, UnitGroup.UnitGroupType.Freelancer);
						}
						group.Surrender();
					}
				}
			}
		}

		//show the groups for the next objectives
		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			if (group.isWipedOut == false && group.GetActiveUnitCount() > 0)
			{
				if (group.name.Contains("Obj2"))
				{
					group.ShowUnitGroup();
					// Both lists take only groups that are active at this moment, and a name with
					// both def and Middle lands in both. If no def group is active, the list
					// starts empty and the success branch in OnUnitGroupWipedOut is never reached.
					if(group.name.Contains("def"))
					{
						villageDefenders.Add(group);
					}
					if (group.name.Contains("Middle"))
					{
						counterAttackGroups.Add(group);
					}
				}
				else if (group.name.Contains("Obj4"))
				{
					group.ShowUnitGroup();
				}
				// This is a separate if, outside the else-if chain, so any active SideHill group
				// without Obj2 in its name is shown, Obj4 ones included.
				if (!group.name.Contains("Obj2") && group.name.Contains("SideHill"))
				{
					group.ShowUnitGroup();
				}
			}
		}

		Obj3 = this.objective.AddMarker("L_SuppliesNorth_Village", MarkerType.Attack, MarkerSize.Large);
		//show reinforcement convoy for right side
		GetUnitGroup("G_reinforcementConvoy_1").ShowUnitGroup();
		StartConvoyOnPath("G_reinforcementConvoy_1", "P_Reinforcement_1", MoveMode.EdgeWalk, ConvoyOptions.None);
	}
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Only Player1 armor in a unit group counts. The location is disabled inside, so the
		// counterattack and the smoke are ordered once, and each smoke rifle is skipped if
		// missing.
		if (unit.unitGroup && unit.state.player == PlayerId.Player1 && unit.GetUnitType() == UnitType.Armor && locationName == "L_Obj2_MiddleTarget")
		{
			//middle village groups counterattack when armor arrives
			AttackMoveToLocation("G_Obj2_Middle", "L_Obj2_MiddleTarget");
			AttackMoveToLocation("G_Obj2_Middle_2", "L_Obj2_MiddleTarget");
			MissionChatter(Portrait.GE_Commander, "ge08_cmdr18");
			DisableLocation(locationName);
			//smoke cover for the counterattack
			ServerUnit unit2 = GetUnitGroup("G_Obj2_smoke").GetUnitByName("US_rifle_1");
			if(unit2 != null)
			{
				unit2.ExecuteCommand(new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade, GetLocation("L_Obj2_SmokeTarget_2").position, 0f), true);
			}
			unit2 = GetUnitGroup("G_Obj2_smoke").GetUnitByName("US_rifle_2");
			if (unit2 != null)
			{
				unit2.ExecuteCommand(new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade, GetLocation("L_Obj2_SmokeTarget_1").position, 0f), true);
			}
		}
	}
	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if(villageDefenders.Contains(unitGroup))
		{
			villageDefenders.Remove(unitGroup);
			if(villageDefenders.Count == 0)
			{
				MissionChatter(Portrait.GE_Commander, "ge08_cmdr22");
				SetObjectiveSuccess();
				Obj3.Destroy();
			}
		}
		if (counterAttackGroups.Contains(unitGroup))
		{
			counterAttackGroups.Remove(unitGroup);
			if (counterAttackGroups.Count == 0)
			{
				MissionChatter(Portrait.GE_Commander, "cmd_generic04");
			}
		}
	}
	public override void OnChatterEnded()
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;
		if (chatterCode == "ge08_cmdr22")
		{
			this.CreateObjective<GE08_Obj3>("ge08_obj03");
			Obj3.Destroy();
			DestroyObjective();
		}
	}
	public override void OnSkipObjective()
	{
		// Sets hp to 0 on every unit of every Obj2 group that is still active.
		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			if (group.isWipedOut == false && group.GetActiveUnitCount() > 0)
			{
				if (group.name.Contains("Obj2"))
				{
					foreach (ServerUnit unit in group.units)
					{
						unit.state.hp = 0;
					}
				}
			}
		}
	}
}
