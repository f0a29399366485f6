/*
 * Checks the command queue from two sides. An order issued through IssueCommand is marked as a
 * player command, held until the next ServerUpdate, and then applied only to units that exist and
 * belong to the local player. A command also survives Serialize followed by Deserialize field for
 * field, while a tampered unit count makes Deserialize throw. Soldier registers a defensive
 * infantry unit under an index in the game logic, so that a SetOffensive order has something to
 * change. The first test creates the StatisticsSystem and InGameUI objects before the queue is
 * used.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class BattleCommandTests
	{
		/// <summary>
		/// The unit is stored in logic.unitsByIndex so the queue can find it by index. Defensive is
		/// the starting state that the tests later expect to change or to stay.
		/// </summary>
		static ServerUnit Soldier(GameLogic logic, int index, PlayerId player)
		{
			var unit = BattleFixture.Unit(UnitType.Infantry);
			unit.unitIdx = index;
			unit.state.player = player;
			unit.state.behaviour = UnitState.Behaviour.Defensive;
			logic.unitsByIndex[index] = unit;
			return unit;
		}

		[Fact]
		public void IssuedOrderWaitsForTheFrameThenReachesOnlyTheSendersUnits()
		{
			var logic = BattleFixture.Level();
			// localPlayer is Player1, so the orders issued below come from Player1.
			logic.localPlayer = PlayerId.Player1;
			new GameObject("StatisticsSystem").AddComponent<StatisticsSystem>();
			new GameObject("InGameUI").AddComponent<InGameUI>();
			var queue = new GameObject("CommandQueue").AddComponent<CommandQueue>();
			var mine = Soldier(logic, 1, PlayerId.Player1);
			var theirs = Soldier(logic, 2, PlayerId.Player2);
			var other = Soldier(logic, 3, PlayerId.Player1);

			var order = new CommandQueue.Command { commandType = UnitCommandType.SetOffensive };
			// Index 2 belongs to Player2 and 99 has no unit, so only unit 1 is expected to change.
			order.unitIndices.AddRange(new[] { 1, 2, 99 });
			queue.IssueCommand(order);
			// IssueCommand itself sets the PlayerCommand flag on the order it is given.
			Assert.True((order.flags & CommandFlags.PlayerCommand) != 0);
			// An order whose target unit is gone is dropped as a whole.
			var stale = new CommandQueue.Command { commandType = UnitCommandType.SetOffensive, targetUnitIdx = 50 };
			stale.unitIndices.Add(3);
			queue.IssueCommand(stale);
			// Nothing has run yet: issuing an order changes no unit until ServerUpdate.
			Assert.Equal(UnitState.Behaviour.Defensive, mine.state.behaviour);

			queue.ServerUpdate();
			Assert.Equal(UnitState.Behaviour.Offensive, mine.state.behaviour);
			Assert.Equal(UnitState.Behaviour.Defensive, theirs.state.behaviour);
			// Unit 3 is Player1's too, but its order named a target unit that does not exist, so
			// it stays defensive.
			Assert.Equal(UnitState.Behaviour.Defensive, other.state.behaviour);

			// The queue was emptied into that frame's packet: the next frame runs nothing again.
			mine.state.behaviour = UnitState.Behaviour.Defensive;
			queue.ServerUpdate();
			Assert.Equal(UnitState.Behaviour.Defensive, mine.state.behaviour);
		}

		[Fact]
		public void CommandWireFormatRoundTripsAndRejectsACorruptUnitCount()
		{
			// Every field gets a non-default value, so a field lost or mixed up by the wire format
			// would fail one of the asserts below.
			var move = new CommandQueue.Command
			{
				commandType = UnitCommandType.MoveToPointWithDir, targetUnitIdx = 4, targetPoint = new Vector3(1f, 2f, 3f),
				inputReleasePoint = new Vector3(4f, 5f, 6f), direction = 90f, flags = CommandFlags.QueueCommand,
				forceCommand = true, intParam = 7, intParam2 = 8, teamRequestType = (TeamRequestType)1,
			};
			// Ten indices put the count 10 at the position checked further down.
			for (int i = 0; i < 10; i++)
				move.unitIndices.Add(100 + i);
			var stream = new MemoryStream();
			move.Serialize(new BinaryWriter(stream));
			byte[] bytes = stream.ToArray();

			var back = new CommandQueue.Command();
			back.Deserialize(new BinaryReader(new MemoryStream(bytes)));
			Assert.Equal(move.commandType, back.commandType);
			Assert.Equal(move.targetUnitIdx, back.targetUnitIdx);
			Assert.Equal(move.targetPoint, back.targetPoint);
			Assert.Equal(move.inputReleasePoint, back.inputReleasePoint);
			Assert.Equal(move.direction, back.direction);
			Assert.Equal(move.unitIndices, back.unitIndices);
			Assert.Equal(move.flags, back.flags);
			Assert.True(back.forceCommand);
			Assert.Equal(7, back.intParam);
			Assert.Equal(8, back.intParam2);
			Assert.Equal(move.teamRequestType, back.teamRequestType);

			// The count sits after type, target, two points and direction (33 bytes); 57 bytes follow
			// it, so a count above 57 / 4 = 14 or below zero is refused before anything is read.
			const int countAt = 33;
			// Reading 10 at offset 33 confirms the offset before it is overwritten.
			Assert.Equal(10, System.BitConverter.ToInt32(bytes, countAt));
			// 15 is just over the limit of 14, -1 is negative, and int.MaxValue is far past the
			// data.
			foreach (int corrupt in new[] { 15, -1, int.MaxValue })
			{
				// Each case corrupts a fresh copy, so one bad count cannot carry over into the
				// next case.
				var bad = (byte[])bytes.Clone();
				System.BitConverter.GetBytes(corrupt).CopyTo(bad, countAt);
				// The exact type InvalidDataException is required, so an end-of-stream error from
				// reading past the data would fail the test.
				Assert.Throws<InvalidDataException>(() => new CommandQueue.Command().Deserialize(new BinaryReader(new MemoryStream(bad))));
			}
		}
	}
}
