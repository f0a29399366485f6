// Stand-in for the Unity engine: AudioLowPassFilter; keeps its cutoff settings, filters nothing.
namespace UnityEngine
{
	public sealed class AudioLowPassFilter : Behaviour
	{
		public AnimationCurve customCutoffCurve { get; set; }
	}
}
