// Stand-in for the Unity engine: ShadowResolution of QualitySettings.
namespace UnityEngine
{
	public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
}
