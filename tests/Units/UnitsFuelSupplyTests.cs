using UnityEngine;
using Xunit;

namespace Tests
{
	// A fuel truck's order sends a fuel loader; the loader's kit fills the target from the truck's supply.
	public class UnitsFuelSupplyTests
	{
		[Fact]
		public void FuelLoaderFillsALowTargetThenEndsTheOrderWithoutDrainingTheTruck()
		{
			var queue = UnitsSupportTests.World();
			var proto = UnitsSupportTests.Vehicle(Subtype.Supply, GunnerType.FuelSupplyManager, AmmoType.SupplyFuel);
			proto.fuelLoaderCrewType = UnitsSupportTests.Armed(UnitType.Infantry, Subtype.Engineer, GunnerType.FuelSupplykit, AmmoType.SupplyFuel);
			var truck = UnitsKit.Create(proto, Vector3.zero);
			var tankProto = UnitsSupportTests.Vehicle(Subtype.MediumTank, GunnerType.DirectFire, AmmoType.AP);
			tankProto.fuel = 10;
			var tank = UnitsKit.Create(tankProto, new Vector3(6, 0, 0));
			tank.state.resources.fuel = 0.9f; // one resupply (1 of 10) fills it

			UnitsSupportTests.Order(queue, UnitCommandType.FuelResupply, truck, tank);
			truck.ServerUpdate();
			var loader = Assert.Single(truck.ownedFuelLoaderUnits);
			Assert.Equal(UnitCommandType.ExecuteFuelResupply, loader.currentCommand.commandType);

			// The loader steps out of the truck (walking to its unload point); then one cycle: the counter is armed, runs down
			// by 0.05 a tick, then fuel moves from the truck.
			int cycle = (int)(DamageSystemPrototype.instance.resupplyTime / 0.05f) + 1;
			for (int i = 0; i < 10 * cycle && tank.state.resources.fuel < 1f; i++)
				UnitsKit.InTick(() => { truck.ServerUpdate(); loader.ServerUpdate(); });
			Assert.Equal(1f, tank.state.resources.fuel);
			Assert.Equal(0.99f, truck.state.resources.supply.fuel, 4);
			// The target is full now: the loader wants no further cycle.
			Assert.False(loader.primaryGunner.state.requiresAdditionalAction);

			// Full target: the orders end and the truck's fuel stays where it is.
			for (int i = 0; i < 2 * cycle; i++)
				UnitsKit.InTick(() => { truck.ServerUpdate(); loader.ServerUpdate(); });
			Assert.NotEqual(UnitCommandType.ExecuteFuelResupply, loader.primaryGunner.CurrentCommand.CommandType);
			Assert.NotEqual(UnitCommandType.FuelResupply, truck.primaryGunner.CurrentCommand.CommandType);
			Assert.Equal(0.99f, truck.state.resources.supply.fuel, 4);
			Assert.False(loader.primaryGunner.state.requiresAdditionalAction);
		}
	}
}
