// Stand-in for the Unity engine: RemoteSettings; no remote configuration service is reachable, so every key answers its default.
namespace UnityEngine
{
	public class RemoteSettings
	{
		public delegate void UpdatedEventHandler();
		public static event UpdatedEventHandler Updated;
		public static bool GetBool(string key, bool defaultValue = false) => defaultValue;
		public static int GetInt(string key, int defaultValue = 0) => defaultValue;
		public static float GetFloat(string key, float defaultValue = 0f) => defaultValue;
		public static string GetString(string key, string defaultValue = "") => defaultValue;
		public static bool HasKey(string key) => false;
	}
}
