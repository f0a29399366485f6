// Stand-in for the Unity engine: PlayMode of a legacy Animation.
namespace UnityEngine
{
	public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
}
