// Stand-in for the Unity engine: LightShadows of a light.
namespace UnityEngine
{
	public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
}
