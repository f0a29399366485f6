// Stand-in for the Unity engine: RenderTextureReadWrite (colour space of a RenderTexture).
namespace UnityEngine
{
	public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
}
