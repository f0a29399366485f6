using UnityEngine;
using Xunit;

namespace Tests
{
	// Crews (CrewManager): the default crew a vehicle is made with, elite crews, leaving and entering; and cargo
	// (CargoManager) unloaded from a transport.
	public class UnitsCrewTests
	{
		// A tank whose prototype asks for three tank crewmen, one of them its driver.
		static UnitPrototype Tank(out UnitPrototype crewman)
		{
			var p = UnitsKit.Prototype(UnitType.Armor, subtype: Subtype.MediumTank);
			p.feedback.model = new GameObject("model");
			new GameObject("body").transform.parent = p.feedback.model.transform;
			p.crewNumber = 3;
			p.driverCrew = 1;
			p.canBeElite = true;
			p.crewType = crewman = UnitsKit.Prototype(UnitType.Infantry, subtype: Subtype.TankCrew);
			p.serverModel = new VehicleServerModel();
			p.serverModel.InitModel(p);
			return p;
		}

		[Fact]
		public void TankIsMadeWithItsCrewWhoMakeItEliteAndCanLeaveAndReturn()
		{
			var logic = UnitsKit.LiveWorld();
			var tank = UnitsKit.Create(Tank(out var crewman), new Vector3(10, 0, 10), PlayerId.Player2);

			// One crewman per crewNumber, of the crew type, for the tank's player, loaded at its position.
			var crew = tank.crewManager.units.ToArray();
			Assert.Equal(3, crew.Length);
			Assert.All(crew, c => { Assert.Same(crewman, c.prototype); Assert.Equal(PlayerId.Player2, c.state.player); Assert.Same(tank, c.ownerUnit); });
			Assert.True(tank.completelyCrewed);
			Assert.True(tank.crewManager.HasDriver());

			// An elite crew of the crew type makes the tank elite; one elite short, and it is not.
			tank.crewManager.SetEliteCrew(true);
			Assert.True(tank.state.elite);
			Assert.All(crew, c => Assert.True(c.state.elite));

			// Everyone gets out: the tank is left empty and abandoned, the crew stand beside it.
			UnitsKit.InTick(() => tank.crewManager.UnloadAllUnit());
			Assert.Empty(tank.crewManager.units);
			Assert.True(tank.IsAbandoned());
			Assert.False(tank.completelyCrewed);
			Assert.False(tank.state.elite);
			Assert.All(crew, c => Assert.Null(c.ownerUnit));

			// A crewman of another player gets in: the abandoned tank becomes his player's.
			crew[0].state.player = PlayerId.Player1;
			Assert.True(tank.crewManager.CanStoreThisUnit(crew[0]));
			UnitsKit.InTick(() => tank.crewManager.LoadUnit(crew[0], -1, false));
			Assert.Single(tank.crewManager.units);
			Assert.Equal(PlayerId.Player1, tank.state.player);
			Assert.Same(tank, crew[0].ownerUnit);
			// Two elite of three seats is not an elite crew.
			crew[1].state.player = PlayerId.Player1;
			UnitsKit.InTick(() => tank.crewManager.LoadUnit(crew[1], -1, false));
			Assert.False(tank.state.elite);
			Assert.False(tank.crewManager.CanStoreThisUnit(tank));
		}

		// A crewless vehicle whose model has the named parts.
		static UnitPrototype Vehicle(params string[] parts)
		{
			var p = UnitsKit.Prototype(UnitType.Vehicle, subtype: Subtype.Transporter);
			p.feedback.model = new GameObject("model");
			foreach (var n in parts)
				new GameObject(n).transform.parent = p.feedback.model.transform;
			p.serverModel = new VehicleServerModel();
			p.serverModel.InitModel(p);
			return p;
		}

		[Fact]
		public void TransportUnloadsPastACargoVehicleDestroyedOnBoardAndReportsTheUnloadDone()
		{
			UnitsKit.LiveWorld();
			var transport = UnitsKit.Create(Vehicle("body", "vehicle_mount_01", "vehicle_mount_02"), new Vector3(0, 0, 0));
			var truck = Vehicle("body");
			var alive = UnitsKit.Create(truck, new Vector3(20, 0, 0));
			var wreck = UnitsKit.Create(truck, new Vector3(30, 0, 0));
			transport.cargoManager.AddUnit(alive);
			transport.cargoManager.AddUnit(wreck);

			// The cargo to leave first was destroyed on board: it is taken off, and the next one drives out.
			UnitsKit.InTick(() => wreck.OnDie());
			Assert.True(wreck.isDead);
			int done = 0;
			UnitsKit.InTick(() => transport.cargoManager.UnloadCargo((su, c) => done++));
			Assert.DoesNotContain(wreck, transport.cargoManager.units);
			Assert.Contains(alive, transport.cargoManager.unloadingUnits);
			var move = alive.currentCommand;
			Assert.Equal(UnitCommandType.MoveToPoint, move.commandType);

			// Once it has driven out (its move completes), the unload is reported done.
			UnitsKit.InTick(() => move.CompletionDelegate(alive, move));
			Assert.Null(alive.ownerUnit);
			Assert.Empty(transport.cargoManager.units);
			Assert.Equal(1, done);
		}
	}
}
