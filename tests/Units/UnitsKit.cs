using System;
using System.Collections;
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
			return logic;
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
