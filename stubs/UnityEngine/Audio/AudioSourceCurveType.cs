// Stand-in for the Unity engine: AudioSourceCurveType, which custom curve of an AudioSource.
namespace UnityEngine
{
	public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
}
