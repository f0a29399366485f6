// Stand-in for the Unity engine: TerrainData; keeps heights, detail layers, trees and prototypes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class TerrainData : Object
	{
		float[,] heights = new float[33, 33];
		Vector3 sizeField = new Vector3(1000, 600, 1000);
		readonly List<int[,]> detailLayers = new List<int[,]>();
		readonly List<TreeInstance> trees = new List<TreeInstance>();
		DetailPrototype[] details = new DetailPrototype[0];
		/// <summary>
		/// Any value is taken as is here, unlike Unity, which rounds the heightmap resolution to a
		/// power of two plus one.
		/// </summary>
		public int heightmapResolution { get => heights.GetLength(0); set { heights = new float[value, value]; } }
		public Vector3 size { get => sizeField; set => sizeField = value; }
		public Vector3 heightmapScale => new Vector3(sizeField.x / Math.Max(1, heightmapResolution - 1), sizeField.y, sizeField.z / Math.Max(1, heightmapResolution - 1));
		public int alphamapResolution { get; set; } = 512;
		public Texture2D[] alphamapTextures { get; set; } = new Texture2D[0];
		public SplatPrototype[] splatPrototypes { get; set; } = new SplatPrototype[0];
		public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
		public int detailWidth { get; private set; }
		public int detailHeight { get; private set; }
		public int detailResolution => detailWidth;
		public DetailPrototype[] detailPrototypes
		{
			get => details;
			set { details = value; while (detailLayers.Count < details.Length) detailLayers.Add(new int[detailHeight, detailWidth]); while (detailLayers.Count > details.Length) detailLayers.RemoveAt(detailLayers.Count - 1); }
		}
		/// <summary>
		/// resolutionPerPatch is ignored here, while Unity uses it for the number of detail cells
		/// in each patch.
		/// </summary>
		public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
		{
			detailWidth = detailHeight = detailResolution;
			for (int i = 0; i < detailLayers.Count; i++) detailLayers[i] = new int[detailResolution, detailResolution];
		}
		// Reads [row (y), column (x)] cells; cells outside the map read as 0.
		public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
		{
			var r = new int[height, width];
			var d = detailLayers[layer];
			for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
			{
				int yy = yBase + y, xx = xBase + x;
				if (yy >= 0 && xx >= 0 && yy < detailHeight && xx < detailWidth) r[y, x] = d[yy, xx];
			}
			return r;
		}
		public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
		{
			var d = detailLayers[layer];
			for (int y = 0; y < details.GetLength(0); y++) for (int x = 0; x < details.GetLength(1); x++)
			{
				int yy = yBase + y, xx = xBase + x;
				if (yy >= 0 && xx >= 0 && yy < detailHeight && xx < detailWidth) d[yy, xx] = details[y, x];
			}
		}

		public TreeInstance[] treeInstances { get => trees.ToArray(); set { trees.Clear(); trees.AddRange(value); } }
		public TreeInstance GetTreeInstance(int index) => trees[index];
		public void SetTreeInstance(int index, TreeInstance instance) => trees[index] = instance;

		// Heights are 0..1 of size.y, indexed [y, x].
		public float[,] GetHeights(int xBase, int yBase, int width, int height)
		{
			var r = new float[height, width];
			for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = heights[yBase + y, xBase + x];
			return r;
		}
		public void SetHeights(int xBase, int yBase, float[,] h)
		{
			for (int y = 0; y < h.GetLength(0); y++) for (int x = 0; x < h.GetLength(1); x++) heights[yBase + y, xBase + x] = h[y, x];
		}
		public float GetHeight(int x, int y)
		{
			int n = heightmapResolution - 1;
			return heights[Mathf.Clamp(y, 0, n), Mathf.Clamp(x, 0, n)] * sizeField.y;
		}
		public float GetInterpolatedHeight(float x, float y)
		{
			int n = heightmapResolution - 1;
			float fx = Mathf.Clamp01(x) * n, fy = Mathf.Clamp01(y) * n;
			int x0 = Math.Min((int)fx, n - 1), y0 = Math.Min((int)fy, n - 1);
			float tx = fx - x0, ty = fy - y0;
			float h = Mathf.Lerp(Mathf.Lerp(heights[y0, x0], heights[y0, x0 + 1], tx), Mathf.Lerp(heights[y0 + 1, x0], heights[y0 + 1, x0 + 1], tx), ty);
			return h * sizeField.y;
		}
	}
}
