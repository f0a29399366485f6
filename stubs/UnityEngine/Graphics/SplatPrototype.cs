// Stand-in for the Unity engine: SplatPrototype, a texture layer painted on a terrain.
namespace UnityEngine
{
	public sealed class SplatPrototype
	{
		public Texture2D texture { get; set; }
		public Texture2D normalMap { get; set; }
		public Vector2 tileSize { get; set; } = new Vector2(15, 15);
		public Vector2 tileOffset { get; set; }
		public Color specular { get; set; }
		public float smoothness { get; set; }
	}
}
