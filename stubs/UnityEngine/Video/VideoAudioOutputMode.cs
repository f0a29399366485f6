// Stand-in for the Unity engine: VideoAudioOutputMode of a VideoPlayer.
namespace UnityEngine.Video
{
	public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
}
