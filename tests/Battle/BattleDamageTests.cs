/*
 * Pins the numbers of DamageSystem's hit rules on hand-built units. It covers the sector an
 * attacker stands in, the armour per sector, when a shell is deflected, how the attack table,
 * stance, building cover and the reduction cap scale damage, and how fortification multipliers and
 * protection HP cut it. Tuning rewrites the damage prototype of a fresh BattleFixture level: a +20
 * armour bonus on every side, default reduction tables, AP against vehicles at 0.5 and Sniper
 * against infantry at 2, so each expected value can be worked out by hand. Target builds a unit
 * with given armour and starts a DamageSystem on it, and From gives a point 20 m from the origin
 * at a given angle.
 */
using Kite;
using UnityEngine;
using Xunit;
using Dir = DamageSystem.AttackerDirection;

namespace Tests
{
	public class BattleDamageTests
	{
		/// <summary>
		/// Must run first in each test. It calls Level, which resets the engine world, and the
		/// damage systems made afterwards read their tuning from that level, as the later change to
		/// inBuilding shows.
		/// </summary>
		static DamageSystemPrototype Tuning()
		{
			var tuning = BattleFixture.Level().damageSystemPrototype;
			// The bonus only counts while the unit's state.armor is set, so the deflection test
			// below works with the bare prototype armour.
			tuning.extraArmor = new DamageSystemPrototype.ArmorBonus { frontArmor = 20, sideArmor = 20, backArmor = 20, topArmor = 20 };
			tuning.damageReductions = new DamageSystemPrototype.DamageReducions();
			tuning.fireDamageReductions = new DamageSystemPrototype.DamageReducions();
			var one = new DamageSystemPrototype.DamageUnitType();
			tuning.attackTable = new DamageSystemPrototype.AttackTable
			{
				AP = new DamageSystemPrototype.DamageUnitType { vehicle = 0.5f }, HE = one, Bullet = one, Flame = one,
				Sniper = new DamageSystemPrototype.DamageUnitType { infantry = 2f },
			};
			return tuning;
		}

		// A unit as ServerComplete joins it to its damage system, facing yaw at the origin.
		static ServerUnit Target(UnitType type, float yaw = 0f, int front = 50, int side = 30, int back = 10, PlayerId player = PlayerId.Player2)
		{
			var unit = BattleFixture.Unit(type, yaw: yaw);
			unit.prototype.frontArmor = front;
			unit.prototype.sideArmor = side;
			unit.prototype.backArmor = back;
			unit.prototype.topArmor = 5;
			unit.state.player = player;
			unit.damageSystem = new DamageSystem();
			unit.damageSystem.ServerStart(unit);
			return unit;
		}

		/// <summary>
		/// Angle 0 lies along the facing of a unit at yaw 0, so From(0) is straight ahead and
		/// From(180) straight behind, as the first test asserts.
		/// </summary>
		static Vector3 From(float degrees) => (Vector3)(Angle.FromDegrees(degrees).ToDir() * 20f);

		static ProjectilePrototype Shell(ProjectileType type, int damage)
		{
			var shell = new ProjectilePrototype();
			shell.projectileType = type;
			shell.damage = damage;
			return shell;
		}

		[Fact]
		public void ShellIsDeflectedWhereTheArmourItMeetsIsAtLeastItsDamage()
		{
			Tuning();
			var tank = Target(UnitType.Armor);
			var ap40 = Shell(ProjectileType.AP, 40);
			Dir front = tank.damageSystem.GetAttackerDirection(From(0f));
			Dir back = tank.damageSystem.GetAttackerDirection(From(180f));
			Assert.Equal(Dir.Front, front);
			Assert.Equal(Dir.Back, back);
			// AP 40 against front armour 50 is deflected; against back armour 10 it goes through.
			Assert.True(DamageSystem.CheckDeflection(tank, ap40, front, AmmoType.Bullet));
			Assert.False(DamageSystem.CheckDeflection(tank, ap40, back, AmmoType.Bullet));
			// HE is never deflected; armour equal to the damage deflects.
			Assert.False(DamageSystem.CheckDeflection(tank, Shell(ProjectileType.HE, 40), front, AmmoType.Bullet));
			Assert.True(DamageSystem.CheckDeflection(tank, Shell(ProjectileType.AP, 50), front, AmmoType.Bullet));
			// APCR halves the armour (50 %): 50 becomes 25, which a 40 shell goes through.
			Assert.False(DamageSystem.CheckDeflection(tank, ap40, front, AmmoType.APCR));
		}

		[Fact]
		public void ArmourPerSideAddsTheBonusAndApcrTruncates()
		{
			Tuning();
			var tank = Target(UnitType.Armor, front: 50, side: 15, back: 10);
			var hits = tank.damageSystem;
			// Left and Right both use sideArmor, Top uses the topArmor of 5 set by Target, and
			// Bottom has no armour at all.
			Assert.Equal(50, hits.GetArmor(Dir.Front, AmmoType.Bullet));
			Assert.Equal(15, hits.GetArmor(Dir.Right, AmmoType.Bullet));
			Assert.Equal(15, hits.GetArmor(Dir.Left, AmmoType.Bullet));
			Assert.Equal(10, hits.GetArmor(Dir.Back, AmmoType.Bullet));
			Assert.Equal(5, hits.GetArmor(Dir.Top, AmmoType.Bullet));
			Assert.Equal(0, hits.GetArmor(Dir.Bottom, AmmoType.Bullet));
			// 15 × 50 % = 7.5, truncated to 7.
			Assert.Equal(7, hits.GetArmor(Dir.Right, AmmoType.APCR));
			// With state.armor set, the +20 bonus joins each side. Front is 50 + 20 = 70, and Left
			// is (15 + 20) × 50 % = 17.5, truncated to 17, so the bonus is added before APCR
			// halves the total.
			tank.state.armor = true;
			Assert.Equal(70, hits.GetArmor(Dir.Front, AmmoType.Bullet));
			Assert.Equal(17, hits.GetArmor(Dir.Left, AmmoType.APCR));
		}

		[Fact]
		public void AttackerDirectionFallsInto45And135DegreeSectorsOfTheFacing()
		{
			Tuning();
			var tank = Target(UnitType.Armor);
			var hits = tank.damageSystem;
			// 44° and 136° lie just inside the front and back sectors, and 46° and 134° just
			// outside them, which puts the borders at 45° and 135° from the facing.
			Assert.Equal(Dir.Front, hits.GetAttackerDirection(From(44f)));
			Assert.Equal(Dir.Front, hits.GetAttackerDirection(From(-44f)));
			Assert.Equal(Dir.Back, hits.GetAttackerDirection(From(136f)));
			Assert.Equal(Dir.Back, hits.GetAttackerDirection(From(-136f)));
			Dir a = hits.GetAttackerDirection(From(46f)), b = hits.GetAttackerDirection(From(-46f));
			Dir c = hits.GetAttackerDirection(From(134f));
			// Which of Left or Right a side attacker counts as is not fixed here; the test only
			// requires that opposite sides differ and that 46° and 134° fall on the same side.
			Assert.Contains(a, new[] { Dir.Left, Dir.Right });
			Assert.Contains(b, new[] { Dir.Left, Dir.Right });
			Assert.NotEqual(a, b);
			Assert.Equal(a, c);
			// The sectors turn with the hull.
			var turned = Target(UnitType.Armor, yaw: 90f);
			// At yaw 90 the front sector is centred on 90°, so an attacker there is Front and one
			// at -90° is Back.
			Assert.Equal(Dir.Front, turned.damageSystem.GetAttackerDirection(From(90f)));
			Assert.Equal(Dir.Back, turned.damageSystem.GetAttackerDirection(From(-90f)));
			// A crewman inside takes his vehicle's facing.
			var crew = Target(UnitType.Infantry, yaw: 0f);
			// The crewman is linked through ownerUnit to a vehicle that has a CrewManager.
			// Although he himself faces 0°, an attacker at 90° falls in his Front.
			turned.crewManager = new CrewManager();
			crew.ownerUnit = turned;
			Assert.Equal(Dir.Front, crew.damageSystem.GetAttackerDirection(From(90f)));
		}

		[Fact]
		public void DamageModifiersFollowTheAttackTableAndCover()
		{
			var tuning = Tuning();
			// A Vehicle target, so the vehicle column of the AP row applies: 40 × 0.5 = 20.
			var tank = Target(UnitType.Vehicle);
			// Row by projectile, column by target: AP on a vehicle × 0.5.
			Assert.Equal(20f, tank.damageSystem.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.AP, 40f, SpecialDamageType.Normal));
			// A deflected 40 becomes 30; ram and true damage bypass every multiplier.
			Assert.Equal(30f, tank.damageSystem.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.HE, 40f, SpecialDamageType.Deflect));
			Assert.Equal(40f, tank.damageSystem.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.AP, 40f, SpecialDamageType.RAM));
			Assert.Equal(40f, tank.damageSystem.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.AP, 40f, SpecialDamageType.TrueDamage));

			var soldier = Target(UnitType.Infantry);
			var hits = soldier.damageSystem;
			// Sniper bullets use their own row; other bullets the Bullet row.
			Assert.Equal(80f, hits.ApplyDamageModifiers(Dir.Front, Subtype.Sniper, ProjectileType.Bullet, 40f, SpecialDamageType.Normal));
			Assert.Equal(40f, hits.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.Bullet, 40f, SpecialDamageType.Normal));
			// Lying takes 30 % off, but not off fire.
			soldier.state.stance = UnitState.Stance.Lying;
			// 40 × (1 − 0.30) = 28, compared to three decimals because 0.7 has no exact float
			// value.
			Assert.Equal(28f, hits.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.Bullet, 40f, SpecialDamageType.Normal), 3);
			Assert.Equal(40f, hits.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.Flame, 40f, SpecialDamageType.Fire));
			// In a building 50 % off; stacked reductions stop at 100 %, never below zero damage.
			var house = BattleFixture.Unit(UnitType.Building);
			house.crewManager = new CrewManager();
			soldier.ownerUnit = house;
			// Inside the building, the default 50 % cover gives 40 × 0.5 = 20.
			Assert.Equal(20f, hits.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.Bullet, 40f, SpecialDamageType.Normal));
			// Uncapped, 150 % would give 40 × (1 − 1.5) = −20; the cap at 100 % turns that into 0.
			tuning.damageReductions.inBuilding = 150;
			Assert.Equal(0f, hits.ApplyDamageModifiers(Dir.Front, Subtype.None, ProjectileType.Bullet, 40f, SpecialDamageType.Normal));
		}

		[Fact]
		public void FortifiedUnitsTakeLessFromProtectedSidesUntilProtectionIsWornDown()
		{
			var tuning = Tuning();
			// Per side, the front keeps half the damage, the sides 80 %, the back all of it and
			// the top a quarter.
			tuning.fortifiedDamageMultiplier = new DamageSystemPrototype.FortifiedDamageMultiplier { frontArmor = 0.5f, sideArmor = 0.8f, backArmor = 1f, topArmor = 0.25f };
			tuning.fortifiedBunkerDamageMultiplier = new DamageSystemPrototype.FortifiedDamageMultiplier { frontArmor = 0.1f, sideArmor = 0.1f, backArmor = 0.1f, topArmor = 0.1f };
			var gun = BattleFixture.Unit(UnitType.Vehicle);
			gun.state.isFortified = true;
			gun.damageSystem = new DamageSystem();
			gun.damageSystem.ServerStart(gun);
			var hits = gun.damageSystem;

			// 40 × 0.5 = 20 for Front, 40 × 0.8 = 32 for Left and 40 × 0.25 = 10 for Top. Side and
			// Bottom are left at the full 40.
			Assert.Equal(20f, hits.ApplyFortifiedDamageMultiplier(Dir.Front, 40f));
			Assert.Equal(32f, hits.ApplyFortifiedDamageMultiplier(Dir.Left, 40f));
			Assert.Equal(10f, hits.ApplyFortifiedDamageMultiplier(Dir.Top, 40f));
			Assert.Equal(40f, hits.ApplyFortifiedDamageMultiplier(Dir.Side, 40f));
			Assert.Equal(40f, hits.ApplyFortifiedDamageMultiplier(Dir.Bottom, 40f));

			// Only sides whose multiplier reduces damage wear protection: 5 of 10 protection HP.
			hits.DamageFortification(Dir.Back, 5f);
			// Back's multiplier is 1, so that hit wears nothing and protectionHp stays at 1, the
			// full fraction.
			Assert.Equal(1f, gun.state.protectionHp);
			hits.DamageFortification(Dir.Front, 5f);
			// A front hit of 5 takes 5 of the 10 protection HP, leaving the fraction at 0.5.
			Assert.Equal(0.5f, gun.state.protectionHp, 4);
			hits.DamageFortification(Dir.Front, 5f);
			// A second front hit of 5 empties the protection, so the front multiplier no longer
			// applies and the full 40 comes back.
			Assert.Equal(40f, hits.ApplyFortifiedDamageMultiplier(Dir.Front, 40f));

			// A bunker uses its own table; an unfinished fortification gives nothing.
			var bunker = BattleFixture.Unit(UnitType.Building);
			bunker.state.isFortifiedBunker = true;
			bunker.damageSystem = new DamageSystem();
			bunker.damageSystem.ServerStart(bunker);
			// The bunker table gives 40 × 0.1 = 4, checked with a tolerance because 0.1 has no
			// exact float value.
			Assert.Equal(4f, bunker.damageSystem.ApplyFortifiedDamageMultiplier(Dir.Front, 40f), 4);
			// With fortifiedBunkerState at 0.9 the bunker counts as unfinished, and the full 40
			// passes, unlike the first check made with the state's default value.
			bunker.state.fortifiedBunkerState = 0.9f;
			Assert.Equal(40f, bunker.damageSystem.ApplyFortifiedDamageMultiplier(Dir.Front, 40f));
		}
	}
}
