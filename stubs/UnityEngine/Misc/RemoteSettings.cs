// Stand-in for the Unity engine: RemoteSettings; no remote configuration service is reachable, so a key answers the value the
// setting GAME_REMOTE_SETTINGS gives it ("Key=value;Key2=value"), as the engine answers from its cache when offline, else its
// default. The fetch fails at once, so Updated is raised for a handler as it is added.
using System;
using System.Linq;

namespace UnityEngine
{
	public class RemoteSettings
	{
		public delegate void UpdatedEventHandler();
		static UpdatedEventHandler updated;
		public static event UpdatedEventHandler Updated { add { updated += value; value(); } remove { updated -= value; } }
		static string Value(string key) => (Environment.GetEnvironmentVariable("GAME_REMOTE_SETTINGS") ?? "").Split(';')
			.Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2 && p[0].Trim() == key).Select(p => p[1].Trim()).LastOrDefault();
		public static bool GetBool(string key, bool defaultValue = false) => bool.TryParse(Value(key), out bool b) ? b : defaultValue;
		public static int GetInt(string key, int defaultValue = 0) => int.TryParse(Value(key), out int i) ? i : defaultValue;
		public static float GetFloat(string key, float defaultValue = 0f) => float.TryParse(Value(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
		public static string GetString(string key, string defaultValue = "") => Value(key) ?? defaultValue;
		public static bool HasKey(string key) => Value(key) != null;
	}
}
