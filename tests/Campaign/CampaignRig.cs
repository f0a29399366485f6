using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;

namespace Tests
{
	// What a mission scene holds for the campaign tests: the game's own components on plain objects, their
	// inspector references pointed at plain children (as a scene file leaves them), woken once filled.
	static class CampaignRig
	{
		public static void Reset()
		{
			Engine.Reset();
			string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "campaign-tests-" + Environment.ProcessId);
			// Deleting and recreating the folder, not just creating it, drops a profile a previous
			// test in the same process saved.
			if (Directory.Exists(dir)) Directory.Delete(dir, true);   // each test starts with no saved profile
			Directory.CreateDirectory(dir);
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", dir);
		}

		public static T Add<T>(Action<T> setup = null) where T : Component
		{
			var go = new GameObject(typeof(T).Name, typeof(RectTransform));
			// The object stays inactive while the component is added, filled and optionally
			// adjusted by setup, so the component does not wake with empty fields.
			go.SetActive(false);
			var c = go.AddComponent<T>();
			Fill(c, go.transform, 0);
			setup?.Invoke(c);
			go.SetActive(true);
			return c;
		}

		public static GameObject Child(Component parent, string path, params Type[] comps)
		{
			Transform t = parent.transform;
			foreach (var part in path.Split('/'))
			{
				var next = t.Find(part);
				// A missing path segment is created with a RectTransform and parented in local
				// space. Existing segments are reused, so asking for the same path twice returns
				// the same object.
				if (next == null) { next = new GameObject(part, typeof(RectTransform)).transform; next.SetParent(t, false); }
				t = next;
			}
			// Components the object already has are not added a second time.
			foreach (var c in comps) if (!t.gameObject.GetComponent(c)) t.gameObject.AddComponent(c);
			return t.gameObject;
		}

		public static T Fill<T>(T c) where T : Component { Fill(c, c.transform, 0); return c; }

		static void Fill(object target, Transform owner, int depth)
		{
			foreach (var f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
			{
				// Skips readonly fields, fields already holding a value (so setup and defaults
				// win), and fields the engine itself declares.
				if (f.IsInitOnly || f.GetValue(target) != null || f.DeclaringType.Assembly == typeof(Object).Assembly) continue;
				var t = f.FieldType;
				// An array is filled only when Make can build its element type, which is probed
				// with the name "x". It then gets 20 elements, each a child named after the field
				// plus its index, e.g. a field "slot" gets slot0 to slot19.
				if (t.IsArray && Make(t.GetElementType(), "x", owner) != null)
				{
					var a = Array.CreateInstance(t.GetElementType(), 20);
					for (int i = 0; i < a.Length; i++) a.SetValue(Make(t.GetElementType(), f.Name + i, owner), i);
					f.SetValue(target, a);
				}
				else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)) f.SetValue(target, Activator.CreateInstance(t));
				else if (Make(t, f.Name, owner) is object v) f.SetValue(target, v);
				else if (depth < 2 && t.IsClass && t.Assembly == typeof(Mission).Assembly && t.IsDefined(typeof(SerializableAttribute)) && t.GetConstructor(Type.EmptyTypes) != null)
				{
					// Nested serializable classes from the game's assembly with a parameterless
					// constructor are created and filled in turn. Depth stops this two levels
					// below the component, so a type that contains itself cannot recurse without
					// end.
					var o = Activator.CreateInstance(t);
					Fill(o, owner, depth + 1);
					f.SetValue(target, o);
				}
			}
		}

		/// <summary>
		/// Returns a new child object for GameObject or a concrete engine component type, a new
		/// instance for a concrete game ScriptableObject type, and null otherwise. GetComponent
		/// comes first, so a RectTransform request reuses the one the child was created with.
		/// </summary>
		static object Make(Type t, string name, Transform owner)
		{
			if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t) && !t.IsAbstract && t.Assembly == typeof(Object).Assembly)
			{
				var go = new GameObject(name, typeof(RectTransform));
				go.transform.SetParent(owner, false);
				if (t == typeof(GameObject)) return go;
				return go.GetComponent(t) ?? go.AddComponent(t);
			}
			if (typeof(ScriptableObject).IsAssignableFrom(t) && !t.IsAbstract && t.Assembly == typeof(Mission).Assembly) return ScriptableObject.CreateInstance(t);
			return null;
		}
	}
}
