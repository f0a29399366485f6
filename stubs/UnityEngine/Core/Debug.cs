// Stand-in for the Unity engine: Debug; messages go to the console (errors and warnings to stderr) and to Application's log events; drawing is a no-op.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static bool developerConsoleVisible { get; set; }

		static string Text(object message) => message == null ? "Null" : message.ToString();
		internal static void Write(LogType type, string text, string stackTrace)
		{
			if (type == LogType.Log) Console.Out.WriteLine(text);
			else if (type == LogType.Exception) Console.Error.WriteLine("Exception: " + text + Environment.NewLine + stackTrace);
			else Console.Error.WriteLine((type == LogType.Warning ? "Warning: " : "Error: ") + text);
			Application.RaiseLog(text, stackTrace ?? "", type);
		}
		public static void Log(object message) => Write(LogType.Log, Text(message), null);
		/// <summary>
		/// The context object is dropped here and in every context overload below. Unity uses it to
		/// tie the message to that object in the editor.
		/// </summary>
		public static void Log(object message, Object context) => Log(message);
		public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
		public static void LogFormat(Object context, string format, params object[] args) => Log(string.Format(format, args));
		public static void LogWarning(object message) => Write(LogType.Warning, Text(message), null);
		public static void LogWarning(object message, Object context) => LogWarning(message);
		public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
		public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarning(string.Format(format, args));
		public static void LogError(object message) => Write(LogType.Error, Text(message), Environment.StackTrace);
		public static void LogError(object message, Object context) => LogError(message);
		public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
		public static void LogErrorFormat(Object context, string format, params object[] args) => LogError(string.Format(format, args));
		public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
		public static void LogException(Exception exception, Object context) => LogException(exception);
		public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", Environment.StackTrace); }
		public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Text(message), Environment.StackTrace); }
		public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, Environment.StackTrace); }
		public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
		/// <summary>
		/// Unity pauses the editor here, but this stub does nothing.
		/// </summary>
		public static void Break() { }
	}
}
