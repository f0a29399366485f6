// Stand-in for the Unity engine: AudioMixer; keeps the exposed parameters set on it (unset ones read as 0 dB).
using System.Collections.Generic;

namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		readonly Dictionary<string, float> values = new Dictionary<string, float>();
		public AudioMixerGroup outputAudioMixerGroup { get; set; }
		public bool SetFloat(string name, float value) { values[name] = value; return true; }
		public bool GetFloat(string name, out float value) { if (!values.TryGetValue(name, out value)) value = 0f; return true; }
	}
}
