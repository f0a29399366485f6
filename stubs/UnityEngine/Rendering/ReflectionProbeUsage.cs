// Stand-in for the Unity engine: ReflectionProbeUsage of a renderer (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
	public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
