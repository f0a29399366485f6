// Stand-in for the Unity engine: DetailPrototype, a grass or detail mesh a terrain scatters.
namespace UnityEngine
{
	public sealed class DetailPrototype
	{
		public GameObject prototype { get; set; }
		public Texture2D prototypeTexture { get; set; }
		public float minWidth { get; set; } = 1f;
		public float maxWidth { get; set; } = 2f;
		public float minHeight { get; set; } = 1f;
		public float maxHeight { get; set; } = 2f;
	}
}
