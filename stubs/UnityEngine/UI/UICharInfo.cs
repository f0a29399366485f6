// Stand-in for the Unity engine: UICharInfo, where one character of a text was placed.
namespace UnityEngine
{
	public struct UICharInfo
	{
		public Vector2 cursorPos;
		public float charWidth;
	}
}
