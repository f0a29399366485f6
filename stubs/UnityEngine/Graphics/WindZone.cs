// Stand-in for the Unity engine: WindZone; keeps its wind settings.
namespace UnityEngine
{
	public sealed class WindZone : Component
	{
		public WindZoneMode mode { get; set; }
		public float radius { get; set; } = 20f;
		public float windMain { get; set; } = 1f;
	}
}
