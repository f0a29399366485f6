/*
 * Draws ground decals in two ways. Decal builds a flat quad or a terrain-hugging grid mesh on its
 * own GameObject, and gives it a cloned material whose render queue and opacity come from its
 * properties. DecalManager keeps lightweight Decal2 entries, a cache of padded grid meshes keyed
 * by width, and one command buffer per camera. Each ClientUpdate first advances every Decal2,
 * which fades, scales, culls and rebuilds its matrices. It then records the enabled, unculled,
 * non-UI decals into the current camera's buffer, which writes into the G-buffer before
 * reflections. Decal2.mesh reads meshStore, so a Decal2 must be created through
 * DecalManager.CreateDecal, which fills the needed width key.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;


[ExecuteInEditMode]
public class Decal : MonoBehaviour
{
	/// <summary>
	/// Chooses the render queue in SetMaterialFlags; subclasses override GetDecalType to pick one.
	/// </summary>
	public enum DecalType
	{
		Normal,
		Dynamic,
		UI
	}

	// Public variables.
	[System.Serializable]
	public struct DecalProperties
	{
		public bool followTerrain;
		public float resolution;
		public Material material;

		/// <summary>
		/// Added to DECAL_RENDER_QUEUE for Normal decals only, so layers 0..29 give queues
		/// 2451..2480, just below DYNAMICDECAL_RENDER_QUEUE.
		/// </summary>
		[Range(0, 29)]
		public int layer;       // Rendering priority.
		public float bias;      // Z bias.
		public float scale;     // Scale.
		/// <summary>
		/// Multiplied with scale in UpdateMesh, so the default of 2 doubles the size GetSize
		/// estimates.
		/// </summary>
		public float textureScale;   // For DynaDecals   
		[Range(0, 1)]
		public float opacity;   // Opacity.
		[Range(0, 1)]
		public float snowLayer; // Added decal is below snow.
	}
	public DecalProperties genericPropeties;

	// Constant.
	internal const int DECAL_RENDER_QUEUE = 2451;
	internal const int DESTRUCTIBLE_RENDER_QUEUE = 2471;
	internal const int DYNAMICDECAL_RENDER_QUEUE = 2481;
	public const int WATER_RENDER_QUEUE = 2491;
	internal const int FOAM_RENDER_QUEUE = 2496;
	internal const int UIDECAL_RENDER_QUEUE = 2501;

	// Private variables.
	MeshFilter meshFilter;
	protected MeshRenderer meshRenderer;
	Mesh mesh;

	/// <summary>
	/// material is the source asset from the properties; materialClone is the per-instance copy
	/// that receives queue and opacity changes, so the asset itself is not edited.
	/// </summary>
	protected Material material;
	protected Material materialClone;

	/// <summary>
	/// Defaults for a new component; scale 1 and opacity 1 leave the decal at its estimated size
	/// and fully visible.
	/// </summary>
	protected Decal()
	{
		// Initialize.
		genericPropeties.resolution = 1;
		genericPropeties.bias = 0.05f;
		genericPropeties.scale = 1.0f;
		genericPropeties.textureScale = 2.0f;
		genericPropeties.opacity = 1;
		genericPropeties.snowLayer = 0;
	}

	/// <summary>
	/// Adopts the renderer's existing material as the clone, so CreateMesh will not make a fresh
	/// copy for it.
	/// </summary>
	void Start()
	{
		materialClone = GetComponentInChildren<MeshRenderer>().sharedMaterial;
	}

	// Get the (estimated) size of the decal.
	protected virtual void GetSize(Texture texture, out float width, out float height)
	{
		// One world unit per 64 texels, so a 256x128 texture gives 4 x 2 units; with no texture
		// the decal is 10 x 10.
		width = texture ? texture.width / 64.0f : 10;
		height = texture ? texture.height / 64.0f : 10;
	}

	void CreateMesh()
	{
		// Create blank mesh.
		mesh = new Mesh();

		// Add MeshFilter if not there.
		meshFilter = GetComponent<MeshFilter>();
		// Components added here are hidden from editing and left out of builds.
		if (meshFilter == null)
		{
			meshFilter = gameObject.AddComponent<MeshFilter>();
			meshFilter.hideFlags = (HideFlags.NotEditable | HideFlags.DontSaveInBuild);
		}

		// Add mesh to the filter.
		meshFilter.mesh = mesh;

		// Add MeshRenderer if not there.
		meshRenderer = GetComponent<MeshRenderer>();
		if (meshRenderer == null)
		{
			meshRenderer = gameObject.AddComponent<MeshRenderer>();
			meshRenderer.hideFlags = (HideFlags.NotEditable | HideFlags.DontSaveInBuild);
			meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}

		// Link up with main material.
		if (materialClone == null && genericPropeties.material != null)
		{
			material = genericPropeties.material;
			materialClone = new Material(material);
			SetMaterialFlags();
		}

		meshRenderer.sharedMaterial = materialClone;
	}

	internal virtual DecalType GetDecalType()
	{
		return DecalType.Normal;
	}

	/// <summary>
	/// Reuses the existing mesh or creates it. The size is multiplied by scale*textureScale,
	/// floored at 0.01 so it never collapses; for example, a 256-wide texture with scale 1 and
	/// textureScale 2 becomes 8 units wide.
	/// </summary>
	protected void UpdateMesh()
	{
		if (mesh)
		{
			// Update existing mesh.
			mesh.Clear();
		}
		else
		{
			// Create new mesh
			CreateMesh();
		}

		// Change to decals mesh.
		Texture texture = genericPropeties.material ? genericPropeties.material.mainTexture : null;

		float width;
		float height;
		GetSize(texture, out width, out height);

		width *= Mathf.Max((genericPropeties.scale * genericPropeties.textureScale), 0.01f);
		height *= Mathf.Max((genericPropeties.scale * genericPropeties.textureScale), 0.01f);

		// Samples terrain height at every integer world x/z inside the rotated decal's bounding
		// box and keeps only the cells that touch the decal.
		if (genericPropeties.followTerrain)
		{
			// Build mesh.
			Vector3 center = transform.position;
			Quaternion worldToLocal = Quaternion.Inverse(transform.rotation);
			float yaw = transform.eulerAngles.y;
			float cos = Mathf.Cos(yaw * Mathf.Deg2Rad);
			float sin = Mathf.Sin(yaw * Mathf.Deg2Rad);
			// Axis-aligned extent of the rotated rectangle: width 8 and height 4 at yaw 90 give
			// projWidth 4 and projHeight 8.
			float projWidth = Mathf.Abs(width * cos) + Mathf.Abs(height * sin);
			float projHeight = Mathf.Abs(width * sin) + Mathf.Abs(height * cos);

			int xMin = Mathf.FloorToInt(center.x - projWidth / 2);
			int xMax = Mathf.CeilToInt(center.x + projWidth / 2);
			int zMin = Mathf.FloorToInt(center.z - projHeight / 2);
			int zMax = Mathf.CeilToInt(center.z + projHeight / 2);

			// Vertices per grid row; cells per row are one fewer.
			int pitch = xMax - xMin + 1;
			int pointCount = (xMax - xMin + 1) * (zMax - zMin + 1);
			int triangleCount = (xMax - xMin) * (zMax - zMin) * 6;

			List<Vector3> points = new List<Vector3>(pointCount);
			List<Vector3> normals = new List<Vector3>(pointCount);
			List<Vector2> uv = new List<Vector2>(pointCount);
			List<int> triangles = new List<int>(triangleCount);

			// Check all points around for whether inside mesh.
			bool[] insidePoint = new bool[pointCount];
			bool[] usedPoint = new bool[pointCount];

			int ptr = 0;
			for (int z = zMin; z <= zMax; z++)
			{
				for (int x = xMin; x <= xMax; x++)
				{
					// Calculate UV and check if point is part of model.
					Vector2 st;
					// Rotates the offset from the centre into the decal's frame and normalizes it
					// to 0..1; points inside that square are flagged as part of the decal.
					st.x = ((x - center.x) * cos - (z - center.z) * sin) / width + 0.5f;
					st.y = ((z - center.z) * cos + (x - center.x) * sin) / height + 0.5f;

					if (st.x >= 0 && st.x <= 1 && st.y >= 0 && st.y <= 1)
					{
						insidePoint[ptr] = true;
					}

					// Add vertex.
					Vector3 p = new Vector3(x, 0, z);
					// Takes the higher of the two terrain heights and adds bias, so the decal sits
					// slightly above the ground.
					p.y = Mathf.Max(Utils.GetRawTerrainHeight(p), TerrainManager.GetHeight(p)) + genericPropeties.bias;

					// Stored relative to the centre and unrotated, so the object's own transform
					// puts the vertices back at their world positions.
					points.Add(worldToLocal * (p - center));
					normals.Add(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal(p));
					uv.Add(st);

					ptr++;
				}
			}

			// Build triangles
			ptr = 0;
			// A cell gets two triangles if any corner is inside, so the mesh reaches one cell past
			// the decal's edge and its UVs run a little outside 0..1 there.
			for (int z = zMin; z < zMax; z++)
			{
				for (int x = xMin; x < xMax; x++)
				{
					if (insidePoint[ptr] || insidePoint[ptr + 1] || insidePoint[ptr + pitch] || insidePoint[ptr + pitch + 1])
					{
						triangles.Add(ptr + 1);
						triangles.Add(ptr);
						triangles.Add(ptr + pitch + 1);

						triangles.Add(ptr + pitch + 1);
						triangles.Add(ptr);
						triangles.Add(ptr + pitch);

						usedPoint[ptr] = true;
						usedPoint[ptr + 1] = true;
						usedPoint[ptr + pitch] = true;
						usedPoint[ptr + pitch + 1] = true;
					}

					ptr++;
				}

				// Skips the last vertex of each row, because a row has pitch vertices but only
				// pitch-1 cells.
				ptr++;
			}

			// Remove any vertices not in a triangle.
			for (int ii = points.Count - 1; ii >= 0; ii--)
			{
				if (!usedPoint[ii])
				{
					points.RemoveAt(ii);
					normals.RemoveAt(ii);
					uv.RemoveAt(ii);

					for (int jj = 0; jj < triangles.Count; jj++)
					{
						if (triangles[jj] >= ii)
						{
							triangles[jj]--;
						}
					}
				}
			}

			// Apply back to mesh.
			mesh.vertices = points.ToArray();
			mesh.normals = normals.ToArray();
			mesh.uv = uv.ToArray();
			mesh.triangles = triangles.ToArray();
		}
		else
		{
			// Vertices follow (u,v) order (0,0),(1,0),(0,1),(1,1), centred on the origin; faces
			// 1,0,3 and 3,0,2 cover the quad.
			Vector3[] points = new Vector3[4];
			Vector2[] uv = new Vector2[4];
			int[] faces = { 1, 0, 3, 3, 0, 2 };

			// Create vertex and UV arrays.
			int ptr = 0;
			for (int v = 0; v < 2; v++)
			{
				for (int u = 0; u < 2; u++)
				{
					points[ptr].x = (u * width) - width / 2;
					points[ptr].y = 0;
					points[ptr].z = (v * height) - height / 2;
					uv[ptr].x = u;
					uv[ptr].y = v;

					ptr++;
				}
			}

			// Apply back to mesh.
			mesh.vertices = points;
			mesh.uv = uv;
			mesh.triangles = faces;

			// Upload to mesh.
			mesh.RecalculateNormals();
		}

		// Calculate the mesh tangents.
		Utils.CalculateMeshTangents(mesh);

		// false keeps the CPU copy, so UpdateMesh can still Clear and refill this mesh.
		mesh.UploadMeshData(false);
	}

	void SetMaterialFlags()
	{
		SetMaterialFlags(materialClone, GetDecalType(), genericPropeties.layer);
		UpdateOpacity();
	}

	/// <summary>
	/// Only Normal decals use layer; Dynamic and UI get fixed queues.
	/// </summary>
	static void SetMaterialFlags(Material mat, DecalType decalType, int layer)
	{
		switch (decalType)
		{
			case DecalType.Normal:
				// Set render queue.
				mat.renderQueue = DECAL_RENDER_QUEUE + layer;
				break;

			case DecalType.Dynamic:
				mat.renderQueue = DYNAMICDECAL_RENDER_QUEUE;
				break;

			case DecalType.UI:
				mat.renderQueue = UIDECAL_RENDER_QUEUE;
				break;
		}
	}

	protected void UpdateOpacity(float fade = 1.0f)
	{
		UpdateOpacity(material, materialClone, genericPropeties.opacity, genericPropeties.snowLayer, fade);
	}

	/// <summary>
	/// fade is clamped to 0..1 and multiplied with opacity. For example, opacity 0.5, fade 0.5 and
	/// source alpha 1 give 0.25. Shaders named "Kite Standard" take it in _Color alpha plus
	/// _SnowFade, others in _Opacity, and the rest in the material colour's alpha.
	/// </summary>
	static void UpdateOpacity(Material src, Material dest, float opacity, float snowLayer, float fade)
	{
		fade = Mathf.Clamp01(fade);

		if (src.shader.name.StartsWith("Kite Standard"))
		{
			// Blend between material and terrain based on opacity.
			Color color = src.GetColor("_Color");
			color.a *= opacity * fade;
			dest.SetColor("_Color", color);

			// Move up or down based on snow layer.
			dest.SetFloat("_SnowFade", snowLayer);
		}
		else if (dest.HasProperty("_Opacity"))
		{
			dest.SetFloat("_Opacity", src.GetFloat("_Opacity") * opacity * fade);
		}
		else
		{
			float alpha = src.color.a * opacity * fade;
			dest.color = new Color(dest.color.r, dest.color.g, dest.color.b, alpha);
		}
	}

	/// <summary>
	/// Lets callers apply the Normal queue and opacity rules to any source/destination pair without
	/// a Decal instance.
	/// </summary>
	public static void UpdateMaterial(Material src, Material dest, int layer, float opacity, float snowLayer, float fade)
	{
		SetMaterialFlags(dest, DecalType.Normal, layer);
		UpdateOpacity(src, dest, opacity, snowLayer, fade);
	}

	/// <summary>
	/// Only destroys in play mode; in edit mode the mesh and clone are left in place.
	/// </summary>
	protected void DestroyMesh()
	{
		// Destroy objects if need be.
		if (Application.isPlaying)
		{
			Destroy(mesh);
			Destroy(materialClone);
		}
	}
}

public class DecalManager : MonoBehaviourSingletonEditMode<DecalManager>
{
	List<Decal2> decals = new List<Decal2>();

	/// <summary>
	/// One command buffer per camera, attached at BeforeReflections the first time that camera is
	/// drawn.
	/// </summary>
	Dictionary<Camera, CommandBuffer> cameras = new Dictionary<Camera, CommandBuffer>();
	/// <summary>
	/// All four G-buffer targets are bound together, with the camera target as depth, so decals
	/// write into the deferred G-buffer.
	/// </summary>
	readonly RenderTargetIdentifier[] gbufferAll = new RenderTargetIdentifier[] { BuiltinRenderTextureType.GBuffer0, BuiltinRenderTextureType.GBuffer1, BuiltinRenderTextureType.GBuffer2, BuiltinRenderTextureType.GBuffer3 };

	/// <summary>
	/// Keyed by grid width; Decal2 instances of equal width share one mesh.
	/// </summary>
	internal Dictionary<int, Mesh> meshStore = new Dictionary<int, Mesh>();

	private static Profiler.Section profileUpdateDecals = new Profiler.Section("DecalManager.UpdateDecals", Profiler.Frame.Client);
	private static Profiler.Section profileDrawNonUIDecals = new Profiler.Section("DecalManager.DrawNonUIDecals", Profiler.Frame.Client);


	/// <summary>
	/// Detaches every buffer it added; destroyed cameras test false, so they are skipped.
	/// </summary>
	void OnDisable()
	{
		foreach (var camera in cameras)
		{
			if (camera.Key)
            {
				camera.Key.RemoveCommandBuffer(CameraEvent.BeforeReflections, camera.Value);
            }
		}
		cameras.Clear();
	}

	/// <summary>
	/// Builds a grid one cell wider on every side than the requested span. For width 3, xMin=-2 and
	/// xMax=2, so x runs -3..3 and gives 7 vertices per row. UV x goes from -0.25 at -3 to 1.25 at
	/// 3, so the padding maps outside 0..1.
	/// </summary>
	private Mesh CreateGridMeshWithPadding(int width, int height)
	{
		var vertices = new List<Vector3>();
		var uvs = new List<Vector2>();
		var indexes = new List<int>();

		var xMin = Mathf.FloorToInt(-width / 2f);
		var xMax = Mathf.CeilToInt(width / 2f);
		var zMin = Mathf.FloorToInt(-height / 2f);
		var zMax = Mathf.CeilToInt(height / 2f);

		for (var z = zMin - 1; z <= zMax + 1; z++)
		{
			for (var x = xMin - 1; x <= xMax + 1; x++)
			{
				var vertexPos = new Vector3(x, 0f, z);
				var uvPos = new Vector2();
				uvPos.x = ((float)x - xMin) / ((float)xMax - xMin);
				uvPos.y = ((float)z - zMin) / ((float)zMax - zMin);
				vertices.Add(vertexPos);
				uvs.Add(uvPos);
			}
		}

		var vertexOffset = 0;
		var vertexWidth = xMax - xMin + 1 + 2;
		for (var z = zMin - 1; z < zMax + 1; z++)
		{
			for (var x = xMin - 1; x < xMax + 1; x++)
			{
				indexes.Add(vertexOffset + 1);
				indexes.Add(vertexOffset);
				indexes.Add(vertexOffset + vertexWidth + 1);
				indexes.Add(vertexOffset + vertexWidth + 1);
				indexes.Add(vertexOffset);
				indexes.Add(vertexOffset + vertexWidth);
				vertexOffset++;
			}
			vertexOffset++;
		}

		var mesh = new Mesh();
		// Large grids switch to 32-bit indices, since 16-bit indices address only 65536 vertices.
		if (vertices.Count > 65535)
		{
			mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
		}
		mesh.vertices = vertices.ToArray();
		mesh.uv = uvs.ToArray();
		mesh.triangles = indexes.ToArray();
		return mesh;
	}

	internal Decal2 CreateDecal(Material material, float baseScale = 1f, bool ignoreTextureSize = false, float lifeTime = 120f, bool autoDestroy = false, bool UI = false, bool needTerrainTessellation = true)
	{
		return CreateDecal(material, Kite.Vec2.zero, Kite.Angle.Zero, baseScale, ignoreTextureSize, lifeTime, autoDestroy, UI, needTerrainTessellation);
	}

	internal Decal2 CreateDecal(Material material, Kite.Vec2 position, float rotationDegrees, float baseScale = 1f, bool ignoreTextureSize = false, float lifeTime = 120f, bool autoDestroy = false, bool UI = false, bool needTerrainTessellation = true)
	{
		return CreateDecal(material, position, Kite.Angle.FromDegrees(rotationDegrees), baseScale, ignoreTextureSize, lifeTime, autoDestroy, UI, needTerrainTessellation);
	}

	internal Decal2 CreateDecal(Material material, Kite.Vec2 position, Kite.Angle rotation, float baseScale = 1f, bool ignoreTextureSize = false, float lifeTime = 120f, bool autoDestroy = false, bool UI = false, bool needTerrainTessellation = true)
	{
		var decal = new Decal2(position, rotation, baseScale, material, ignoreTextureSize, lifeTime, autoDestroy, UI, needTerrainTessellation);
		decals.Add(decal);
		// Untessellated decals share the width-1 grid and are stretched by their draw matrix
		// instead.
		var width = decal.needTerrainTessellation ? decal.meshWidth : 1;
		if (!meshStore.ContainsKey(width))
		{
			meshStore.Add(width, CreateGridMeshWithPadding(width, width));
		}
		return decal;
	}

	internal void RemoveDecal(Decal2 decal)
	{
		decals.Remove(decal);
	}

	internal void ClientUpdate()
	{
		profileUpdateDecals.Begin();
		UpdateDecals();
		profileUpdateDecals.End();

		profileDrawNonUIDecals.Begin();
		DrawNonUIDecals();
		profileDrawNonUIDecals.End();
	}

	internal void ClientUpdateWhenPaused()
	{
		ClientUpdate();
	}

	void UpdateDecals()
	{
		// Iterates from the end, so a decal that removes itself during its ClientUpdate does not
		// shift entries not yet visited.
		for (var ii = decals.Count - 1; ii >= 0; ii--)
		{
			decals[ii].ClientUpdate();
		}
	}

	void DrawNonUIDecals()
	{
		// Try to use the main mounted 3D camera. If it isn't found, use Camera.current (SceneView Gizmos) instead.
		var camera = Camera.current;
		// Camera.current is used unless it is null or the main camera, in which case main3D takes
		// over when it exists.
		if (camera == null || camera == CameraControl.main)
		{
			if (CameraControl.main3D)
			{
				camera = CameraControl.main3D;
			}
		}
		if (!camera)
		{
			return;
		}

		CommandBuffer commandBuffer = null;
		// Known cameras reuse their buffer, cleared and re-recorded every frame; new cameras get a
		// buffer attached once.
		if (cameras.ContainsKey(camera))
		{
			commandBuffer = cameras[camera];
			commandBuffer.Clear();
		}
		else
		{
			commandBuffer = new CommandBuffer();
			commandBuffer.name = "Decals";
			cameras[camera] = commandBuffer;
			camera.AddCommandBuffer(CameraEvent.BeforeReflections, commandBuffer);
		}
		commandBuffer.SetRenderTarget(gbufferAll, BuiltinRenderTextureType.CameraTarget);

		for (int ii = 0, count = decals.Count; ii < count; ii++)
		{
			var decal = decals[ii];
			// UI decals draw themselves in Decal2.ClientUpdate; culledThisFrame comes from that
			// same update, which runs just before this.
			if (decal.UI || !decal.enabled || decal.culledThisFrame || !decal.material)
				continue;
			commandBuffer.DrawMesh(decal.mesh, decal.drawTransformMatrix, decal.material, 0, -1, decal.materialProperties);
		}
	}
}

public class Decal2
{
	/// <summary>
	/// Seconds at the end of an auto-destroy lifetime over which opacity ramps to zero.
	/// </summary>
	private const float fadeOutTime = 3f;

	private readonly Kite.Angle baseRotation;
	internal bool enabled;
	internal Kite.Vec2 position;
	internal Kite.Angle rotation;
	internal Vector2 scale;
	internal float opacity;
	internal Color color;
	internal float desaturation;
	/// <summary>
	/// Grid width in whole units. With ignoreTextureSize it is floor(baseScale), at least 1;
	/// otherwise it is floor(texWidth*baseScale)/64 + 2 in integer division, so a 256-wide texture
	/// at baseScale 1 gives 6.
	/// </summary>
	internal readonly int meshWidth;
	internal Material material;
	internal MaterialPropertyBlock materialProperties;
	internal Bounds bounds;
	internal Matrix4x4 drawTransformMatrix;
	internal bool culledThisFrame;
	internal readonly bool UI;
	internal readonly bool needTerrainTessellation;
	private readonly float lifeTime;
	private readonly float creationTime;
	private readonly bool autoDestroy;

	/// <summary>
	/// Set to MaxValue so the first ClientUpdate always builds the matrices.
	/// </summary>
	private Kite.Vec2 lastPosition;
	private Kite.Angle lastRotation;
	private Vector2 lastScale;

	/// <summary>
	/// Per-second rates used by UpdateFade and UpdateScale; a zero delta means no animation is
	/// running.
	/// </summary>
	private float targetOpacity;
	private float deltaOpacity;
	private Vector2 targetScale;
	private Vector2 deltaScale;

	internal Decal2(Kite.Vec2 position, Kite.Angle baseRotation, float baseScale, Material material, bool ignoreTextureSize, float lifeTime, bool autoDestroy, bool UI, bool needTerrainTessellation)
	{
		enabled = true;
		this.position = position;
		this.baseRotation = baseRotation;
		this.material = material;
		this.lifeTime = lifeTime;
		this.autoDestroy = autoDestroy;
		this.UI = UI;
		this.needTerrainTessellation = needTerrainTessellation;
		rotation = Kite.Angle.FromDegrees(0f);
		scale = new Vector2(1f, 1f);
		if (ignoreTextureSize)
		{
			meshWidth = Mathf.Max(1, Mathf.FloorToInt(baseScale));
		}
		else
		{
			meshWidth = (Mathf.FloorToInt(material.mainTexture.width * baseScale) / 64) + 1 + 1;
		}
		opacity = 1f;
		color = Color.white;
		desaturation = 1f;

		creationTime = Time.time;
		materialProperties = new MaterialPropertyBlock();
		bounds = new Bounds(TerrainManager.AlignToGround(position, 0f), Vector3.one * meshWidth);
		lastPosition = new Kite.Vec2(float.MaxValue, float.MaxValue);
		lastRotation = rotation;
		lastScale = scale;

		targetOpacity = 1f;
		deltaOpacity = 0f;
		targetScale = Vector2.one;
		deltaScale = Vector2.zero;
	}

	/// <summary>
	/// Depends on CreateDecal having stored a mesh under the same key.
	/// </summary>
	internal Mesh mesh
	{
		get
		{
			return MonoBehaviourSingletonEditMode<DecalManager>.Instance.meshStore[needTerrainTessellation ? meshWidth : 1];
		}
	}

	/// <summary>
	/// Advances animations, applies lifetime fade and removal, culls, rebuilds matrices if the
	/// transform changed, then sets colour properties.
	/// </summary>
	internal void ClientUpdate()
	{
		if (deltaOpacity != 0)
			UpdateFade();
		if (deltaScale.x != 0f || deltaScale.y != 0f)
			UpdateScale();

		var opacity = this.opacity;
		if (autoDestroy)
		{
			// The fade works on a local copy, so the stored opacity is untouched. With lifeTime
			// 120 and 118.5 s elapsed, timeLeft is 1.5 and opacity is halved.
			var timeLeft = lifeTime - (Time.time - creationTime);
			if (timeLeft < fadeOutTime)
			{
				opacity *= timeLeft / fadeOutTime;
			}
			if (timeLeft < 0f)
			{
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(this);
				return;
			}
		}

		// Disabled decals still animate and expire, but skip culling and drawing setup.
		if (!enabled || !material)
			return;

		bounds.center = TerrainManager.AlignToGround(position, 0f);
		if (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(bounds) == IntersectResult.Out)
		{
			culledThisFrame = true;
			return;
		}
		culledThisFrame = false;

		// Matrices and _RotatedTangent are rebuilt only when position, rotation or scale moved
		// since the last rebuild.
		if ((position - lastPosition).sqrMagnitude > Mathf.Epsilon
			|| !Mathf.Approximately(rotation.degrees, lastRotation.degrees)
			|| (scale - lastScale).sqrMagnitude > Mathf.Epsilon)
		{

			var totalRotationDegrees = (baseRotation + rotation).degrees;
			Kite.Vec2 v = new Kite.Vec2(0f, 1f);
			v = Kite.Vec2.Rotate(v, totalRotationDegrees);
			materialProperties.SetVector("_RotatedTangent", new Vector3(v.x, 0f, v.z));

			// The mesh is drawn at the floored position, so the fractional part shifts the UVs
			// instead. For x=10.25 and meshWidth 6, the shift is -0.25/7.
			var uvPos = new Vector3(-Utils.Frac(position.x) / (meshWidth + 1), -Utils.Frac(position.z) / (meshWidth + 1), 0f);
			var posTransform = Matrix4x4.TRS(uvPos, Quaternion.identity, Vector3.one);
			var rotQuaternion = Quaternion.Euler(0f, 0f, totalRotationDegrees);
			var rotTransform = Matrix4x4.TRS(Vector3.zero, rotQuaternion, Vector3.one);
			var scaleVector = new Vector3(1f / scale.x, 1f / scale.y, 0f);
			var scaleTransform = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scaleVector);

			// Applied right to left: the UV is first translated, then divided by scale, then
			// rotated by the total angle.
			var finalTransform = rotTransform * scaleTransform * posTransform;
			materialProperties.SetMatrix("_UVTransform", finalTransform);

			var drawPosition = new Vector3(Mathf.Floor(position.x), bounds.center.y, Mathf.Floor(position.z));
			// The width-1 grid spans 2 units (-1..1), so scaling by meshWidth*0.5 gives meshWidth
			// units.
			var drawScale = needTerrainTessellation ? Vector3.one : new Vector3(meshWidth * 0.5f, 1f, meshWidth * 0.5f);
			drawTransformMatrix = Matrix4x4.TRS(drawPosition, Quaternion.identity, drawScale);
			lastPosition = position;
			lastRotation = rotation;
			lastScale = scale;
		}

		var materialColor = material ? material.color : Color.white;
		var finalColor = materialColor * color;
		// Alpha combines material colour, tint and the faded local opacity.
		materialProperties.SetColor("_Color", new Color(finalColor.r, finalColor.g, finalColor.b, finalColor.a * opacity));
		materialProperties.SetFloat("_Desaturation", desaturation);
		// Only UI decals draw here, and only while the in-game canvas is shown; all others go
		// through the manager's command buffer.
		if (UI && MetaGameSingleton<InGameUI>.instance.canvas.enabled)
		{
			Graphics.DrawMesh(mesh, drawTransformMatrix, material, 0, null, 0, materialProperties);
		}
	}

	private void UpdateFade()
	{
		// UI decals use unscaled time, so they keep fading while the game's time scale is 0.
		opacity += deltaOpacity * (UI ? Time.unscaledDeltaTime : Time.deltaTime);

		// Snaps to the target once passed and stops the fade.
		if ((deltaOpacity < 0 && opacity <= targetOpacity) || (deltaOpacity > 0 && opacity >= targetOpacity))
		{
			opacity = targetOpacity;
			deltaOpacity = 0f;
		}
	}

	private void UpdateScale()
	{
		var lastScale = scale;
		// Moves at the rate's length per second; when the scale stops changing, the target is
		// reached and the animation ends.
		scale = Vector2.MoveTowards(scale, targetScale, deltaScale.magnitude * (UI ? Time.unscaledDeltaTime : Time.deltaTime));

		if (lastScale == scale)
		{
			deltaScale = Vector2.zero;
		}
	}

	internal void FadeTo(float targetOpacity, float seconds)
	{
		this.targetOpacity = targetOpacity;
		// Rate per second; fading from 1 to 0 over 2 seconds gives -0.5.
		deltaOpacity = (targetOpacity - opacity) / seconds;
	}

	internal void ScaleTo(Vector2 targetScale, float seconds)
	{
		this.targetScale = targetScale;
		deltaScale = (targetScale - scale) / seconds;
	}
}
