using UnityEngine;
using Xunit;

namespace Tests
{
	// Support vehicles (repair, supply transfer, medical truck) take a player's order through the command
	// queue; their manager weapon then sends a crew member out to the target while the vehicle stands still.
	public class UnitsSupportTests
	{
		internal static CommandQueue World()
		{
			UnitsKit.World();
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			logic.localPlayer = PlayerId.Player1;
			new GameObject("InGameUI").AddComponent<InGameUI>();
			new GameObject("ClientFireManager").AddComponent<ClientFireManager>();
			// As the engine does after loading the surface asset and the level's prop map.
			MetaGame.instance.surfaceTypes.OnAfterDeserialize();
			var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
			terrain.mapWidth = 200;
			terrain.surfaceMap.propMap = new PropMap();
			terrain.surfaceMap.propMap.Init();
			var cells = terrain.surfaceMap.propMap.propMap;
			for (int i = 0; i < cells.Length; i++)
				cells[i] = new PropGrid();
			return new GameObject("CommandQueue").AddComponent<CommandQueue>();
		}

		// A vehicle model: a body, four wheels and a towing hook.
		static GameObject Model()
		{
			var m = new GameObject("model");
			new GameObject("body").transform.parent = m.transform;
			foreach (var (n, x, z) in new[] { ("wheel_front_1", -1f, 2f), ("wheel_front_2", 1f, 2f), ("wheel_3", -1f, -2f), ("wheel_4", 1f, -2f), ("hook", 0f, -3f) })
			{
				var w = new GameObject(n);
				w.transform.parent = m.transform;
				w.transform.localPosition = new Vector3(x, 0.5f, z);
			}
			return m;
		}

		// A crewed vehicle with one gunner whose weapon is of the given kind, stocked with 100 of each supply.
		internal static UnitPrototype Vehicle(Subtype subtype, GunnerType gunnerType, AmmoType ammo)
		{
			var p = Armed(UnitType.Vehicle, subtype, gunnerType, ammo);
			p.feedback.model = Model();
			p.crewNumber = 2;
			p.driverCrew = 1;
			p.crewType = UnitsKit.Prototype(UnitType.Infantry, subtype: Subtype.TankCrew);
			p.serverModel = new VehicleServerModel();
			p.serverModel.InitModel(p);
			return p;
		}

		internal static UnitPrototype Armed(UnitType type, Subtype subtype, GunnerType gunnerType, AmmoType ammo)
		{
			var p = UnitsKit.Prototype(type, null, subtype);
			var w = UnitsKit.Serialized(ScriptableObject.CreateInstance<WeaponPrototype>());
			w.gunnerType = gunnerType;
			w.projectiles = new[] { UnitsKit.Serialized(new ProjectilePrototype { ammo = ammo, primaryTarget = UnitType.Vehicle | UnitType.Infantry }) };
			p.gunners = new[] { UnitsKit.Serialized(new GunnerInfo { weapon = w, properties = new GunnerProperties { targetingMode = TargetingMode.Passive } }) };
			p.supply.parts = p.supply.ammo = p.supply.fuel = p.supply.medicine = 100;
			return p;
		}

		internal static void Order(CommandQueue queue, UnitCommandType type, ServerUnit unit, ServerUnit target)
		{
			var order = new CommandQueue.Command { commandType = type, targetUnitIdx = target.unitIdx };
			order.unitIndices.Add(unit.unitIdx);
			queue.IssueCommand(order);
			queue.ServerUpdate();
		}

		[Fact]
		public void RepairTruckSendsOneEngineerAndRecallsItWhenTheTargetIsMended()
		{
			var queue = World();
			var truckProto = Vehicle(Subtype.Repair, GunnerType.RepairManager, AmmoType.SupplyParts);
			truckProto.engineerCrewType = Armed(UnitType.Infantry, Subtype.Engineer, GunnerType.Repairkit, AmmoType.SupplyParts);
			var truck = UnitsKit.Create(truckProto, Vector3.zero);
			var tank = UnitsKit.Create(Vehicle(Subtype.MediumTank, GunnerType.DirectFire, AmmoType.AP), new Vector3(5, 0, 0));
			tank.state.trackDamaged = true;

			Order(queue, UnitCommandType.Repair, truck, tank);
			Assert.Equal(UnitCommandType.Repair, truck.primaryGunner.CurrentCommand.CommandType);
			Assert.Same(truck, tank.repairManager);

			truck.ServerUpdate();
			var engineer = Assert.Single(truck.ownedEngineerUnits);
			Assert.Same(truck, engineer.parentSupplyUnit);
			Assert.Equal(UnitCommandType.ExecuteRepair, engineer.currentCommand.commandType);
			Assert.Same(tank, engineer.currentCommand.targetUnit);
			Assert.Same(engineer, tank.usedEngineerSlots[0]);
			Assert.True(truck.primaryGunner.CurrentCommand.supplyProcessed);

			// Later ticks find the engineer already on this target: no second one is made.
			truck.ServerUpdate();
			Assert.Single(truck.ownedEngineerUnits);

			// Mended: the order ends and the engineer is ordered back to its truck.
			tank.state.trackDamaged = false;
			truck.ServerUpdate();
			Assert.Equal(UnitCommandType.ReturnToParentRepairUnit, engineer.currentCommand.commandType);
			Assert.Same(truck, engineer.currentCommand.targetUnit);
			Assert.NotEqual(UnitCommandType.Repair, truck.primaryGunner.CurrentCommand.CommandType);
		}

		// The skirmish AI's support group: a truck freed from one target goes on to the one waiting for it.
		[Fact]
		public void SkirmishRepairTruckGoesOnToTheWaitingTankAndClearsItsMarkWhenDone()
		{
			World();
			var truckProto = Vehicle(Subtype.Repair, GunnerType.RepairManager, AmmoType.SupplyParts);
			truckProto.engineerCrewType = Armed(UnitType.Infantry, Subtype.Engineer, GunnerType.Repairkit, AmmoType.SupplyParts);
			var truck = UnitsKit.Create(truckProto, Vector3.zero);
			var tankProto = Vehicle(Subtype.MediumTank, GunnerType.DirectFire, AmmoType.AP);
			var first = UnitsKit.Create(tankProto, new Vector3(5, 0, 0));
			var second = UnitsKit.Create(tankProto, new Vector3(-5, 0, 0));
			first.state.trackDamaged = second.state.trackDamaged = true;
			var group = new SkirmishSupportGroup(null);
			group.AddSupportUnit(truck);
			var support = group.TryGetSupportUnitInfoByUnit(truck);

			Assert.Same(support, group.FindAssignSupportUnitToTarget(first));
			Assert.Null(group.FindAssignSupportUnitToTarget(second)); // the only truck is busy: the second tank waits

			// The first tank mended: the truck comes back and is sent on to the waiting tank.
			first.state.trackDamaged = false;
			support.ReturnToSupportGroup();
			Assert.Null(first.state.incomingSkirmishSupportUnit);
			Assert.Same(second, support.Target);
			Assert.True(support.IsSupportInProgress);

			// Mended too: the truck's return clears the second tank's mark, so it can be served again later.
			second.state.trackDamaged = false;
			support.ReturnToSupportGroup();
			Assert.Null(second.state.incomingSkirmishSupportUnit);
		}

		[Fact]
		public void SupplyTransferSendsOnlyTheLoaderThatIsNeededAndStopsWhenTheTargetIsFull()
		{
			var queue = World();
			var proto = Vehicle(Subtype.Supply, GunnerType.SupplyTransfer, AmmoType.SupplyAmmo);
			proto.ammoLoaderCrewType = Armed(UnitType.Infantry, Subtype.Engineer, GunnerType.AmmoSupplykit, AmmoType.SupplyAmmo);
			proto.fuelLoaderCrewType = Armed(UnitType.Infantry, Subtype.Engineer, GunnerType.FuelSupplykit, AmmoType.SupplyFuel);
			var truck = UnitsKit.Create(proto, Vector3.zero);
			var depot = UnitsKit.Create(proto, new Vector3(6, 0, 0));
			// Half its ammo gone (50 of 100 to fill), fuel full.
			depot.state.resources.supply.ammo = 0.5f;

			Order(queue, UnitCommandType.TransferSupply, truck, depot);
			truck.ServerUpdate();
			Assert.Empty(truck.ownedFuelSupplyUnits);
			var loader = Assert.Single(truck.ownedAmmoSupplyUnits);
			Assert.Same(truck, loader.parentSupplyUnit);
			Assert.Equal(UnitCommandType.ExecuteAmmoResupply, loader.currentCommand.commandType);
			Assert.Same(depot, loader.currentCommand.targetUnit);
			Assert.True((loader.currentCommand.flags & CommandFlags.Transfer) != 0);

			// Moving recalls the crew but keeps the order for the next still tick.
			truck.state.currentDriverState.velocity = new Vector3(1, 0, 0);
			truck.primaryGunner.serverWeapon.ServerUpdate();
			Assert.Equal(UnitCommandType.ReturnToParentRepairUnit, loader.currentCommand.commandType);
			Assert.Equal(UnitCommandType.TransferSupply, truck.primaryGunner.CurrentCommand.CommandType);
			Assert.False(truck.primaryGunner.CurrentCommand.supplyProcessed);

			// Still again, but the target is full by now: nothing is left to move and the order ends.
			truck.state.currentDriverState.velocity = Vector3.zero;
			depot.state.resources.supply.ammo = 1f;
			truck.ServerUpdate();
			Assert.NotEqual(UnitCommandType.TransferSupply, truck.primaryGunner.CurrentCommand.CommandType);
			Assert.Equal(UnitCommandType.ReturnToParentRepairUnit, loader.currentCommand.commandType);
		}

		[Fact]
		public void MedicalTruckSendsANamedNurseAndGivesWayToAnotherTrucksNurse()
		{
			var queue = World();
			var proto = Vehicle(Subtype.MedicalTruck, GunnerType.MedicineHealManager, AmmoType.Medicine);
			proto.nurseCrewType = Armed(UnitType.Infantry, Subtype.Medic, GunnerType.MedicineKit, AmmoType.Medicine);
			var truck = UnitsKit.Create(proto, Vector3.zero);
			var other = UnitsKit.Create(proto, new Vector3(-6, 0, 0));
			var soldier = UnitsKit.Create(UnitsKit.Prototype(UnitType.Infantry), new Vector3(4, 0, 4));
			soldier.state.hp = 0.5f;

			Order(queue, UnitCommandType.MedicineHeal, truck, soldier);
			truck.ServerUpdate();
			var nurse = truck.gunners[0].ownedNurseUnit;
			Assert.NotNull(nurse);
			Assert.Equal(truck.name + " nurse (1)", nurse.name);
			Assert.Same(truck, nurse.parentSupplyUnit);
			Assert.Same(nurse, soldier.medicineHealerUnit);
			Assert.Equal(UnitCommandType.ExecuteMedicineHeal, nurse.currentCommand.commandType);
			Assert.Same(soldier, nurse.currentCommand.targetUnit);

			// A second truck ordered to the same soldier gives up instead of sending its own nurse.
			Order(queue, UnitCommandType.MedicineHeal, other, soldier);
			Assert.Equal(UnitCommandType.MedicineHeal, other.primaryGunner.CurrentCommand.CommandType);
			other.ServerUpdate();
			Assert.Null(other.gunners[0].ownedNurseUnit);
			Assert.NotEqual(UnitCommandType.MedicineHeal, other.primaryGunner.CurrentCommand.CommandType);
		}
	}
}
