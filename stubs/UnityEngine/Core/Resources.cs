// Stand-in for the Unity engine: Resources. Assets come from what the host registered, then from files under
// Application.dataPath/Resources (text files load as TextAsset); missing art gives a blank placeholder of the asked type.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
		static readonly HashSet<string> textExtensions = new HashSet<string> { ".txt", ".json", ".xml", ".csv", ".bytes", ".html", ".htm", ".yaml", ".fnt" };
		static string Root => Path.Combine(Application.dataPath, "Resources");
		static string Key(string path, Type type) => type.FullName + "|" + path.Replace('\\', '/').Trim('/');

		internal static void Register(string path, Object asset) => cache[Key(path, asset.GetType())] = asset;

		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
		public static Object Load(string path) => Load(path, typeof(Object));
		public static Object Load(string path, Type systemTypeInstance)
		{
			if (path == null) return null;
			foreach (var kv in cache)
				if (kv.Value && kv.Key.EndsWith("|" + path.Replace('\\', '/').Trim('/')) && systemTypeInstance.IsInstanceOfType(kv.Value)) return kv.Value;
			string key = Key(path, systemTypeInstance);
			// For a missing asset Unity returns null; here a blank 1x1 texture or sprite, an
			// inactive GameObject or a new ScriptableObject named after the path is made and
			// cached.
			Object o = FromFile(path, systemTypeInstance) ?? Placeholder(path, systemTypeInstance);
			if (o != null) cache[key] = o;
			return o;
		}
		static Object FromFile(string path, Type type)
		{
			// Only text assets load from disk; Unity also loads other imported asset kinds, which
			// here come only from Register or a placeholder.
			if (!type.IsAssignableFrom(typeof(TextAsset))) return null;
			string full = Path.Combine(Root, path.Replace('\\', '/'));
			string dir = Path.GetDirectoryName(full);
			if (!Directory.Exists(dir)) return null;
			foreach (var f in Directory.GetFiles(dir, Path.GetFileName(full) + ".*"))
				if (textExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
					return new TextAsset(File.ReadAllBytes(f)) { name = Path.GetFileNameWithoutExtension(f) };
			return null;
		}
		static Object Placeholder(string path, Type type)
		{
			string n = Path.GetFileName(path.Replace('\\', '/'));
			if (type == typeof(Texture) || type == typeof(Texture2D)) return new Texture2D(1, 1) { name = n };
			if (type == typeof(Sprite)) { var s = Sprite.Create(new Texture2D(1, 1) { name = n }, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f)); s.name = n; return s; }
			if (type == typeof(GameObject))
			{
				var g = new GameObject(n);
				g.SetActive(false);
				Object.DontDestroyOnLoad(g);
				return g;
			}
			if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) { var so = ScriptableObject.CreateInstance(type); so.name = n; return so; }
			return null;
		}
		public static T[] LoadAll<T>(string path) where T : Object
		{
			var l = new List<T>();
			foreach (var o in LoadAll(path, typeof(T))) l.Add((T)o);
			return l.ToArray();
		}
		public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
		// What was registered at or under the path, then the loadable files of that folder.
		public static Object[] LoadAll(string path, Type systemTypeInstance)
		{
			string p = (path ?? "").Replace('\\', '/').Trim('/');
			var r = new List<Object>();
			foreach (var kv in cache)
			{
				string kp = kv.Key.Substring(kv.Key.IndexOf('|') + 1);
				if (kv.Value && systemTypeInstance.IsInstanceOfType(kv.Value) && (p.Length == 0 || kp == p || kp.StartsWith(p + "/")) && !r.Contains(kv.Value)) r.Add(kv.Value);
			}
			string dir = Path.Combine(Root, p);
			if (Directory.Exists(dir) && systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
				foreach (var f in Directory.GetFiles(dir))
				{
					var o = Load((p.Length > 0 ? p + "/" : "") + Path.GetFileNameWithoutExtension(f), typeof(TextAsset));
					if (o != null && !r.Contains(o)) r.Add(o);
				}
			return r.ToArray();
		}
		public static T[] FindObjectsOfTypeAll<T>() where T : Object
		{
			var l = new List<T>();
			foreach (var o in FindObjectsOfTypeAll(typeof(T))) l.Add((T)o);
			return l.ToArray();
		}
		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			var r = StandIn.Player.FindObjects(type, true);
			foreach (var o in cache.Values) if (o && type.IsInstanceOfType(o) && !r.Contains(o)) r.Add(o);
			return r.ToArray();
		}
		/// <summary>
		/// Unloads nothing, unlike Unity.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation(true);
	}
}
