// Stand-in for the Unity engine: Shader; Find returns a named shader, PropertyToID numbers names, globals are kept.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
		internal static readonly ShaderProperties globals = new ShaderProperties();

		public static Shader Find(string name)
		{
			if (name == null) return null;
			// Any unknown name gets a new shader here, unlike Unity, where Find returns null when
			// no shader has that name.
			if (!shaders.TryGetValue(name, out var s)) shaders[name] = s = new Shader { name = name };
			return s;
		}
		public static int PropertyToID(string name)
		{
			lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
		}
		public static void SetGlobalFloat(string name, float value) { globals.Set(PropertyToID(name), value); }
		public static void SetGlobalFloat(int id, float value) { globals.Set(id, value); }
		public static void SetGlobalVector(string name, Vector4 value) { globals.Set(PropertyToID(name), value); }
		public static void SetGlobalVector(int id, Vector4 value) { globals.Set(id, value); }
		public static void SetGlobalColor(string name, Color value) { globals.Set(PropertyToID(name), value); }
		public static void SetGlobalColor(int id, Color value) { globals.Set(id, value); }
		public static void SetGlobalTexture(string name, Texture value) { globals.Set(PropertyToID(name), value); }
		public static void SetGlobalTexture(int id, Texture value) { globals.Set(id, value); }
		public static void EnableKeyword(string keyword) { globals.Set(PropertyToID("keyword:" + keyword), true); }
		public static void DisableKeyword(string keyword) { globals.Set(PropertyToID("keyword:" + keyword), false); }
	}
}
