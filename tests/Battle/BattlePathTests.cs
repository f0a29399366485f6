using System.Collections.Generic;
using Kite;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class BattlePathTests
	{
		// Every leg of the route can be driven by the footprint: none crosses a blocked cell.
		static void AssertDrivable(BlockMap bm, List<Vec2> path, BlockMap.EBlockFlag flags)
		{
			for (int i = 1; i < path.Count; i++)
				Assert.True(bm.Linecast(path[i - 1], path[i], 1, flags), "leg " + i + " crosses a blocked cell");
		}

		[Fact]
		public void UnitPathLeadsAroundAWallToItsGoal()
		{
			var bm = BattleFixture.Terrain(32f, 1f);
			for (int z = 0; z < 28; z++)
				BattleFixture.Block(bm, 16, z);
			var infantry = BattleFixture.Unit(UnitType.Infantry);
			var generator = new AStarPath(infantry);
			int ready = 0;
			generator.pathReady += () => ready++;

			generator.RequestPath(new Vector3(-10f, 0f, -10f), new Vector3(10f, 0f, -10f), BlockMap.EBlockFlag.None);

			Assert.Equal(1, ready);
			Assert.True(generator.PathValid);
			Assert.False(generator.PathSearchInProgress);
			Assert.Equal(PathGenerator.RequestResult.OK, generator.PathResult);
			var path = generator.currentPath;
			Assert.Equal(new Vec2(-10f, -10f), path[0]);
			Assert.Equal(new Vec2(10f, -10f), path[path.Count - 1]);
			Assert.Contains(path, p => p.z > 11f);
			AssertDrivable(bm, path, Path.GetMovementFlags(infantry));

			// Infantry-only ground in the gap stops a tank but not the infantry.
			for (int z = 28; z < 32; z++)
				BattleFixture.Block(bm, 16, z, BlockMap.EBlockFlag.RestrictHeavyVehicle);
			var tank = new AStarPath(BattleFixture.Unit(UnitType.Armor));
			tank.RequestPath(new Vector3(-10f, 0f, -10f), new Vector3(10f, 0f, -10f), BlockMap.EBlockFlag.None);
			Assert.Equal(Path.PathResult.PartialPath, tank.PathResult);
			Assert.True(tank.currentPath[tank.currentPath.Count - 1].x < 0f);
		}

		[Fact]
		public void UnreachableGoalGivesPartialPathToTheNearestReachablePlace()
		{
			var bm = BattleFixture.Terrain(32f, 1f);
			// A closed ring of cells 20..26 around the goal at cell 23 (world 7.5).
			for (int i = 20; i <= 26; i++)
			{
				BattleFixture.Block(bm, i, 20); BattleFixture.Block(bm, i, 26);
				BattleFixture.Block(bm, 20, i); BattleFixture.Block(bm, 26, i);
			}
			var generator = new AStarPath(BattleFixture.Unit(UnitType.Infantry));
			generator.RequestPath(new Vector3(-10f, 0f, -10f), new Vector3(7.5f, 0f, 7.5f), BlockMap.EBlockFlag.None);

			Assert.True(generator.PathValid);
			Assert.Equal(Path.PathResult.PartialPath, generator.PathResult);
			Vec2 end = generator.currentPath[generator.currentPath.Count - 1];
			Assert.InRange((end - new Vec2(7.5f, 7.5f)).magnitude, 3f, 4.3f);

			// The override mask lifts the restriction: the same request then reaches the goal.
			generator.RequestPath(new Vector3(-10f, 0f, -10f), new Vector3(7.5f, 0f, 7.5f), BlockMap.EBlockFlag.RestrictInfantry);
			Assert.Equal(Path.PathResult.Success, generator.PathResult);
		}

		[Fact]
		public void IslandProbeReportsAGoalShutInASmallPocket()
		{
			var bm = BattleFixture.Terrain(64f, 1f);
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			logic.enableIslandDetectorPathfinder = true;
			// A pocket of 5×5 free cells around the goal (cell 10, world -21.5).
			for (int i = 7; i <= 13; i++)
			{
				BattleFixture.Block(bm, i, 7); BattleFixture.Block(bm, i, 13);
				BattleFixture.Block(bm, 7, i); BattleFixture.Block(bm, 13, i);
			}
			var generator = new AStarPath(BattleFixture.Unit(UnitType.Infantry));
			generator.RequestPath(new Vector3(20f, 0f, 20f), new Vector3(-21.5f, 0f, -21.5f), BlockMap.EBlockFlag.None);
			Assert.Equal(Path.PathResult.PartialPath, generator.PathResult);
			Assert.Empty(generator.currentPath);

			// A bounded request skips the probe and searches forward.
			generator.RequestPath(new Vector3(20f, 0f, 20f), new Vector3(-21.5f, 0f, -21.5f), BlockMap.EBlockFlag.None, 200f);
			Assert.Equal(Path.PathResult.PartialPath, generator.PathResult);
			Assert.NotEmpty(generator.currentPath);

			// Open ground: the probe gets out of its radius and the forward search reaches the goal.
			generator.RequestPath(new Vector3(20f, 0f, 20f), new Vector3(20f, 0f, -20f), BlockMap.EBlockFlag.None);
			Assert.Equal(Path.PathResult.Success, generator.PathResult);
			Assert.Equal(2, generator.currentPath.Count);
		}

		[Fact]
		public void GridIsCenteredOnTheOriginAndFootprintsIndexFromTheirCorner()
		{
			// The comment's example: 1024 m at a grid of 0.5 gives sizeX 2048 and biasX -512.
			var bm = BattleFixture.Terrain(1024f, 0.5f);
			Assert.Equal(2048, bm.sizeX);
			Assert.Equal(2048, bm.sizeZ);
			Assert.Equal(-512f, bm.toWorldBiasX);
			Assert.Equal(-512f, bm.toWorldBiasZ);
			// sizeX 2048, size 5: 2·2048 + 2 = 4098.
			Assert.Equal(4098, bm.GetUnitCenterOffset(5));
			// A 2.5 m footprint is 5 cells; its world center comes back from snapping.
			Assert.Equal(new Vec2(10.25f, -3.25f), bm.SnapToBlock(new Vec2(10.3f, -3.2f), 2.5f));
		}

		[Fact]
		public void FootprintMarksAndProbesFollowTheCircleAndTheGridEdge()
		{
			var bm = BattleFixture.Terrain(32f, 1f);
			var dyn = BlockMap.EBlockFlag.Dynamic;

			// Marking twice and unmarking once clears the bits: there is no reference count.
			bm.MarkBlockmap(new Vec2(0f, 0f), 4f, dyn);
			bm.MarkBlockmap(new Vec2(0f, 0f), 4f, dyn);
			Assert.False(bm.IsBLockFree(new Vec2(0f, 0f), 1f, dyn));
			bm.UnmarkBlockmap(new Vec2(0f, 0f), 4f, dyn);
			Assert.True(bm.IsBLockFree(new Vec2(0f, 0f), 1f, dyn));

			// Size 4 rows are 2,4,4,2 wide: a blocked corner cell does not restrict the footprint,
			// a blocked edge-middle cell does.
			int corner = 10 * bm.sizeX + 10;
			BattleFixture.Block(bm, 10, 10, dyn);
			Assert.False(bm.IsBlockRestricted(corner, 4, dyn));
			BattleFixture.Block(bm, 11, 10, dyn);
			Assert.True(bm.IsBlockRestricted(corner, 4, dyn));

			// Overlap probing clears Dynamic on the first footprint, even bits set before.
			bm.map[2 * bm.sizeX + 2] |= dyn;
			Assert.True(bm.OverlapBlocks(new Vec2(-13.5f, -13.5f), 1f, new Vec2(-13.5f, -13.5f), 1f));
			Assert.False(bm.OverlapBlocks(new Vec2(-13.5f, -13.5f), 1f, new Vec2(5.5f, 5.5f), 1f));
			Assert.Equal(BlockMap.EBlockFlag.None, bm.map[2 * bm.sizeX + 2] & dyn);

			// A footprint that would leave the grid is not free, instead of being clamped.
			Assert.True(bm.IsBLockFree(new Vec2(-15.6f, 0f), 1f, dyn));
			Assert.False(bm.IsBLockFree(new Vec2(-16.5f, 0f), 1f, dyn));
			Assert.False(bm.IsBLockFree(new Vec2(-15.6f, 0f), 2f, dyn));
		}

		[Fact]
		public void ProjectionStopsAtTheLastFreeStepBeforeAnObstacle()
		{
			var bm = BattleFixture.Terrain(32f, 1f);
			var flags = BlockMap.EBlockFlag.RestrictInfantry;
			// Open ground: the destination itself comes back.
			Assert.Equal(new Vec2(3.2f, 0.5f), bm.ProjectPosition(new Vec2(0f, 0.5f), new Vec2(3.2f, 0.5f), 1f, flags));
			// 3.2 m gives 6 steps covering 0..2.5 m; the cell x 2..3 (grid 18) blocks the step at 2.0.
			BattleFixture.Block(bm, 18, 16, flags);
			Assert.Equal(new Vec2(1.5f, 0.5f), bm.ProjectPosition(new Vec2(0f, 0.5f), new Vec2(3.2f, 0.5f), 1f, flags));
			// A unit's projected position goes through its own movement flags and override mask.
			var generator = new AStarPath(BattleFixture.Unit(UnitType.Infantry));
			Assert.Equal(new Vec2(1.5f, 0.5f), generator.RequestProjectedPosition(new Vec2(0f, 0.5f), new Vec2(3.2f, 0.5f), BlockMap.EBlockFlag.None));
			Assert.Equal(new Vec2(3.2f, 0.5f), generator.RequestProjectedPosition(new Vec2(0f, 0.5f), new Vec2(3.2f, 0.5f), flags));
			Assert.False(generator.RequestPosition(new Vector3(2.5f, 0f, 0.5f), BlockMap.EBlockFlag.None));
			Assert.True(generator.RequestPosition(new Vector3(2.5f, 0f, 0.5f), flags));
		}
	}
}
