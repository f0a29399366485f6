using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
	// Slips found by review in the shared unit systems (fuel, tick state copy, sinking).
	public class UnitsStateTests
	{
		static ServerUnit SupplyTruck()
		{
			UnitsKit.World();
			var p = UnitsSupportTests.Vehicle(Subtype.Supply, GunnerType.FuelSupplyManager, AmmoType.SupplyFuel);
			p.fuel = 100;
			p.auxType |= AuxiliaryType.Autonomous; // never abandoned, so only fuel decides below
			return UnitsKit.Create(p, Vector3.zero);
		}

		// ServerUnit.IsOutOfFuel: out only when both the tank and the carried supply fuel are empty;
		// the resources' own check (read by NeedsRescueTowing) must agree.
		[Fact]
		public void VehicleWithSupplyFuelLeftIsNotOutOfFuelNorNeedsRescue()
		{
			var truck = SupplyTruck();
			truck.state.resources.fuel = 0f;
			Assert.False(truck.IsOutOfFuel());
			Assert.False(truck.state.resources.IsOutOfFuel());
			Assert.False(truck.NeedsRescueTowing());

			truck.state.resources.Shoot(AmmoType.SupplyFuel, 100f);
			Assert.True(truck.state.resources.IsOutOfFuel());
			Assert.True(truck.NeedsRescueTowing());
		}

		// GameLogic copies each unit's live state into the next slot every tick; the shooting flag
		// must survive that copy until the cease-fire timer clears it.
		[Fact]
		public void ShootingFlagSurvivesTheTickStateCopy()
		{
			var truck = SupplyTruck();
			truck.damageSystem.SetShooting(true);
			var next = new UnitState();
			truck.state.CopyTo(next);
			Assert.True(next.isShooting);
		}

		// A gun being deployed shows the weapon's pre-shot countdown as busy progress, and stays
		// deploying until the countdown is done.
		[Fact]
		public void DeployingLastsUntilThePreShotCountdownEnds()
		{
			UnitsKit.World();
			var p = UnitsSupportTests.Armed(UnitType.Infantry, Subtype.MG, GunnerType.DirectFire, AmmoType.Bullet);
			p.gunners[0].weapon.preShotTime = 2f;
			var unit = UnitsKit.Create(p, Vector3.zero);
			var weapon = unit.primaryGunner.serverWeapon;
			var preShot = typeof(ServerWeapon).GetField("preShotTime", BindingFlags.Instance | BindingFlags.NonPublic);
			var update = typeof(ServerUnit).GetMethod("UpdateDeployingProgress", BindingFlags.Instance | BindingFlags.NonPublic);
			unit.deployingInProgress = true;

			preShot.SetValue(weapon, 2f);   // the countdown starts
			update.Invoke(unit, null);
			Assert.True(unit.deployingInProgress);
			Assert.Equal(0f, unit.state.busyProgress);

			preShot.SetValue(weapon, 0f);   // and ends
			update.Invoke(unit, null);
			Assert.Equal(1f, unit.state.busyProgress);
			Assert.False(unit.deployingInProgress);
		}

		// Amphibious units never take a surface's sink mode, also when they are rescue vehicles.
		[Fact]
		public void AmphibiousRescueVehicleDoesNotSinkOnASinkSurface()
		{
			BattleFixture.Level();
			UnitsKit.Serialized(MetaGame.instance.surfaceTypes).OnAfterDeserialize();
			var unit = BattleFixture.Unit(UnitType.Vehicle);
			UnitsKit.Serialized(unit.prototype);
			unit.prototype.auxType = AuxiliaryType.Amphibious | AuxiliaryType.RescueVehicle;
			var type = typeof(ServerModel).GetNestedType("TerrainInteractionState", BindingFlags.NonPublic);
			var wheel = System.Activator.CreateInstance(type, true);
			type.GetField("unit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(wheel, unit);
			var swamp = new SurfaceTypes.SurfaceType { terrain = SurfaceTypes.TerrainType.Swamp, sinkMode = UnitState.SinkState.Sink };
			var updateSurface = type.GetMethod("UpdateSurface", BindingFlags.Instance | BindingFlags.NonPublic);
			updateSurface.Invoke(wheel, new object[] { swamp });
			var mode = type.GetProperty("SurfaceSinkMode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(wheel);
			Assert.Equal(UnitState.SinkState.None, mode);

			// Deep water zeroes an amphibious unit's levels and times: its immerse step stays a number, not 0 / 0.
			var deep = new SurfaceTypes.SurfaceType { terrain = SurfaceTypes.TerrainType.OceanDeepWater, sinkMode = UnitState.SinkState.Immerse };
			updateSurface.Invoke(wheel, new object[] { deep });
			Assert.False(float.IsNaN((float)type.GetField("immerseSpeed", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(wheel)));
		}
	}
}
