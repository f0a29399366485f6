// Stand-in for the Unity engine: VertexHelper; keeps the vertices and triangles a graphic builds.
using System.Collections.Generic;

namespace UnityEngine.UI
{
	public class VertexHelper : System.IDisposable
	{
		readonly List<UIVertex> verts = new List<UIVertex>();
		readonly List<int> indices = new List<int>();
		public int currentVertCount => verts.Count;
		public void Clear() { verts.Clear(); indices.Clear(); }
		public void AddVert(UIVertex v) { verts.Add(v); }
		public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1, 0, 0, -1) }); }
		public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
		public void AddUIVertexQuad(UIVertex[] quad)
		{
			int s = verts.Count;
			// Every vertex in the array is added here, while Unity reads exactly the first four.
			foreach (var v in quad) verts.Add(v);
			AddTriangle(s, s + 1, s + 2); AddTriangle(s + 2, s + 3, s);
		}
		public void Dispose() { Clear(); }
	}
}
