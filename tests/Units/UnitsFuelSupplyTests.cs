using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
	public class UnitsFuelSupplyTests
	{
		readonly ITestOutputHelper o;
		public UnitsFuelSupplyTests(ITestOutputHelper o) { this.o = o; }

		[Fact]
		public void Explore()
		{
			var queue = UnitsSupportTests.World();
			var proto = UnitsSupportTests.Vehicle(Subtype.Supply, GunnerType.FuelSupplyManager, AmmoType.SupplyFuel);
			proto.fuelLoaderCrewType = UnitsSupportTests.Armed(UnitType.Infantry, Subtype.Engineer, GunnerType.FuelSupplykit, AmmoType.SupplyFuel);
			var truck = UnitsKit.Create(proto, Vector3.zero);
			var tp = UnitsSupportTests.Vehicle(Subtype.MediumTank, GunnerType.DirectFire, AmmoType.AP);
			tp.fuel = 10;
			var tank = UnitsKit.Create(tp, new Vector3(6, 0, 0));
			tank.state.resources.fuel = 0.8f;
			UnitsSupportTests.Order(queue, UnitCommandType.FuelResupply, truck, tank);
			o.WriteLine("truck cmd " + truck.primaryGunner.CurrentCommand.CommandType);
			truck.ServerUpdate();
			o.WriteLine("loaders " + truck.ownedFuelLoaderUnits.Count);
			var loader = truck.ownedFuelLoaderUnits[0];
			o.WriteLine("loader cmd " + loader.currentCommand?.commandType + " gunner " + loader.primaryGunner.CurrentCommand.CommandType + " parent " + (loader.parentSupplyUnit == truck));
			for (int i = 0; i < 80; i++)
			{
				UnitsKit.InTick(() => { truck.ServerUpdate(); loader.ServerUpdate(); });
				o.WriteLine($"{i} ac={loader.primaryGunner.state.actionCounter} add={loader.primaryGunner.state.requiresAdditionalAction} tankfuel={tank.state.resources.fuel} truckSupply={truck.state.resources.supply.fuel} gcmd={loader.primaryGunner.CurrentCommand.CommandType} ucmd={loader.currentCommand?.commandType} fl={tank.fuelLoaderUnit?.name} pos={loader.ServerPosition} v={loader.state.currentDriverState.velocity} tcmd={truck.primaryGunner.CurrentCommand.CommandType}");
			}
		}
	}
}
