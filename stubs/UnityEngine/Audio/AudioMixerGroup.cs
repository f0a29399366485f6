// Stand-in for the Unity engine: AudioMixerGroup, a named group of an AudioMixer.
namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object
	{
		public AudioMixer audioMixer { get; set; }
	}
}
