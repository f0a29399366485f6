// Stand-in for the Unity engine: WindZoneMode.
namespace UnityEngine
{
	public enum WindZoneMode { Directional = 0, Spherical = 1 }
}
