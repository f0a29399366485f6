// Stand-in for the Unity engine: ParticleSystemRenderer; keeps its settings.
namespace UnityEngine
{
	public sealed class ParticleSystemRenderer : Renderer
	{
		public Mesh mesh { get; set; }
	}
}
