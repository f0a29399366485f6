/*
 * Runs an automated playthrough of a mission, driven entirely by engine callbacks. Once the first
 * objective's logic is created, each player reinforcement group is unloaded and sorted into four
 * shared control groups. Each attack stage is a chain of move or attack-move orders, where every
 * completion callback issues the next order. Marker-destruction events, matched by location, set
 * per-marker flags and schedule the next stage. The flags let a stage skip its final infantry
 * search when its marker is already gone.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon3_SU03_Mannerheim_MissionTest : MissionTest {
	/// <summary>
	/// Shared control groups that accumulate units across every arriving group. Attack stages read
	/// their current unit lists when each order is issued.
	/// </summary>
	private MissionTest.TestControlGroup player1AllInfantry;
	private MissionTest.TestControlGroup player1AllCombatVehicles;
	private MissionTest.TestControlGroup player1AllSupply;
	private MissionTest.TestControlGroup player1All;
	/// <summary>
	/// Defaults to Start, the enum's zero value, so arriving groups are ignored until
	/// OnObjectiveCreated sees the first objective.
	/// </summary>
	private Addon3_SU03_Mannerheim_MissionTest.ObjectiveState objState;
	/// <summary>
	/// Assigned from outside this class and handed to AddGrenadeTargetPrototype as the vehicle
	/// types grenadiers should target.
	/// </summary>
	public UnitPrototype fin_t34_85;
	public UnitPrototype fin_kv1;
	public UnitPrototype fin_pzivj;
	public UnitPrototype fin_isu152;
	/// <summary>
	/// Counts arrivals of the G_player1_Core and G_player1_Other groups; the shared setup and first
	/// attack start only when it equals 2.
	/// </summary>
	private int obj1PlayerGroupsReceived;
	/// <summary>
	/// Each flag is set by OnMarkerDestroyed and checked at the end of the matching stage to decide
	/// whether infantry still search that location.
	/// </summary>
	private bool obj1FirstMarkerDestroyed;
	private bool obj1SecondMarkerDestroyed;
	private bool obj1ThirdMarkerDestroyed;
	private bool obj1FourthMarkerDestroyed;
	private bool obj1FithMarkerDestroyed;
	private bool obj1SixthMarkerDestroyed;
	private bool obj1SeventhMarkerDestroyed;
	private bool obj2TrainStationMarkerDestroyed;
	/// <summary>
	/// Used both as DelayCall delays and as the trailing argument of the move orders, alongside
	/// waitShort.
	/// </summary>
	private float waitLong = 60f;

	private float waitShort = 10f;

	/// <summary>
	/// Routes units from one list into whichever groups are non-null. player1All gets the support,
	/// combat-vehicle and infantry selections in turn, so it holds the union of what the other
	/// three receive. For example, a group with two tanks, one supply truck and ten soldiers adds
	/// 13 entries to player1All. Any group passed as null is left untouched.
	/// </summary>
	private void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, MissionTest.TestControlGroup infantryGroup = null, MissionTest.TestControlGroup combatVehicleGroup = null, MissionTest.TestControlGroup supplyGroup = null, MissionTest.TestControlGroup allCombatGroup = null) {
		if (infantryGroup != null) {
			infantryGroup.AddUnits(this.GetInfantryFromList(reinforcementUnits));
		}
		if (combatVehicleGroup != null) {
			combatVehicleGroup.AddUnits(this.GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
		}
		if (supplyGroup != null) {
			supplyGroup.AddUnits(this.GetSupportFromList(reinforcementUnits, true, false, false));
		}
		if (allCombatGroup != null) {
			allCombatGroup.AddUnits(this.GetSupportFromList(reinforcementUnits, true, false, false));
			allCombatGroup.AddUnits(this.GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
			allCombatGroup.AddUnits(this.GetInfantryFromList(reinforcementUnits));
		}
	}

	/// <summary>
	/// Creates the four groups once at server start; OnUnitGroupReceivedForPlayer and every attack
	/// stage dereference them without null checks.
	/// </summary>
	protected override void OnServerStart() {
		this.player1AllInfantry = base.CreateTestControlGroup();
		this.player1AllCombatVehicles = base.CreateTestControlGroup();
		this.player1AllSupply = base.CreateTestControlGroup();
		this.player1All = base.CreateTestControlGroup();
	}

	internal override void OnObjectiveCreated(Objective obj) {
		// Matches the objective by its runtime type name string, so the literal must equal the
		// logic class's full name exactly.
		string text = obj.objectiveLogic.GetType().ToString();
		if (text == "Addon3_SU03_Mannerheim_OBJ1") {
			this.objState = Addon3_SU03_Mannerheim_MissionTest.ObjectiveState.Objective_1;
		}
	}

	/// <summary>
	/// Every group arriving in Objective_1 gets its passengers unloaded first, then its transport
	/// crews one DelayCall later, then name-based handling one more DelayCall after that. Groups
	/// with names not listed below are unloaded but never sorted or ordered.
	/// </summary>
	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup) {
		if (this.objState == Addon3_SU03_Mannerheim_MissionTest.ObjectiveState.Objective_1) {
			this.UnloadPassengers(reinforcementGroup.units, false);
			base.DelayCall(1f, delegate() {
				this.UnloadCrewFromTransporters(reinforcementGroup.units, false);
				base.DelayCall(1f, delegate() {
					// Core and Other share one branch. Each is sorted on arrival, but buffs,
					// supply and the first attack wait for the second of the two.
					if (reinforcementGroup.name == "G_player1_Core" || reinforcementGroup.name == "G_player1_Other") {
						this.SeparateUnitsToControlGroups(reinforcementGroup.units, this.player1AllInfantry, this.player1AllCombatVehicles, this.player1AllSupply, this.player1All);
						this.obj1PlayerGroupsReceived++;
						// The check is == rather than >=, so a third Core or Other arrival sorts
						// its units but does not rerun setup or restart the first attack.
						if (this.obj1PlayerGroupsReceived == 2) {
							this.AddMedkitUsers(this.player1AllInfantry.units);
							// Grenade target types are registered once here; later reinforcements
							// only add grenadiers and medkit users.
							base.AddGrenadeTargetPrototype(new List<UnitPrototype>
							{
								this.fin_isu152,
								this.fin_pzivj,
								this.fin_t34_85,
								this.fin_kv1
							});
							this.AddGrenadiers(this.player1AllInfantry.units);
							this.OpenHatches(this.player1AllCombatVehicles.units);
							// Supply runs from the supply group to the combat vehicles, using the
							// same fraction arguments at all three call sites.
							this.StartSupplyOperation(this.player1AllCombatVehicles.units, this.player1AllSupply.units, true, true, 0.2f, 0.8f, 0.4f, 0.8f, null);
							this.StartAttackOnFirstPoint();
						}
					} else if (reinforcementGroup.name == "G_player1_Reinforcement_1") {
						// Reinforcement 1 is sorted only after it reaches its staging point. The
						// third stage then starts waitLong later, whatever the state of the first
						// two markers.
						this.MoveToPointWithFormation(reinforcementGroup.units, base.GetLocation("L_Autotest_Moveto_24"), 6, false, null, delegate(UnitGroup a) {
							this.SeparateUnitsToControlGroups(reinforcementGroup.units, this.player1AllInfantry, this.player1AllCombatVehicles, this.player1AllSupply, this.player1All);
							this.AddMedkitUsers(this.player1AllInfantry.units);
							this.AddGrenadiers(this.player1AllInfantry.units);
							this.OpenHatches(this.player1AllCombatVehicles.units);
							this.StartSupplyOperation(this.player1AllCombatVehicles.units, this.player1AllSupply.units, true, true, 0.2f, 0.8f, 0.4f, 0.8f, null);
							base.DelayCall(this.waitLong, new Mission.TimeEvent.EndDelegate(this.StartAttackOnThirdPoint));
						}, 20f);
					} else if (reinforcementGroup.name == "G_player1_Reinforcement_2") {
						// Reinforcement 2 stages through two points, the second after the first
						// completes. The sixth stage follows waitLong after sorting.
						this.MoveToPointWithFormation(reinforcementGroup.units, base.GetLocation("L_Autotest_Moveto_20"), 6, false, null, delegate(UnitGroup a) {
							this.MoveToPointWithFormation(reinforcementGroup.units, base.GetLocation("L_Autotest_Moveto_12"), 6, false, null, delegate(UnitGroup b) {
								this.SeparateUnitsToControlGroups(reinforcementGroup.units, this.player1AllInfantry, this.player1AllCombatVehicles, this.player1AllSupply, this.player1All);
								this.AddMedkitUsers(this.player1AllInfantry.units);
								this.AddGrenadiers(this.player1AllInfantry.units);
								this.OpenHatches(this.player1AllCombatVehicles.units);
								this.StartSupplyOperation(this.player1AllCombatVehicles.units, this.player1AllSupply.units, true, true, 0.2f, 0.8f, 0.4f, 0.8f, null);
								base.DelayCall(this.waitLong, new Mission.TimeEvent.EndDelegate(this.StartAttackOnSixthPoint));
							}, this.waitShort);
						}, 0f);
					}
				});
			});
		}
	}

	/// <summary>
	/// Five chained attack-moves by all units, each issued from the previous one's completion
	/// callback. Infantry search only if the first marker is still standing at the end. Its
	/// destruction, via OnMarkerDestroyed, leads on to the second stage.
	/// </summary>
	private void StartAttackOnFirstPoint() {
		this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_1"), 6, false, null, delegate(UnitGroup a) {
			this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_31"), 6, false, null, delegate(UnitGroup b) {
				this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_2"), 2, false, null, delegate(UnitGroup c) {
					this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_3"), 4, false, null, delegate(UnitGroup d) {
						this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_4"), 4, false, null, delegate(UnitGroup e) {
							if (!this.obj1FirstMarkerDestroyed) {
								this.SearchOnLocation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_SearchOnLocation_1"));
							}
						}, this.waitShort);
					}, this.waitShort);
				}, this.waitShort);
			}, this.waitShort);
		}, this.waitShort);
	}

	/// <summary>
	/// Started waitLong after the first marker falls. Nothing in OnMarkerDestroyed continues from
	/// the second marker, so this chain ends the line started at the first point.
	/// </summary>
	private void StartAttackOnSecondPoint() {
		this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_23"), 6, false, null, delegate(UnitGroup a) {
			this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_5"), 6, false, null, delegate(UnitGroup b) {
				if (!this.obj1SecondMarkerDestroyed) {
					this.SearchOnLocation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_SearchOnLocation_2"));
				}
			}, this.waitShort);
		}, this.waitLong);
	}

	/// <summary>
	/// After the second waypoint, a recon strike is called and the force splits: infantry
	/// attack-move via Moveto_25 to Moveto_8, while vehicles plainly move to Moveto_8. Only the
	/// vehicles' completion triggers the search.
	/// </summary>
	private void StartAttackOnThirdPoint() {
		this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_6"), 4, false, null, delegate(UnitGroup a) {
			this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_7"), 4, false, null, delegate(UnitGroup b) {
				this.CallAirStrike(AircraftType.Recon, base.GetLocation("L_Autotest_AirStrike_1"));
				this.AttackMoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_25"), 6, false, null, delegate(UnitGroup c) {
					// This order has no callback, so it never gates the next step; the vehicle
					// order below drives the chain.
					this.AttackMoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_8"), 6, false, null, null, 0f);
					this.MoveToPointWithFormation(this.player1AllCombatVehicles.units, base.GetLocation("L_Autotest_Moveto_8"), 4, false, null, delegate(UnitGroup d) {
						if (!this.obj1ThirdMarkerDestroyed) {
							this.SearchOnLocation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_SearchOnLocation_3"));
						}
					}, this.waitShort);
				}, this.waitShort);
			}, this.waitLong);
		}, this.waitShort);
	}

	/// <summary>
	/// Started waitLong after the third marker falls. Its two waypoints end in a search for the
	/// fourth marker.
	/// </summary>
	private void StartAttackOnFourthPoint() {
		this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_9"), 4, false, null, delegate(UnitGroup a) {
			this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_10"), 4, false, null, delegate(UnitGroup b) {
				if (!this.obj1FourthMarkerDestroyed) {
					this.SearchOnLocation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_SearchOnLocation_4"));
				}
			}, this.waitShort);
		}, this.waitLong);
	}

	private void StartAttackOnFithPoint() {
		// Mixes AttackMoveToPoint on a bare position with formation moves. Infantry and vehicles
		// get separate orders to the same or nearby points, and only the vehicle orders carry
		// callbacks that continue the chain.
		this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_12"), 6, false, null, delegate(UnitGroup a) {
			this.MoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_32"), 6, false, null, delegate(UnitGroup b) {
				this.AttackMoveToPoint(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_13").position, false, null, null, 0f);
				this.AttackMoveToPoint(this.player1AllCombatVehicles.units, base.GetLocation("L_Autotest_Moveto_13").position, false, null, delegate(UnitGroup c) {
					this.AttackMoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_27"), 6, false, null, null, 0f);
					this.AttackMoveToPointWithFormation(this.player1AllCombatVehicles.units, base.GetLocation("L_Autotest_Moveto_26"), 6, false, null, delegate(UnitGroup d) {
						// The tactical bomber is called once the vehicles reach Moveto_26, before
						// both branches push on to Moveto_11.
						this.CallAirStrike(AircraftType.TacBomber, base.GetLocation("L_Autotest_AirStrike_2"));
						this.AttackMoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_11"), 6, false, null, null, 0f);
						this.AttackMoveToPointWithFormation(this.player1AllCombatVehicles.units, base.GetLocation("L_Autotest_Moveto_11"), 6, false, null, delegate(UnitGroup e) {
							if (!this.obj1FithMarkerDestroyed) {
								this.SearchOnLocation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_SearchOnLocation_5"));
							}
						}, this.waitShort);
					}, this.waitLong);
				}, this.waitShort);
			}, 0f);
		}, this.waitLong);
	}

	/// <summary>
	/// Triggered only by Reinforcement 2's arrival, independently of marker events. Infantry reach
	/// Moveto_33, then their attack on Moveto_21 waits 15 in a DelayCall. The vehicles leave for
	/// the same point immediately, so the infantry trail them.
	/// </summary>
	private void StartAttackOnSixthPoint() {
		this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_15"), 4, false, null, delegate(UnitGroup a) {
			this.AttackMoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_33"), 6, false, null, delegate(UnitGroup b) {
				base.DelayCall(15f, delegate() {
					this.AttackMoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_21"), 6, false, null, null, 0f);
				});
				this.AttackMoveToPointWithFormation(this.player1AllCombatVehicles.units, base.GetLocation("L_Autotest_Moveto_21"), 4, false, null, delegate(UnitGroup c) {
					// The last two legs send player1All again, regrouping infantry and vehicles
					// before the search.
					this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_22"), 6, false, null, delegate(UnitGroup d) {
						this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_16"), 6, false, null, delegate(UnitGroup e) {
							if (!this.obj1SixthMarkerDestroyed) {
								this.SearchOnLocation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_SearchOnLocation_6"));
							}
						}, this.waitShort);
					}, this.waitLong);
				}, this.waitShort);
			}, 0f);
		}, this.waitLong);
	}

	/// <summary>
	/// Started waitLong after the sixth marker falls. The bomber is called before any unit moves.
	/// Infantry and vehicles head to different points at once, and only the vehicle completion
	/// advances the chain.
	/// </summary>
	private void StartAttackOnSeventhPoint() {
		this.CallAirStrike(AircraftType.TacBomber, base.GetLocation("L_Autotest_AirStrike_3"));
		this.AttackMoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_29"), 6, false, null, null, 0f);
		this.AttackMoveToPointWithFormation(this.player1AllCombatVehicles.units, base.GetLocation("L_Autotest_Moveto_28"), 6, false, null, delegate(UnitGroup a) {
			this.AttackMoveToPointWithFormation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_Moveto_17"), 6, false, null, null, 0f);
			this.AttackMoveToPointWithFormation(this.player1AllCombatVehicles.units, base.GetLocation("L_Autotest_Moveto_17"), 6, false, null, delegate(UnitGroup b) {
				if (!this.obj1SeventhMarkerDestroyed) {
					this.SearchOnLocation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_SearchOnLocation_7"));
				}
			}, this.waitShort);
		}, 0f);
	}

	/// <summary>
	/// Started immediately, with no delay, when the seventh marker falls. After Moveto_18, a recon
	/// strike is called. Fifteen later, three paratrooper drops go out five apart, followed by a
	/// bomber.
	/// </summary>
	private void StartAttackOnTrainStation() {
		this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_18"), 6, false, null, delegate(UnitGroup a) {
			this.CallAirStrike(AircraftType.Recon, base.GetLocation("L_Autotest_AirStrike_4"));
			base.DelayCall(15f, delegate() {
				this.CallAirStrike(AircraftType.ParatrooperPlane, base.GetLocation("L_Autotest_AirStrike_6"));
				base.DelayCall(5f, delegate() {
					this.CallAirStrike(AircraftType.ParatrooperPlane, base.GetLocation("L_Autotest_AirStrike_7"));
					base.DelayCall(5f, delegate() {
						this.CallAirStrike(AircraftType.ParatrooperPlane, base.GetLocation("L_Autotest_AirStrike_8"));
						base.DelayCall(5f, delegate() {
							this.CallAirStrike(AircraftType.TacBomber, base.GetLocation("L_Autotest_AirStrike_5"));
						});
					});
				});
				// Issued in the same callback that schedules the paratrooper chain, so the advance
				// on Moveto_19 starts alongside the drops rather than after them.
				this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_19"), 6, false, null, delegate(UnitGroup e) {
					if (!this.obj2TrainStationMarkerDestroyed) {
						this.SearchOnLocation(this.player1AllInfantry.units, base.GetLocation("L_Autotest_SearchOnLocation_8"));
					}
				}, this.waitLong);
			});
		}, 45f);
	}

	/// <summary>
	/// Tests locations in a fixed order and returns on the first one containing the marker. Markers
	/// outside all eight locations are ignored. Most matches set a flag and schedule the next
	/// stage, usually after waitLong.
	/// </summary>
	internal override void OnMarkerDestroyed(Marker marker) {
		if (base.GetLocation("L_Autotest_SearchOnLocation_1").IsInLocation(marker.position)) {
			this.obj1FirstMarkerDestroyed = true;
			base.DelayCall(this.waitLong, new Mission.TimeEvent.EndDelegate(this.StartAttackOnSecondPoint));
			return;
		}
		if (base.GetLocation("L_Autotest_SearchOnLocation_2").IsInLocation(marker.position)) {
			this.obj1SecondMarkerDestroyed = true;
			// The second marker only sets its flag; no further stage is chained from it.
			return;
		}
		if (base.GetLocation("L_Autotest_SearchOnLocation_3").IsInLocation(marker.position)) {
			this.obj1ThirdMarkerDestroyed = true;
			base.DelayCall(this.waitLong, new Mission.TimeEvent.EndDelegate(this.StartAttackOnFourthPoint));
			return;
		}
		if (base.GetLocation("L_Autotest_SearchOnLocation_4").IsInLocation(marker.position)) {
			this.obj1FourthMarkerDestroyed = true;
			base.DelayCall(this.waitLong, new Mission.TimeEvent.EndDelegate(this.StartAttackOnFithPoint));
			return;
		}
		if (base.GetLocation("L_Autotest_SearchOnLocation_5").IsInLocation(marker.position)) {
			this.obj1FithMarkerDestroyed = true;
			// The fifth marker sends all units onward at once with no further callback. The next
			// stage comes from Reinforcement 2's arrival instead.
			this.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_Autotest_Moveto_30"), 6, false, null, null, 0f);
			return;
		}
		if (base.GetLocation("L_Autotest_SearchOnLocation_6").IsInLocation(marker.position)) {
			this.obj1SixthMarkerDestroyed = true;
			base.DelayCall(this.waitLong, new Mission.TimeEvent.EndDelegate(this.StartAttackOnSeventhPoint));
			return;
		}
		if (base.GetLocation("L_Autotest_SearchOnLocation_7").IsInLocation(marker.position)) {
			this.obj1SeventhMarkerDestroyed = true;
			this.StartAttackOnTrainStation();
			return;
		}
		if (base.GetLocation("L_Autotest_SearchOnLocation_8").IsInLocation(marker.position)) {
			// The train-station marker only records its flag; nothing further is scheduled here.
			this.obj2TrainStationMarkerDestroyed = true;
		}
	}

	/// <summary>
	/// Tracks mission progress. The code here assigns only Objective_1; Start holds until then.
	/// </summary>
	private enum ObjectiveState {
		Start,
		Objective_1,
		Objective_2,
		End
	}
}
