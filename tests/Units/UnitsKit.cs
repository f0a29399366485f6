using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Kite;
using UnityEngine;

namespace Tests
{
	// Whole units made the way the game makes them: GameLogic.CreateUnit from a UnitPrototype whose
	// server model is set up by InitModel, as GameLogic.Start does for each prototype asset.
	static class UnitsKit
	{
		internal static GameLogic World(float size = 200f)
		{
			BattleFixture.Terrain(size, 1f);
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			Serialized(logic.damageSystemPrototype);
			new GameObject("WeatherControl").AddComponent<WeatherControl>();
			// The parts of GameLogic.Start the server side of units rests on.
			logic.gameObject.AddComponent<StatisticsSystem>();
			logic.voiceSystem = logic.gameObject.AddComponent<VoiceSystem>();
			logic.proximitySystem = new UnitProximitySystem();
			logic.unitGrid = new UnitGrid();
			MetaGameSingleton<PlayerProfile>.instance.skillSystemPrototype = Serialized(ScriptableObject.CreateInstance<SkillSystemPrototype>());
			new GameObject("SkillSystem").AddComponent<SkillSystem>().InitDefaultSkills();
			new GameObject("MissionHelper").AddComponent<MissionHelper>();
			logic.unitStore = new GameObject("UnitStore");
			logic.buildingStore = new GameObject("BuildingStore");
			logic.bridgeStore = new GameObject("BridgeStore");
			logic.OnCreatePlayer(PlayerId.Player2);
			logic.endCountDownFrame = 0; // ServerStart without a multiplayer prototype: no start countdown
			return logic;
		}

		// What units need to run their own server updates (Step): surfaces, the mission, an empty prop map.
		internal static GameLogic LiveWorld(float size = 200f)
		{
			var logic = World(size);
			Serialized(MetaGame.instance.surfaceTypes).OnAfterDeserialize();
			new GameObject("Mission").AddComponent<Mission>();
			new GameObject("VisibilitySystem").AddComponent<VisibilitySystem>();
			WeatherControl.Instance.currentWeatherSetup = new WeatherControl.WeatherSetup { sightRangeMultiplier = 1f };
			var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
			terrain.mapWidth = (int)size;
			logic.proximitySystem = new UnitProximitySystem(); // its grid is sized from the map width
			terrain.surfaceMap.propMap = new PropMap();
			terrain.surfaceMap.propMap.Init();
			var cells = terrain.surfaceMap.propMap.propMap;
			for (int i = 0; i < cells.Length; i++)
				cells[i] = new PropGrid(); // a level's serialized prop grid holds no null cell
			return logic;
		}

		// Server frames of every live unit, in the order GameLogic.ServerUpdate runs them.
		internal static void Step(int frames)
		{
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			for (int f = 0; f < frames; f++, logic.frameCount++)
				InTick(() =>
				{
					logic.proximitySystem.ServerUpdate();
					foreach (var u in logic.activeServerUnits.ToArray())
						if (!u.isDestroyed)
							u.ServerUpdate();
				});
		}

		// Runs server code as inside GameLogic's tick: events go to a state slot for the client
		// (there is none here, so they are dropped) instead of being dispatched at once.
		internal static void InTick(Action server)
		{
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			var writeTo = typeof(GameLogic).GetField("serverWriteTo", BindingFlags.Instance | BindingFlags.NonPublic);
			writeTo.SetValue(logic, 0);
			try { server(); }
			finally { writeTo.SetValue(logic, -1); }
			var slot = ((Array)typeof(GameLogic).GetField("serverStates", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(logic)).GetValue(0);
			((IList)slot.GetType().GetField("events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(slot)).Clear();
		}

		internal static UnitPrototype Prototype(UnitType type, ServerModel model = null, Subtype subtype = default, DriverType driver = DriverType.PathDriver)
		{
			var p = ScriptableObject.CreateInstance<UnitPrototype>();
			Serialized(p);
			p.type = type;
			p.subtype = subtype;
			p.prototypeName = type.ToString();
			p.unitSize = 1f;
			// The prefab the client unit is cloned from: the unit and the game's plainest (prototyping) feedback.
			p.unitSkeleton = new GameObject(p.prototypeName);
			p.unitSkeleton.AddComponent<Unit>();
			p.unitSkeleton.AddComponent<DummyFeedback>();
			p.drivers = new[] { Serialized(new DriverInfo { properties = new DriverProperties { type = driver } }) };
			p.serverModel = model ?? new InfantryServerModel();
			p.serverModel.InitModel(p);
			return p;
		}

		internal static ServerUnit Create(UnitPrototype p, Vector3 pos, PlayerId player = PlayerId.Player1)
		{
			return MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(p, pos, Quaternion.identity, player);
		}

		// An asset loaded by the engine never holds null in a serialized field of a plain class, array
		// or list type; this gives a fresh asset the same empty values.
		internal static T Serialized<T>(T o, int depth = 0) where T : class
		{
			if (o == null || depth > 4)
				return o;
			foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				var t = f.FieldType;
				if (f.IsInitOnly || f.GetValue(o) != null || typeof(UnityEngine.Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t))
					continue;
				if (f.IsPublic == false && f.GetCustomAttribute<SerializeField>() == null)
					continue;
				if (t == typeof(string))
					f.SetValue(o, "");
				else if (t.IsArray)
					f.SetValue(o, Array.CreateInstance(t.GetElementType(), 0));
				else if (typeof(IList).IsAssignableFrom(t) && !t.IsAbstract)
					f.SetValue(o, Activator.CreateInstance(t));
				else if (t.IsClass && !t.IsAbstract && (t.Attributes & TypeAttributes.Serializable) != 0 && t.GetConstructor(Type.EmptyTypes) != null)
					f.SetValue(o, Serialized(Activator.CreateInstance(t), depth + 1));
			}
			return o;
		}
	}
}
