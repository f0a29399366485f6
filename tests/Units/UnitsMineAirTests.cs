using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
	// Mines (ServerMinekit lays, ServerMine fires) and air support (Mission/Player air strikes, escort handlers).
	public class UnitsMineAirTests
	{
		static GunnerInfo Gun(GunnerType type, AmmoType ammo, float maxRange)
		{
			var w = UnitsKit.Serialized(ScriptableObject.CreateInstance<WeaponPrototype>());
			w.gunnerType = type; w.minRange = 0f; w.maxRange = maxRange;
			w.projectiles = new[] { UnitsKit.Serialized(new ProjectilePrototype { ammo = ammo, highExplosiveRadius = 1f, damage = 0, primaryTarget = UnitType.Infantry | UnitType.Armor | UnitType.Vehicle }) };
			return UnitsKit.Serialized(new GunnerInfo { weapon = w, properties = new GunnerProperties { alignmentTolerance = 180f } });
		}

		// The level's mine prototype (an immobile unit that senses 10 m and fires once) and a miner with a mine kit.
		static ServerUnit Miner(GameLogic logic)
		{
			var mine = UnitsKit.Prototype(UnitType.Mine);
			mine.drivers = new DriverInfo[0]; mine.ammoHE = 1; mine.sight = 10f;
			mine.gunners = new[] { Gun(GunnerType.Mine, AmmoType.HE, 3f) };
			mine.serverModel.InitModel(mine);
			logic.damageSystemPrototype.minePrototype = mine;
			var proto = UnitsKit.Prototype(UnitType.Infantry);
			proto.gunners = new[] { Gun(GunnerType.MineKit, AmmoType.Mine, 2f) };
			proto.serverModel.InitModel(proto);
			return UnitsKit.Create(proto, Vector3.zero);
		}

		static ServerUnit Enemy(Vector3 at)
		{
			var p = UnitsKit.Prototype(UnitType.Infantry);
			p.hp = 10000;
			return UnitsKit.Create(p, at, PlayerId.Player2);
		}

		[Fact]
		public void MinerLaysAMineThatFiresOnceAtAnEnemyAndTakesItsTrack()
		{
			var logic = UnitsKit.LiveWorld();
			var miner = Miner(logic);
			miner.state.resources.mine = 2;
			miner.ExecuteCommand(new UnitCommand(UnitCommandType.LayMine) { targetPoint = new Vector3(1.5f, 0, 0) }, true);
			UnitsKit.Step(60);

			// One mine spent; a mine unit of the layer's player stands on the command point.
			Assert.Equal(1, miner.state.resources.mine);
			var mine = logic.activeServerUnits.Single(u => u.prototype == logic.damageSystemPrototype.minePrototype);
			Assert.Equal(PlayerId.Player1, mine.state.player);
			Assert.Equal(1.5f, mine.ServerPosition.x, 3);
			Assert.Equal(1f, mine.state.hp);

			// An enemy walks into range: the mine fires, takes its tracks and its own hp drops to zero.
			var enemy = Enemy(mine.ServerPosition + new Vector3(1, 0, 0));
			UnitsKit.Step(40);
			Assert.True(enemy.state.trackDamaged);
			Assert.Equal(0f, mine.state.hp);

			// A target immune to criticals sets off a mine too, but keeps its tracks.
			var second = logic.CreateUnit(logic.damageSystemPrototype.minePrototype, new Vector3(-20, 0, -20), Quaternion.identity, PlayerId.Player1);
			var immune = Enemy(new Vector3(-19, 0, -20));
			immune.state.isImmuneToCritical = true;
			UnitsKit.Step(40);
			Assert.Equal(0f, second.state.hp);
			Assert.False(immune.state.trackDamaged);
		}
	
		// A level where player 1 may call a recon plane: the mission's aircraft set for its country and
		// the player's air start location in the south-west.
		static (GameLogic, Player, UnitPrototype) Airfield()
		{
			var logic = UnitsKit.LiveWorld();
			logic.localPlayer = PlayerId.Player1;
			var plane = UnitsKit.Prototype(UnitType.Aircraft, new AircraftServerModel(), driver: DriverType.AircraftDriver);
			plane.feedback.model = new GameObject("model");
			new GameObject("body").transform.parent = plane.feedback.model.transform;
			plane.serverModel.InitModel(plane);
			var set = new AircraftPrototypes { paratroopers = new UnitPrototype[0] };
			set.airplanes[(int)AircraftType.Recon] = plane;
			var player = logic.players[0];
			Mission.instance.airplanes = Enumerable.Repeat(set, (int)player.country + 1).ToArray();
			var start = new GameObject("P1_AirStartLocation").AddComponent<Location>();
			start.locationName = start.name; start.position = new Vector3(-80, 0, -80);
			logic.locations[start.name] = start;
			return (logic, player, plane);
		}

		static ServerUnit Strike(AircraftType type)
		{
			ServerUnit aircraft = null;
			UnitsKit.InTick(() => aircraft = Mission.instance.CallAirStrike(type, new Vector3(20, 0, 20), 0f, PlayerId.Player1));
			return aircraft;
		}

		[Fact]
		public void AddedAirSupportIsSpentByAnAirStrikeFromTheStartLocation()
		{
			var (logic, player, plane) = Airfield();
			var recon = (int)AircraftType.Recon;

			// Nothing granted yet: the call fails and nothing flies.
			Assert.Null(Strike(AircraftType.Recon));

			UnitsKit.InTick(() =>
			{
				Mission.instance.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 1);
				Mission.instance.AddAirSupport(PlayerId.Player1, AircraftType.Recon);
			});
			Assert.Equal(3, player.aircraftReserve[recon]);
			Assert.Equal(2, player.aircraftSupply[recon]);

			var aircraft = Strike(AircraftType.Recon);
			Assert.NotNull(aircraft);
			Assert.Same(plane, aircraft.prototype);
			Assert.Equal(AircraftType.Recon, aircraft.aircraftType);
			Assert.Equal(new Vector3(-80, 0, -80), new Vector3(aircraft.ServerPosition.x, 0, aircraft.ServerPosition.z));
			Assert.Equal(2, player.aircraftReserve[recon]);
			Assert.Equal(1, player.aircraftSupply[recon]);

			// Set replaces the counts; weather that grounds aircraft refuses the call and keeps them.
			UnitsKit.InTick(() => Mission.instance.SetAirSupport(PlayerId.Player1, AircraftType.Recon, 5, 4));
			WeatherControl.Instance.currentWeatherSetup.airSupportDisabled = true;
			Assert.Null(Strike(AircraftType.Recon));
			Assert.Equal(5, player.aircraftReserve[recon]);
			Assert.Equal(4, player.aircraftSupply[recon]);
		}
	
		// Three guns share a barrage: one at the centre, one a spacing ahead and one behind along the strike direction.
		[Fact]
		public void ABarrageOfThreeGunsSpreadsOverThreePointsAlongTheStrike()
		{
			var points = Player.GetArtilleryTargetPoints(Vector3.zero, 0f, 10f, 3);
			Assert.Equal(new[] { new Vector3(0, 0, 10), Vector3.zero, new Vector3(0, 0, -10) }, points);
		}

		class Escort : FighterEscortHandler
		{
			internal float Priority(ServerUnit target, out Kite.Vec2 offset) { offset = default; return GetPriorityModifier(null, target, ref offset); }
		}

		class Bomber : DiveBomberHandler
		{
			internal float Priority(ServerUnit target) { var p = default(Kite.Vec2); return GetPriorityModifier(null, target, ref p); }
		}

		static ServerUnit Ship(GameLogic logic, WatercraftType type, float x, PlayerId player)
		{
			var ship = BattleFixture.Unit(UnitType.Vehicle, 10f, new Vector3(x, 0, 0));
			ship.prototype.watercraftType = type;
			ship.state.player = player;
			logic.hugeUnits.Add(ship);
			return ship;
		}

		[Fact]
		public void EscortsWeighThreatsByRangeAndCounterMeasuresRuleTargetsOut()
		{
			var logic = UnitsKit.World();
			var carrier = Ship(logic, WatercraftType.AircraftCarrier, -500, PlayerId.Player2);
			var target = Ship(logic, WatercraftType.Cruiser, 0, PlayerId.Player2);
			var threat = Ship(logic, WatercraftType.Destroyer, 200, PlayerId.Player1);
			var counters = new[] { new AirStrikeCounterMeasure { counterType = WatercraftType.Light, counterRange = 50f } };
			var escort = new Escort();
			escort.ServerStart(carrier, new FighterEscortProperties { threatType = WatercraftType.Destroyer, threatMinRange = 100, threatMaxRange = 300, threatScale = 0.5f, threatEscortOffset = 10f, targetCategories = new WeaponHandlerTargetCategory[0], counterMeasures = counters });
			var bomber = new Bomber();
			bomber.ServerStart(carrier, new DiveBomberProperties { targetCategories = new WeaponHandlerTargetCategory[0], counterMeasures = counters });

			// "min 100, max 300, scale 0.5: a threat at 200 gives 0.75"; the escort takes station toward it.
			Assert.Equal(0.75f, escort.Priority(target, out var offset), 3);
			Assert.Equal(10f, offset.x, 3);
			Assert.Equal(0f, offset.z, 3);
			threat.state.serverState.position = new Vector3(50, 0, 0); // inside the minimum range: full scale
			Assert.Equal(0.5f, escort.Priority(target, out _), 3);
			threat.state.serverState.position = new Vector3(400, 0, 0); // past the maximum: no effect
			Assert.Equal(1f, escort.Priority(target, out _), 3);
			Assert.Equal(1f, bomber.Priority(target));

			// Counter-measure ships are gathered at start: one made later does not count.
			Ship(logic, WatercraftType.Light, 10, PlayerId.Player1);
			Assert.Equal(1f, bomber.Priority(target));
			// A human counter-measure ship within its range of the target rules it out for both.
			logic.hugeUnits.RemoveAll(u => u.prototype.watercraftType == WatercraftType.Light);
			var guard = Ship(logic, WatercraftType.Light, 40, PlayerId.Player1);
			escort = new Escort();
			escort.ServerStart(carrier, new FighterEscortProperties { threatMaxRange = 1, targetCategories = new WeaponHandlerTargetCategory[0], counterMeasures = counters });
			bomber = new Bomber();
			bomber.ServerStart(carrier, new DiveBomberProperties { targetCategories = new WeaponHandlerTargetCategory[0], counterMeasures = counters });
			Assert.Equal(-1f, escort.Priority(target, out _));
			Assert.Equal(-1f, bomber.Priority(target));
			guard.state.serverState.position = new Vector3(60, 0, 0); // out of its 50 m
			Assert.Equal(1f, bomber.Priority(target));
		}
	}
}
