// Stand-in for the Unity engine: VideoClip; keeps its length, holds no frames.
namespace UnityEngine.Video
{
	public sealed class VideoClip : Object
	{
		public double length { get; internal set; }
	}
}
