// Stand-in for the Unity engine: QualitySettings; keeps the values set on it.
namespace UnityEngine
{
	public sealed class QualitySettings : Object
	{
		public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
		public static float shadowDistance { get; set; } = 150f;
		public static int vSyncCount { get; set; } = 1;
		public static int masterTextureLimit { get; set; }
		public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
		public static int antiAliasing { get; set; }
	}
}
