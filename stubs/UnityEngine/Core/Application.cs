// Stand-in for the Unity engine: Application. Data folders come from the environment variable GAME_DATA_DIR
// (default ~/.local/share/game); Quit asks StandIn.Player to stop; log events are raised by Debug; there is no browser, so
// OpenURL prints the address it would open.
using System;
using System.IO;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived, logMessageReceivedThreaded;
		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			logMessageReceived?.Invoke(condition, stackTrace, type);
			logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
		}

		static string Root
		{
			get
			{
				string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
				if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "game");
				return dir.Replace('\\', '/').TrimEnd('/');
			}
		}
		public static string dataPath => Root;
		public static string persistentDataPath => Root;
		// Unity keeps this folder in existence, so it is made on first use.
		public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "game")).FullName.Replace('\\', '/');
		public static string identifier => "";
		public static string version => "1.0";
		public static bool isPlaying => true;
		public static bool isEditor => false;
		public static bool isFocused => true;
		public static RuntimePlatform platform
		{
			get
			{
				if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
				if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
				return RuntimePlatform.LinuxPlayer;
			}
		}
		public static void Quit() => StandIn.Player.Quit();
		public static void Quit(int exitCode) => StandIn.Player.Quit();
		public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);
	}
}
