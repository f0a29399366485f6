// Stand-in for the Unity engine: UI Shadow effect; keeps its colour and distance.
namespace UnityEngine.UI
{
	public class Shadow : BaseMeshEffect
	{
		public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
		public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
	}
}
