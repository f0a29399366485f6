using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
	// Towing: a player's RequestTow order from a transporter to a towed gun, and the skirmish AI's
	// pairing of its main group's idle transporters with free guns (GroupAPCTowing, TowingAPC).
	public class UnitsTowTests
	{
		static CommandQueue World()
		{
			var logic = UnitsKit.LiveWorld();
			logic.localPlayer = PlayerId.Player1;
			new GameObject("InGameUI").AddComponent<InGameUI>();
			new GameObject("ClientFireManager").AddComponent<ClientFireManager>();
			return new GameObject("CommandQueue").AddComponent<CommandQueue>();
		}

		// A crewed vehicle with a towing hook: a transporter heads a tow, a towed gun is pulled.
		static UnitPrototype Proto(Subtype subtype, TowingClass cls = TowingClass.Normal)
		{
			var p = UnitsSupportTests.Vehicle(subtype, GunnerType.DirectFire, AmmoType.AP);
			p.towingMode = subtype == Subtype.Transporter ? TowingMode.Head : TowingMode.PassiveReverse;
			p.towingClass = cls;
			return p;
		}

		static ServerUnit Unit(Subtype subtype, float z, PlayerId player = PlayerId.Player2, TowingClass cls = TowingClass.Normal)
		{
			return UnitsKit.Create(Proto(subtype, cls), new Vector3(0, 0, z), player);
		}

		// The computer's main group as a skirmish AI takes it over at the start.
		static UnitGroup MainGroup(params ServerUnit[] units)
		{
			var g = new GameObject("Main").AddComponent<UnitGroup>();
			g.name = "Main";
			g.type = UnitGroup.UnitGroupType.Freelancer;
			foreach (var u in units)
				g.AddUnit(u, false);
			new ClassicSkirmishAI(TeamId.Team2, new List<UnitGroup> { g });
			return g;
		}

		[Fact]
		public void TransporterOrderedToTowAGunHitchesItOnlyWithATowingHook()
		{
			var queue = World();
			var apc = Unit(Subtype.Transporter, 0, PlayerId.Player1);
			var gun = Unit(Subtype.TowedAntiTank, -15, PlayerId.Player1);
			UnitsSupportTests.Order(queue, UnitCommandType.RequestTow, apc, gun);
			Assert.Equal(UnitCommandType.RequestTow, apc.currentCommand.commandType);
			Assert.Same(gun, apc.currentCommand.targetUnit);
			UnitsKit.Step(100);
			Assert.Same(gun, apc.state.slaveUnit);
			Assert.Same(apc, gun.state.masterUnit);
			Assert.True(gun.IsBeingTowed());

			// A transporter whose model has no hook has a driver that does not allow towing: the order is dropped.
			var hookless = Proto(Subtype.Transporter);
			Object.DestroyImmediate(hookless.feedback.model.transform.Find("hook").gameObject);
			hookless.serverModel = new VehicleServerModel();
			hookless.serverModel.InitModel(hookless);
			var other = UnitsKit.Create(hookless, new Vector3(20, 0, 0));
			var gun2 = UnitsKit.Create(Proto(Subtype.TowedAntiTank), new Vector3(20, 0, -15));
			UnitsSupportTests.Order(queue, UnitCommandType.RequestTow, other, gun2);
			Assert.NotEqual(UnitCommandType.RequestTow, other.state.currentCommandType);
			UnitsKit.Step(100);
			Assert.Null(other.state.slaveUnit);
		}

		[Fact]
		public void MainGroupListsOnlyOwnOrNeutralTowedGunsAndNeverTwice()
		{
			World();
			var gun = Unit(Subtype.TowedAntiTank, -10);
			var tank = Unit(Subtype.MediumTank, -20);
			var main = MainGroup(gun, tank);
			var towing = main.APCTowing;
			// Taken over: the own gun is free to tow, the tank is no towed gun.
			Assert.Equal(new[] { gun }, towing.freeTowables);
			Assert.False(towing.TryAddFreeTowable(gun));
			Assert.False(towing.TryAddFreeTowable(Unit(Subtype.TowedArtillery, -30, PlayerId.Player1)));
			var abandoned = Proto(Subtype.AA);
			abandoned.crewNumber = 0;
			var neutral = UnitsKit.Create(abandoned, new Vector3(0, 0, -40), PlayerId.Player1);
			Assert.True(towing.TryAddFreeTowable(neutral));
			Assert.Equal(new[] { gun, neutral }, towing.freeTowables);
		}

		[Fact]
		public void IdleTransporterJoiningTheMainGroupPassesOverAHeavyGunForTheClosestOther()
		{
			World();
			var heavy = Unit(Subtype.TowedArtillery, -5, cls: TowingClass.Heavy);
			var near = Unit(Subtype.TowedAntiTank, -20);
			var far = Unit(Subtype.TowedAntiTank, -40);
			var main = MainGroup(heavy, far, near);
			var towing = main.APCTowing;

			// Only transporters are registered.
			main.AddUnit(Unit(Subtype.MediumTank, 10));
			Assert.Empty(towing.towingAPCs);

			// The closest free gun is heavy, which it cannot tow: it goes for the closest gun it can tow.
			var apc = Unit(Subtype.Transporter, 0);
			main.AddUnit(apc);
			var pair = Assert.Single(towing.towingAPCs);
			Assert.Same(apc, pair.APC);
			Assert.Same(near, pair.Towable);

			// The next update keeps it on that gun.
			towing.Update();
			Assert.Same(near, pair.Towable);
			Assert.True(pair.ApcOnWayToTowable);
			Assert.Same(apc, near.state.incomingTowingUnit);
			Assert.Equal(UnitCommandType.RequestTow, apc.currentCommand.commandType);
			Assert.Same(near, apc.currentCommand.targetUnit);
			Assert.Equal(400f, pair.GetSqrDistanceBetweenAPCAndTowable(), 0);
			Assert.Equal(new[] { heavy, far }, towing.freeTowables);
		}

		[Theory]
		[InlineData(-20f, true)]  // 60 m off the gun against 80: 3600 vs 6400, closer by 2800
		[InlineData(-15f, false)] // 65 m: 4225 vs 6400, closer by only 2175
		public void AnotherTransporterTakesOverAGunOnlyWhenCloserByMoreThan2500(float z, bool takesOver)
		{
			World();
			var gun = Unit(Subtype.TowedAntiTank, -80);
			var main = MainGroup(gun);
			var first = Unit(Subtype.Transporter, 0);
			main.AddUnit(first);
			var second = Unit(Subtype.Transporter, z);
			main.AddUnit(second);
			var towing = main.APCTowing;
			Assert.Equal(6400f, towing.towingAPCs[0].GetSqrDistanceBetweenAPCAndTowable(), 0);

			towing.Update();
			Assert.Same(takesOver ? null : gun, towing.towingAPCs[0].Towable);
			Assert.Same(takesOver ? gun : null, towing.towingAPCs[1].Towable);
			Assert.Same(takesOver ? second : first, gun.state.incomingTowingUnit);
			Assert.Empty(towing.freeTowables);
		}
	}
}
