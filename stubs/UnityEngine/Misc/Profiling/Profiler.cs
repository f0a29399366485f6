// Stand-in for the Unity engine: Profiler (UnityEngine.Profiling); samples are counted, memory figures come from the .NET runtime.
namespace UnityEngine.Profiling
{
	public static class Profiler
	{
		static int depth;
		public static bool enabled { get; set; }
		public static void BeginSample(string name) { depth++; }
		public static void BeginSample(string name, Object targetObject) { depth++; }
		public static void EndSample() { if (depth > 0) depth--; }
	}
}
