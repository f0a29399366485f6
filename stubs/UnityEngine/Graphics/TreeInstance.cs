// Stand-in for the Unity engine: TreeInstance, one tree placed on a terrain (position normalized to the terrain size).
namespace UnityEngine
{
	public struct TreeInstance
	{
		public Vector3 position;
		public float widthScale, heightScale, rotation;
		public Color32 color, lightmapColor;
		public int prototypeIndex;
	}
}
