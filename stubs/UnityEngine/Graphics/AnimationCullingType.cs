// Stand-in for the Unity engine: AnimationCullingType of a legacy Animation.
namespace UnityEngine
{
	public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }
}
