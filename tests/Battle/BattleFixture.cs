using Kite;
using UnityEngine;

namespace Tests
{
	// The least of a battle level the rules under test look up: the meta game (surface types), the
	// game logic (tuning assets) and the terrain with its block map, made the way a level holds them.
	static class BattleFixture
	{
		internal static GameLogic Level()
		{
			UnityEngine.StandIn.Player.Reset();
			var meta = new GameObject("MetaGame").AddComponent<MetaGame>();
			meta.surfaceTypes.field = new SurfaceTypes.SurfaceType();
			new GameObject("Multiplayer").AddComponent<Multiplayer>();
			new GameObject("PlayerProfile").AddComponent<PlayerProfile>();
			var logic = new GameObject("GameLogic").AddComponent<GameLogic>();
			logic.damageSystemPrototype = ScriptableObject.CreateInstance<DamageSystemPrototype>();
			new GameObject("TerrainManager").AddComponent<TerrainManager>();
			return logic;
		}

		// A block map of size×size metres laid on the level's terrain, all open ground.
		internal static BlockMap Terrain(float size, float grid)
		{
			Level();
			var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
			terrain.surfaceMap = ScriptableObject.CreateInstance<SurfaceMap>();
			terrain.surfaceMap.blockMap = new BlockMap(size, size, grid, false);
			return terrain.surfaceMap.blockMap;
		}

		internal static void Block(BlockMap bm, int x, int z, BlockMap.EBlockFlag flags = BlockMap.EBlockFlag.RestrictAll)
		{
			bm.map[z * bm.sizeX + x] |= flags;
		}

		internal static ServerUnit Unit(UnitType type, float unitSize = 1f, Vector3 position = default, float yaw = 0f)
		{
			var prototype = ScriptableObject.CreateInstance<UnitPrototype>();
			prototype.type = type;
			prototype.unitSize = unitSize;
			prototype.prototypeName = type.ToString();
			var unit = new ServerUnit { prototype = prototype, state = new UnitState() };
			unit.state.serverState.position = position;
			unit.state.serverState.yaw = Angle.FromDegrees(yaw);
			return unit;
		}
	}
}
