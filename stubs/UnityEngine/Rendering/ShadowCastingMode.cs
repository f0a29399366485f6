// Stand-in for the Unity engine: ShadowCastingMode of a renderer (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
