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
		public static event UpdatedEventHandler Updated { add { value(); } remove { } }
		static string Value(string key) => (Environment.GetEnvironmentVariable("GAME_REMOTE_SETTINGS") ?? "").Split(';')
			.Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2 && p[0].Trim() == key).Select(p => p[1].Trim()).LastOrDefault();
		public static bool GetBool(string key, bool defaultValue = false) => bool.TryParse(Value(key), out bool b) ? b : defaultValue;
	}
}
