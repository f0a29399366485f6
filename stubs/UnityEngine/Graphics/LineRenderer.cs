// Stand-in for the Unity engine: LineRenderer; keeps its points and widths.
namespace UnityEngine
{
	public sealed class LineRenderer : Renderer
	{
		Vector3[] points = new Vector3[0];
		public float startWidth { get; set; } = 1f;
		public float endWidth { get; set; } = 1f;
		public bool loop { get; set; }
		public int positionCount { get => points.Length; set { var p = new Vector3[value]; System.Array.Copy(points, p, System.Math.Min(value, points.Length)); points = p; } }
		public void SetPosition(int index, Vector3 position) { points[index] = position; }
		public Vector3 GetPosition(int index) => points[index];
	}
}
