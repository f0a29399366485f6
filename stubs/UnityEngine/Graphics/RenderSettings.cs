// Stand-in for the Unity engine: RenderSettings; keeps the scene lighting and fog values set on it.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public sealed class RenderSettings : Object
	{
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
		public static AmbientMode ambientMode { get; set; }
		public static SphericalHarmonicsL2 ambientProbe { get; set; }
		public static bool fog { get; set; }
		public static Color fogColor { get; set; } = Color.gray;
		public static float fogStartDistance { get; set; }
		public static float fogEndDistance { get; set; } = 300f;
		public static Material skybox { get; set; }
		public static Light sun { get; set; }
	}
}
