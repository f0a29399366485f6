// Stand-in for the Unity engine: AudioRolloffMode of an AudioSource.
namespace UnityEngine
{
	public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
}
