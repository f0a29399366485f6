// Stand-in for the Unity engine: CanvasRenderer; keeps alpha and colour, renders nothing.
namespace UnityEngine
{
	public sealed class CanvasRenderer : Component
	{
		public Color color = Color.white;
		public float alpha = 1f;
		public bool cull;
		public void SetColor(Color c) { color = c; }
		public Color GetColor() { return color; }
		public void SetAlpha(float a) { alpha = a; }
		public float GetAlpha() { return alpha; }
	}
}
