// Stand-in for the Unity engine: Terrain; SampleHeight reads its TerrainData heights; renders nothing.
namespace UnityEngine
{
	public sealed class Terrain : Behaviour
	{
		static Terrain active;
		public static Terrain activeTerrain => active != null ? active : (active = Object.FindObjectOfType<Terrain>());
		public TerrainData terrainData { get; set; }
		public bool drawHeightmap { get; set; } = true;
		public float detailObjectDistance { get; set; } = 80f;
		public Vector3 GetPosition() => transform.position;
		public float SampleHeight(Vector3 worldPosition)
		{
			if (terrainData == null) return 0f;
			var p = worldPosition - GetPosition();
			var s = terrainData.size;
			return terrainData.GetInterpolatedHeight(s.x > 0 ? p.x / s.x : 0f, s.z > 0 ? p.z / s.z : 0f);
		}
		public void Flush() { }
		void OnEnable() { active = this; }
	}
}
