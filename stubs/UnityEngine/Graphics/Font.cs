// Stand-in for the Unity engine: Font; keeps its name and size, rasterizes nothing.
namespace UnityEngine
{
	public sealed class Font : Object
	{
		public int fontSize { get; private set; } = 16;
		public Font() { }
		public Font(string name) { this.name = name; }
	}
}
