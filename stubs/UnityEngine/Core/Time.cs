// Stand-in for the Unity engine: Time; StandIn.Player advances it on each stepped frame (real time is the stepped unscaled time).
namespace UnityEngine
{
	public static class Time
	{
		internal static float timeField, deltaField, unscaledTimeField, unscaledDeltaField, fixedTimeField, levelLoadTime;
		internal static int frameCountField;
		internal static bool inFixed;
		static float scale = 1f, fixedDelta = 0.02f;

		public static float time => inFixed ? fixedTimeField : timeField;
		public static float deltaTime => inFixed ? fixedDelta : deltaField;
		public static float unscaledTime => unscaledTimeField;
		public static float unscaledDeltaTime => unscaledDeltaField;
		public static float fixedDeltaTime { get => fixedDelta; set => fixedDelta = value > 0.0001f ? value : 0.0001f; }
		public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }
		public static int frameCount => frameCountField;
		public static float realtimeSinceStartup => unscaledTimeField;
		public static float timeSinceLevelLoad => timeField - levelLoadTime;
		public static float maximumDeltaTime { get; set; } = 0.3333333f;
	}
}
