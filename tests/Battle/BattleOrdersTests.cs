using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	// GE01 as the host starts it, up to the moment its script hands the player the controls: the placeholder units stand at
	// their points and take their orders from the mouse, as the user gives them.
	public sealed class GE01Battle : IDisposable
	{
		readonly MissionWatch watch = StartTests.StartMission(Missions.GE01);

		public GE01Battle()
		{
			Engine.SetMousePosition(new Vector3(960, 540));
			Frames(() => MonoBehaviourSingleton<Mission>.instance && MonoBehaviourSingleton<Mission>.instance.objectives.Count > 0
				&& !MonoBehaviourSingleton<TutorialSystemUI>.instance.isGameInputLocked, 90);
		}

		// Frames in real time (the server keeps time by the wall clock) until done, for at most the given seconds.
		internal bool Frames(Func<bool> done, double seconds)
		{
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				if (clock.Elapsed.TotalSeconds > seconds) return false;
				System.Threading.Thread.Sleep(16);
				Engine.Step(1f / 60f);
				Assert.False(watch.Frame());
			}
			return true;
		}
		internal void Frames(int n) { int i = 0; Frames(() => i++ >= n, 60); }

		internal Unit Unit(string name) => MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Single(u => u.name.StartsWith(name + " "));
		internal static Vector3 Screen(Vector3 world) { var p = CameraControl.main.WorldToScreenPoint(world); return new Vector3(p.x, p.y); }

		// A click of the left (0) or right (1) button with the pointer over a point of the world.
		internal void Click(int button, Vector3 world)
		{
			var key = button == 0 ? KeyCode.Mouse0 : KeyCode.Mouse1;
			Engine.SetMousePosition(Screen(world));
			Frames(2);
			Engine.PressKey(key);
			Frames(1);
			Engine.ReleaseKey(key);
			Frames(2);
		}

		// A left-button drag between two screen points.
		internal void Drag(Vector3 from, Vector3 to)
		{
			Engine.SetMousePosition(from);
			Frames(2);
			Engine.PressKey(KeyCode.Mouse0);
			for (int i = 1; i <= 6; i++) { Engine.SetMousePosition(Vector3.Lerp(from, to, i / 6f)); Frames(1); }
			Engine.ReleaseKey(KeyCode.Mouse0);
			Frames(2);
		}

		public void Dispose() => Engine.Reset();
	}

	public class BattleOrdersTests : IClassFixture<GE01Battle>
	{
		readonly GE01Battle battle;
		public BattleOrdersTests(GE01Battle battle) { this.battle = battle; }

		static bool Moving(Unit u) => u.serverUnit.state.currentCommandType == UnitCommandType.MoveToPoint || u.serverUnit.state.currentCommandType == UnitCommandType.MoveToPointWithDir;

		[Fact]
		public void LeftClickSelectsTheUnitUnderThePointerAndARightClickOnTheGroundWalksItThere()
		{
			var core = battle.Unit("G_player_Core");
			var gun = battle.Unit("G_ATGun");
			Vector3 start = core.serverUnit.ServerPosition, target = start + new Vector3(10f, 0f, 20f);

			// A left click on bare ground selects nobody; a right click then orders nobody.
			battle.Click(0, start + new Vector3(0f, 0f, -30f));
			battle.Click(1, target);
			battle.Frames(5);
			Assert.False(core.isSelected || gun.isSelected);
			Assert.False(Moving(core) || Moving(gun));

			// The unit under the pointer is picked (camera ray against its hit box), and only it (the click comes a second
			// after the last, not as the second of a double click, which picks every unit of its kind).
			battle.Frames(60);
			battle.Click(0, core.transform.position);
			Assert.True(core.isSelected);
			Assert.False(gun.isSelected);

			// The order's point is the ground under the pointer (camera ray against the terrain), and the unit walks there.
			battle.Click(1, target);
			Assert.True(battle.Frames(() => Moving(core), 2));
			Assert.InRange((core.serverUnit.currentCommand.targetPoint - target).magnitude, 0f, 0.5f);
			Assert.True(battle.Frames(() => (core.serverUnit.ServerPosition - target).magnitude < 1.5f, 30));
			Assert.False(Moving(gun));
		}

		[Fact]
		public void ARightClickOnAnEnemyOrdersTheSelectedUnitsToAttackItUntilItsGroupIsWipedOut()
		{
			var mine = new[] { battle.Unit("G_player_Core"), battle.Unit("G_ATGun") };
			var enemy = battle.Unit("G_p2_TankAttack");
			var group = enemy.serverUnit.unitGroup;

			// A drag around both of the player's units selects them.
			var corners = mine.Select(u => GE01Battle.Screen(u.transform.position)).ToArray();
			battle.Drag(Vector3.Min(corners[0], corners[1]) - new Vector3(40f, 40f), Vector3.Max(corners[0], corners[1]) + new Vector3(40f, 40f));
			Assert.All(mine, u => Assert.True(u.isSelected));

			// They walk until the enemy comes into sight; a right click on it orders the attack.
			battle.Click(1, enemy.transform.position + new Vector3(0f, 0f, -45f));
			Assert.True(battle.Frames(() => enemy.feedback.isVisibleByVisibilitySystem, 40));
			battle.Click(1, enemy.transform.position);
			Assert.True(battle.Frames(() => mine.All(u => u.serverUnit.state.currentCommandType == UnitCommandType.AttackUnit || u.isDead), 2));

			// Shots take its hit points down until it dies; the group, now without a unit, is wiped out (the mission is told).
			Assert.True(battle.Frames(() => enemy.isDead, 60));
			Assert.Equal(0f, enemy.state.hp);
			Assert.True(group.isWipedOut);
			Assert.Contains(mine, u => !u.isDead);
		}
	}
}
