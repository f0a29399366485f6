// Stand-in for the Unity engine: AudioLowPassFilter; keeps its cutoff settings, filters nothing.
namespace UnityEngine
{
	public sealed class AudioLowPassFilter : Behaviour
	{
		public float cutoffFrequency { get; set; } = 5000f;
		public float lowpassResonanceQ { get; set; } = 1f;
		public AnimationCurve customCutoffCurve { get; set; }
	}
}
