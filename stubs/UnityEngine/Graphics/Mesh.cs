// Stand-in for the Unity engine: Mesh; keeps its vertex arrays and triangles; RecalculateBounds/RecalculateNormals compute them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Mesh : Object
	{
		Vector3[] verts = new Vector3[0];
		readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
		readonly List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };
		readonly Dictionary<int, List<Vector4>> uvChannels = new Dictionary<int, List<Vector4>>();
		/// <summary>
		/// The lengths of these arrays are not checked against vertexCount, unlike Unity, which
		/// rejects an array of another size.
		/// </summary>
		public Vector3[] normals { get; set; } = new Vector3[0];
		public Vector4[] tangents { get; set; } = new Vector4[0];
		public Color[] colors { get; set; } = new Color[0];
		public Color32[] colors32 { get { var c = new Color32[colors.Length]; for (int i = 0; i < c.Length; i++) c[i] = colors[i]; return c; } set { var c = new Color[value.Length]; for (int i = 0; i < c.Length; i++) c[i] = value[i]; colors = c; } }
		public Bounds bounds { get; set; }
		public Rendering.IndexFormat indexFormat { get; set; }
		public Mesh() { name = ""; }

		public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
		public int vertexCount => verts.Length;
		/// <summary>
		/// Reads and writes only submesh 0, and the setter makes it the only submesh. Unity's
		/// getter returns the triangles of every submesh, and its setter rejects indices outside
		/// the vertex array, which nothing here checks.
		/// </summary>
		public int[] triangles { get => (int[])subMeshes[0].Clone(); set { subMeshes.Clear(); topologies.Clear(); subMeshes.Add((int[])value.Clone()); topologies.Add(MeshTopology.Triangles); } }
		public int[] GetTriangles(int submesh) => topologies[submesh] == MeshTopology.Triangles ? (int[])subMeshes[submesh].Clone() : new int[0];
		public int subMeshCount
		{
			get => subMeshes.Count;
			set { while (subMeshes.Count < value) { subMeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); } while (subMeshes.Count > Math.Max(1, value)) { subMeshes.RemoveAt(subMeshes.Count - 1); topologies.RemoveAt(topologies.Count - 1); } }
		}
		Vector2[] GetUV2(int ch) { if (!uvChannels.TryGetValue(ch, out var l)) return new Vector2[0]; var r = new Vector2[l.Count]; for (int i = 0; i < r.Length; i++) r[i] = l[i]; return r; }
		void SetUV2(int ch, Vector2[] v) { var l = new List<Vector4>(); if (v != null) foreach (var x in v) l.Add(x); uvChannels[ch] = l; }
		public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }

		public void Clear() => Clear(true);
		public void Clear(bool keepVertexLayout)
		{
			verts = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; colors = new Color[0]; uvChannels.Clear();
			subMeshes.Clear(); topologies.Clear(); subMeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); bounds = default;
		}
		public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
		public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
		public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
		public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
		public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(channel, uvs.ToArray());
		public void SetUVs(int channel, List<Vector3> uvs) { var l = new List<Vector4>(); foreach (var v in uvs) l.Add(v); uvChannels[channel] = l; }
		public void SetUVs(int channel, List<Vector4> uvs) => uvChannels[channel] = new List<Vector4>(uvs);
		public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(GetUV2(channel)); }
		public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (uvChannels.TryGetValue(channel, out var l)) uvs.AddRange(l); }
		public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh);
		public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh);
		public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
		public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
		public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
		{
			if (submesh >= subMeshCount) subMeshCount = submesh + 1;
			subMeshes[submesh] = (int[])indices.Clone(); topologies[submesh] = topology;
			if (calculateBounds) RecalculateBounds();
		}

		public void RecalculateBounds()
		{
			if (verts.Length == 0) { bounds = default; return; }
			Vector3 min = verts[0], max = verts[0];
			foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
			bounds = new Bounds((min + max) * 0.5f, max - min);
		}
		// Area-weighted face normals summed per vertex.
		public void RecalculateNormals()
		{
			var n = new Vector3[verts.Length];
			for (int s = 0; s < subMeshes.Count; s++)
			{
				if (topologies[s] != MeshTopology.Triangles) continue;
				var t = subMeshes[s];
				for (int i = 0; i + 2 < t.Length; i += 3)
				{
					var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
					n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
				}
			}
			for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
			normals = n;
		}
		/// <summary>
		/// Does nothing, so the mesh stays readable even when markNoLongerReadable is true, unlike
		/// Unity.
		/// </summary>
		public void UploadMeshData(bool markNoLongerReadable) { }
	}
}
