// Stand-in for the Unity engine: AudioSettings; the audio clock (dspTime) runs with the frames' unscaled time.
namespace UnityEngine
{
	public sealed class AudioSettings
	{
		public static double dspTime => Time.unscaledTime;
	}
}
