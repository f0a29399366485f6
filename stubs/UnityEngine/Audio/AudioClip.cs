// Stand-in for the Unity engine: AudioClip; keeps its length, plays nothing.
namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		public float length { get; internal set; }
		public int frequency { get; internal set; } = 44100;
		public int channels { get; internal set; } = 1;
		public int samples => (int)(length * frequency);
	}
}
