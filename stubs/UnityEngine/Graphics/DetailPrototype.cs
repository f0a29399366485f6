// Stand-in for the Unity engine: DetailPrototype, a grass or detail mesh a terrain scatters.
namespace UnityEngine
{
	public sealed class DetailPrototype
	{
		public GameObject prototype { get; set; }
	}
}
