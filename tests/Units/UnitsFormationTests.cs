using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class UnitsFormationTests
	{
		// Seven riflemen of the local player in a row south-west of the origin, and the command queue a move order goes through.
		static (CommandQueue, List<ServerUnit>) Squad(out GameLogic logic)
		{
			logic = UnitsKit.World();
			logic.localPlayer = PlayerId.Player1;
			logic.feedbackPrototype = UnitsKit.Serialized(ScriptableObject.CreateInstance<FeedbackPrototype>());
			new GameObject("InGameUI").AddComponent<InGameUI>();
			var queue = new GameObject("CommandQueue").AddComponent<CommandQueue>();
			var proto = UnitsKit.Prototype(UnitType.Infantry);
			var units = new List<ServerUnit>();
			for (int i = 0; i < 7; i++)
				units.Add(UnitsKit.Create(proto, new Vector3(-30 + 2 * i, 0, -30)));
			return (queue, units);
		}

		// A move order to (x,0,0) dragged northwards by `drag` metres, issued and run for one frame.
		static void Move(CommandQueue queue, List<ServerUnit> units, float drag, float x = 10f)
		{
			var order = new CommandQueue.Command { commandType = UnitCommandType.MoveToPoint, targetPoint = new Vector3(x, 0, 0), inputReleasePoint = new Vector3(x, 0, drag) };
			units.ForEach(u => order.unitIndices.Add(u.unitIdx));
			queue.IssueCommand(order);
			queue.ServerUpdate();
		}

		[Fact]
		public void DraggedMoveOrderLinesInfantryUpAcrossTheTarget()
		{
			var (queue, units) = Squad(out _);
			Move(queue, units, 30f);

			// Default params: 10 - (int)(0.3 * (30 - 10)) = 4 a row, 12 for infantry, so all seven stand in one
			// line 2 m apart from -0.5*7*2 = -7 off the target, every second one a metre off the line.
			var group = units[0].movementGroup;
			Assert.NotNull(group);
			Assert.Equal(MovementGroup.FormationMode.Line, group.GetFormationMode());
			for (int i = 0; i < units.Count; i++)
			{
				Assert.Same(group, units[i].movementGroup);
				Assert.True(units[i].currentCommand.useLineFormation);
				Assert.Equal(new Vector3(3 + 2 * i, 0, i % 2), units[i].currentCommand.targetPoint);
			}

			// The same order to within 2.5 m of the last, to the same units inside 3 s, is a repeat click and is dropped.
			Move(queue, units, 10f, 12f);
			Assert.True(units[6].currentCommand.useLineFormation);
			Assert.Equal(new Vector3(15, 0, 0), units[6].currentCommand.targetPoint);
		}

		[Fact]
		public void DragLengthSetsTheRowSizeAsTheWorkedExampleSays()
		{
			var (queue, units) = Squad(out var logic);
			var p = logic.feedbackPrototype.formationParams;
			p.minimumDragLengthForFormations = 10f; p.initialMaxUnitPerFormationRow = 8; p.formationDragScaleFactor = 0.5f; p.minimumUnitPerFormationRow = 2;
			// "(8-2)/0.5 + 10 = 22": past this drag the row size no longer changes.
			Assert.Equal(22f, MovementGroup.GetMaximumFormationDragLength());

			// Drag 14: 8 - (int)(0.5*4) = 6 a row, 18 for infantry: one line of seven.
			Move(queue, units, 14f, -30f);
			Assert.All(units, u => Assert.InRange(u.currentCommand.targetPoint.z, 0f, 1f));

			// Drag 30: 8 - 10 = -2, clamped to 2 a row, 6 for infantry: six in the front line (from -6, odd ones +1),
			// the seventh alone in a second line one infantry gap (2 m) behind.
			Move(queue, units, 30f);
			var targets = units.ConvertAll(u => u.currentCommand.targetPoint);
			targets.Sort((a, b) => b.z != a.z ? b.z.CompareTo(a.z) : a.x.CompareTo(b.x));
			Assert.Equal(new[] { 6f, 10f, 14f, 4f, 8f, 12f, 9f }, targets.ConvertAll(t => t.x));
			Assert.Equal(-2f, targets[6].z);

			// A drag no longer than the minimum gives no line formation at all.
			Move(queue, units, 10f, -60f);
			Assert.All(units, u => Assert.False(u.currentCommand.useLineFormation));
		}

		[Fact]
		public void AiGroupMovedToAPointReportsItsArrival()
		{
			// A computer group (not a scripted Dumb one) walked to a point by the mission, which waits for the call.
			var logic = UnitsKit.LiveWorld();
			var group = new GameObject("Attackers").AddComponent<UnitGroup>();
			group.type = UnitGroup.UnitGroupType.Freelancer;
			var proto = UnitsKit.Prototype(UnitType.Infantry);
			group.AddUnit(UnitsKit.Create(proto, new Vector3(-10, 0, 0), PlayerId.Player2), false);
			int arrived = 0;
			group.MoveToPoint(new Vector3(10, 0, 0), g => arrived++);
			for (int i = 0; i < 2000 && arrived == 0; i++)
			{
				UnitsKit.InTick(logic.ServerUpdateGroupMovements);
				UnitsKit.Step(1);
			}
			Assert.Equal(1, arrived);
			Assert.InRange(group.units[0].ServerPosition.x, 9f, 11f);
		}

		[Fact]
		public void ShortMoveAheadOfUnitsFacingAcrossTheWrapIsNotReversed()
		{
			var (queue, units) = Squad(out _);
			// Two of them face south, one just either side of the ±180° wrap; the order is 10 m straight ahead.
			var pair = units.GetRange(0, 2);
			pair[0].ServerYaw = Kite.Angle.FromDegrees(179f);
			pair[1].ServerYaw = Kite.Angle.FromDegrees(-179f);
			var target = new Vector3(-29, 0, -40);
			var order = new CommandQueue.Command { commandType = UnitCommandType.MoveToPoint, targetPoint = target, inputReleasePoint = target };
			pair.ForEach(u => order.unitIndices.Add(u.unitIdx));
			queue.IssueCommand(order);
			queue.ServerUpdate();

			Assert.All(pair, u => Assert.NotEqual(ReverseMode.ForceReverse, u.currentCommand.reverseMode));
		}
	}
}
