/*
 * Scripts an automated run of this mission for player 1: each time an objective is created, the
 * name of its logic type picks a phase, and that phase orders unit lists to attack-move to named
 * locations. OnServerStart creates the unit lists, and the SU05_Obj1 phase fills them from the
 * starting group five seconds after unloading its transports. Later phases and the completion
 * callbacks of earlier moves read the same lists, so the SU05_Obj1 phase has to run first. Bridge
 * deployment is a queued test command whose completion delegate starts the next chain of moves.
 */
using System.Collections.Generic;
using System.Linq;

public class SU05Test : MissionTest
{
	/// <summary>
	/// Combat vehicles from the starting core group that match only the first of the three leading
	/// flags passed to GetCombatVehiclesFromList.
	/// </summary>
	[ObjectiveVariable("obj1")]
	[ObjectiveVariable("obj1_1")]
	[ObjectiveVariable("obj2b_2")]
	[ObjectiveVariable("obj2_1")]
	[ObjectiveVariable("obj3b_1")]
	[ObjectiveVariable("obj4")]
	private List<ServerUnit> player1CombatVehicles;

	[ObjectiveVariable("obj1")]
	[ObjectiveVariable("obj2b_2")]
	[ObjectiveVariable("obj3b_1")]
	[ObjectiveVariable("obj4")]
	private List<ServerUnit> player1Infantry;

	[ObjectiveVariable("obj1")]
	[ObjectiveVariable("obj1_1")]
	[ObjectiveVariable("obj2_1")]
	[ObjectiveVariable("obj3b_1")]
	[ObjectiveVariable("obj4")]
	private List<ServerUnit> player1Support;

	[ObjectiveVariable("obj1")]
	[ObjectiveVariable("obj1_1")]
	[ObjectiveVariable("obj2_1")]
	[ObjectiveVariable("obj3b_1")]
	[ObjectiveVariable("obj4")]
	private List<ServerUnit> player1Artillery;

	[ObjectiveVariable("obj2b_2")]
	[ObjectiveVariable("obj3")]
	[ObjectiveVariable("obj3b_1")]
	[ObjectiveVariable("obj4")]
	private List<ServerUnit> player1CombatVehicles2;

	[ObjectiveVariable("obj3b_1")]
	[ObjectiveVariable("obj4")]
	private List<ServerUnit> player1Reinf1;

	[ObjectiveVariable("obj4")]
	private List<ServerUnit> player1Reinf2;

	/// <summary>
	/// Starts false by field default; GrenadeTargetIfNeeded clears it after any throw, and a
	/// ten-second DelayCall sets it back to true.
	/// </summary>
	private bool grenadesCanBeThrown;

	private enum ObjectiveState
	{
		Start = 0,
		Objective1 = 1,
		Objective2 = 2,
		Objective3 = 3,
		Objective4 = 4
	}

	/// <summary>
	/// The lists must exist before any phase or callback calls AddRange on them. The SU05_Obj3b and
	/// SU05_Obj4 phases later replace player1Reinf1 and player1Reinf2 with the unit lists of their
	/// groups.
	/// </summary>
	protected override void OnServerStart()
	{
		player1Infantry = new List<ServerUnit>();
		player1CombatVehicles = new List<ServerUnit>();
		player1CombatVehicles2 = new List<ServerUnit>();
		player1Support = new List<ServerUnit>();
		player1Artillery = new List<ServerUnit>();
		player1Reinf1 = new List<ServerUnit>();
		player1Reinf2 = new List<ServerUnit>();
	}

	protected override void OnServerUpdate()
	{
		if (MonoBehaviourSingleton<GameLogic>.instance.frameCount % 20 == 0)
		{
		}
	}

	[ObjectiveVariableSubscribe("mission")]
	internal override void OnObjectiveCreated(Objective obj)
	{
		// Type.ToString gives the namespace-qualified name, so each check below matches only a
		// class by exactly that name. The checks are independent ifs, and one name can match at
		// most one of them.
		string text = obj.objectiveLogic.GetType().ToString();
		if (text == "SU05_Obj1")
		{
			List<ServerUnit> startingUnits = GetUnitGroup("G_player1_Core").units;
			List<ServerUnit> list = new List<ServerUnit>();
			// Passengers are unloaded from the transports first. The sorting and all moves wait in
			// the DelayCall below until five seconds after these unload orders.
			list.AddRange(GetTransportsFromList(startingUnits));
			using (List<ServerUnit>.Enumerator enumerator = list.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ServerUnit current = enumerator.Current;
					current.crewManager.UnloadPassengers(null);
				}
			}
			DelayCall(5f, delegate
			{
				player1Infantry.AddRange(GetInfantryFromList(startingUnits));
				// The three calls that build lists differ only in which of the first three flags
				// is true: (true,false,false) for player1CombatVehicles, (false,true,false) for
				// player1CombatVehicles2, and (false,false,true) for player1Artillery.
				player1CombatVehicles.AddRange(GetCombatVehiclesFromList(startingUnits, true, false, false, true, false, false));
				player1Support.AddRange(GetSupportFromList(startingUnits, true, true, false));
				player1CombatVehicles2.AddRange(GetCombatVehiclesFromList(startingUnits, false, true, false, true, false, false));
				player1Artillery.AddRange(GetCombatVehiclesFromList(startingUnits, false, false, true, true, false, false));
				AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autotest_GatherTank1").position, false, null, null, 0f);
				AttackMoveToPoint(player1CombatVehicles2, GetLocation("L_autotest_GatherInfantry1").position, false, null, null, 0f);
				AttackMoveToPoint(player1Artillery, GetLocation("L_autotest_GatherArty1").position, false, null, null, 0f);
				// Only the infantry move has a completion callback, so the first bridge is
				// deployed once this move completes, whatever the other groups are doing.
				AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_GatherInfantry1").position, false, null, BuldBridgeAndAssaultFirstTown, 0f);
			});
		}
		if (text == "SU05_Obj2b")
		{
			AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_GatherInfantry3").position, false, null, null, 0f);
			AttackMoveToPoint(player1CombatVehicles2, GetLocation("L_autotest_GatherInfantry3").position, false, null, null, 0f);
			AttackMoveToPoint(player1CombatVehicles, GetLocation("L_Clearing_Flavour").position, false, null, null, 0f);
			AttackMoveToPoint(player1Artillery, GetLocation("L_autotest_GatherArty2").position, false, null, null, 0f);
			// The second bridge chain hangs off the support group's move, which also passes 5f
			// where the other moves here pass 0f.
			AttackMoveToPoint(player1Support, GetLocation("L_autotest_GatherSupport1").position, false, null, BuildSecondBridgeCaptureTown, 5f);
		}
		if (text == "SU05_Obj3b")
		{
			// From here on the field refers to the list from GetUnitGroup, not the empty one made
			// in OnServerStart.
			player1Reinf1 = GetUnitGroup("G_p1_Reinf_Obj3").units;
			List<ServerUnit> list2 = new List<ServerUnit>();
			// All four leading flags are true, so this one call covers the vehicle kinds that the
			// SU05_Obj1 phase split across three lists.
			list2.AddRange(GetCombatVehiclesFromList(player1Reinf1, true, true, true, true, false, false));
			using (List<ServerUnit>.Enumerator enumerator2 = list2.GetEnumerator())
			{
				while (enumerator2.MoveNext())
				{
					ServerUnit current2 = enumerator2.Current;
					current2.crewManager.UnloadPassengers(null);
				}
			}
			DelayCall(2f, delegate
			{
				player1Infantry.AddRange(GetInfantryFromList(player1Reinf1));
			});
			// Three chained legs: L_obj3b_1, then L_autotest_AssaultInfantry3, then
			// L_autotest_AssaultInfantry4. Each leg starts only when the one before it completes.
			AttackMoveToPoint(player1Infantry, GetLocation("L_obj3b_1").position, false, null, delegate
			{
				AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_AssaultInfantry3").position, false, null, delegate
				{
					AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_AssaultInfantry4").position, false, null, null, 0f);
				}, 0f);
			}, 0f);
			AttackMoveToPoint(player1CombatVehicles2, GetLocation("L_obj3b_1").position, false, null, null, 0f);
			AttackMoveToPoint(player1CombatVehicles, GetLocation("L_obj3b_1").position, false, null, null, 0f);
			AttackMoveToPoint(player1Artillery, GetLocation("L_obj3b_1").position, false, null, null, 0f);
			AttackMoveToPoint(player1Reinf1, GetLocation("L_obj3b_1").position, false, null, null, 0f);
		}
		if (text == "SU05_Obj4")
		{
			player1Reinf2 = GetUnitGroup("G_p1_Reinf_Obj3b").units;
			List<ServerUnit> list3 = new List<ServerUnit>();
			list3.AddRange(GetCombatVehiclesFromList(player1Reinf2, true, true, true, true, false, false));
			using (List<ServerUnit>.Enumerator enumerator3 = list3.GetEnumerator())
			{
				while (enumerator3.MoveNext())
				{
					ServerUnit current3 = enumerator3.Current;
					current3.crewManager.UnloadPassengers(null);
				}
			}
			// Six lists converge on L_obj4; player1Support is not among them.
			AttackMoveToPoint(player1Infantry, GetLocation("L_obj4").position, false, null, null, 0f);
			AttackMoveToPoint(player1CombatVehicles2, GetLocation("L_obj4").position, false, null, null, 0f);
			AttackMoveToPoint(player1CombatVehicles, GetLocation("L_obj4").position, false, null, null, 0f);
			AttackMoveToPoint(player1Artillery, GetLocation("L_obj4").position, false, null, null, 0f);
			AttackMoveToPoint(player1Reinf1, GetLocation("L_obj4").position, false, null, null, 0f);
			AttackMoveToPoint(player1Reinf2, GetLocation("L_obj4").position, false, null, null, 0f);
		}
	}

	/// <summary>
	/// The DeployBridge command is given to SU_repair with Pontoon1_End as its target. The
	/// completion delegate is attached before AddTestCommand, so the assault chain starts only when
	/// the bridge command completes. The chain sends support back to L_starter, moves infantry and
	/// player1CombatVehicles2 through GatherInfantry2, AssaultInfantry1 and AssaultInfantry2, and
	/// sends player1CombatVehicles via L_obj1_1 to L_obj2_1.
	/// </summary>
	private void BuldBridgeAndAssaultFirstTown(UnitGroup unitGroup)
	{
		UnitCommand unitCommand = new UnitCommand(UnitCommandType.DeployBridge);
		ServerUnit unitByName = new ServerUnit();
		unitByName = GetUnitByName("SU_repair");
		unitCommand.CompletionDelegate = delegate(ServerUnit executor, UnitCommand command)
		{
			AttackMoveToPoint(player1Support, GetLocation("L_starter").position, false, null, delegate
			{
				AttackMoveToPoint(player1CombatVehicles2, GetLocation("L_autotest_GatherInfantry2").position, false, null, null, 0f);
				AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_GatherInfantry2").position, false, null, delegate
				{
					AttackMoveToPoint(player1CombatVehicles2, GetLocation("L_autotest_AssaultInfantry1").position, false, null, null, 0f);
					AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_AssaultInfantry1").position, false, null, null, 0f);
					AttackMoveToPoint(player1Artillery, GetLocation("L_autotest_AssaultArty1").position, false, null, null, 0f);
					AttackMoveToPoint(player1CombatVehicles, GetLocation("L_obj1_1").position, false, null, delegate
					{
						AttackMoveToPoint(player1CombatVehicles2, GetLocation("L_autotest_AssaultInfantry2").position, false, null, null, 0f);
						AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_AssaultInfantry2").position, false, null, null, 0f);
						AttackMoveToPoint(player1Artillery, GetLocation("L_autotest_AssaultArty2").position, false, null, null, 0f);
						AttackMoveToPoint(player1CombatVehicles, GetLocation("L_obj2_1").position, false, null, delegate
						{
							DelayCall(15f, delegate
							{
							});
						}, 0f);
					}, 5f);
				}, 5f);
			}, 5f);
		};
		unitCommand.targetUnit = GetUnitByName("Pontoon1_End");
		AddTestCommand(unitByName, unitCommand, false);
	}

	/// <summary>
	/// Follows the same pattern with Pontoon2_End. Once the bridge is done and support reaches
	/// GatherSupport1, infantry head for L_obj2b_2 and the other groups move three seconds later.
	/// When player1CombatVehicles arrive, infantry go on to GatherInfantry4 and support follows to
	/// L_obj2b_2.
	/// </summary>
	private void BuildSecondBridgeCaptureTown(UnitGroup unitGroup)
	{
		UnitCommand unitCommand = new UnitCommand(UnitCommandType.DeployBridge);
		ServerUnit unitByName = new ServerUnit();
		unitByName = GetUnitByName("SU_repair");
		unitCommand.CompletionDelegate = delegate(ServerUnit executor, UnitCommand command)
		{
			AttackMoveToPoint(player1Support, GetLocation("L_autotest_GatherSupport1").position, false, null, delegate
			{
				AttackMoveToPoint(player1Infantry, GetLocation("L_obj2b_2").position, false, null, null, 0f);
				DelayCall(3f, delegate
				{
					AttackMoveToPoint(player1CombatVehicles2, GetLocation("L_autotest_AssaultTank1").position, false, null, null, 0f);
					AttackMoveToPoint(player1Artillery, GetLocation("L_autotest_AssaultArty3").position, false, null, null, 0f);
					AttackMoveToPoint(player1CombatVehicles, GetLocation("L_obj2b_2").position, false, null, delegate
					{
						AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_GatherInfantry4").position, false, null, delegate
						{
							AttackMoveToPoint(player1Infantry, GetLocation("L_autotest_GatherInfantry4").position, false, null, null, 0f);
						}, 5f);
						AttackMoveToPoint(player1Support, GetLocation("L_obj2b_2").position, false, null, null, 0f);
					}, 0f);
				});
			}, 5f);
		};
		unitCommand.targetUnit = GetUnitByName("Pontoon2_End");
		AddTestCommand(unitByName, unitCommand, false);
	}

	/// <summary>
	/// Returns a new list of the units whose prototype subtype is SPAntiTank and leaves the input
	/// unchanged; an empty input gives an empty list.
	/// </summary>
	protected List<ServerUnit> GetSPATFromList(List<ServerUnit> units)
	{
		return units.Where((ServerUnit u) => u.prototype.subtype == Subtype.SPAntiTank).ToList();
	}

	/// <summary>
	/// Returns at once while the cooldown flag is down, or when player 1 has neither the
	/// HandGrenade nor the ATEquipments skill. The target must be non-null, alive, visible to
	/// player 1 and an enemy; if not, nothing is issued and the flag is left unchanged.
	/// </summary>
	private void GrenadeTargetIfNeeded(List<ServerUnit> squad, ServerUnit targetUnit)
	{
		if (!grenadesCanBeThrown)
		{
			return;
		}
		if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade) && !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.ATEquipments))
		{
			return;
		}
		int num = 0;
		if (targetUnit != null && targetUnit.IsAlive() && targetUnit.IsVisible(PlayerId.Player1) && targetUnit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
		{
			using (List<ServerUnit>.Enumerator enumerator = squad.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ServerUnit current = enumerator.Current;
					if (current.state.resources.grenade > 0 || current.state.resources.grenadeAT > 0)
					{
						// Anti-tank grenades take priority: grenade 2 with grenadeAT 0 gives
						// AttackUnitWithGrenade, while grenadeAT 1 gives AttackUnitWithGrenadeAT
						// whatever the grenade count.
						UnitCommand unitCommand = ((current.state.resources.grenadeAT <= 0) ? new UnitCommand(UnitCommandType.AttackUnitWithGrenade) : new UnitCommand(UnitCommandType.AttackUnitWithGrenadeAT));
						unitCommand.targetUnit = targetUnit;
						AddTestCommand(current, unitCommand, false);
						num++;
						// At most ten throws are issued per call; in a squad of twelve armed
						// members, the last two get no order.
						if (num == 10)
						{
							break;
						}
					}
				}
			}
		}
		// Any throw starts a ten-second cooldown during which later calls return at the first
		// check.
		if (num > 0)
		{
			grenadesCanBeThrown = false;
			DelayCall(10f, delegate
			{
				grenadesCanBeThrown = true;
			});
		}
	}
}
