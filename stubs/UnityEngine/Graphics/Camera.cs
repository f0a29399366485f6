// Stand-in for the Unity engine: Camera; renders nothing, but its projections (screen, viewport, world, rays) are computed from its transform and lens.
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Camera : Behaviour
	{
		readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
		float? aspectField;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public DepthTextureMode depthTextureMode { get; set; }
		public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
		public RenderTexture targetTexture { get; set; }
		public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
		public int pixelWidth => targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width);
		public int pixelHeight => targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height);
		public float aspect { get => aspectField ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => aspectField = value; }

		public static Camera main
		{
			get
			{
				foreach (var c in Object.FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
				return null;
			}
		}
		// Set only while a camera renders; nothing renders here.
		public static Camera current => null;

		/// <summary>
		/// This matrix and projectionMatrix are always computed from the transform and lens here
		/// and cannot be set; Unity also lets scripts assign them until ResetWorldToCameraMatrix or
		/// ResetProjectionMatrix.
		/// </summary>
		public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
		public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
		public Matrix4x4 projectionMatrix => orthographic
			? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
			: Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			var v = worldToCameraMatrix.MultiplyPoint(position);
			var c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
			float w = orthographic ? 1f : c.w;
			if (w == 0f) w = 1e-6f;
			return new Vector3((c.x / w + 1f) * 0.5f, (c.y / w + 1f) * 0.5f, -v.z);
		}
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			var v = WorldToViewportPoint(position);
			return new Vector3(v.x * pixelWidth + rect.x * Screen.width, v.y * pixelHeight + rect.y * Screen.height, v.z);
		}
		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			var inv = projectionMatrix.inverse;
			var ndc = new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, 1f, 1f);
			var p = inv * ndc;
			Vector3 dir = orthographic ? new Vector3(p.x, p.y, 0f) : new Vector3(p.x / p.w, p.y / p.w, p.z / p.w);
			Vector3 local = orthographic ? new Vector3(dir.x, dir.y, -position.z) : dir * (position.z / -dir.z);
			return cameraToWorldMatrix.MultiplyPoint(local);
		}
		public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3((position.x - rect.x * Screen.width) / pixelWidth, (position.y - rect.y * Screen.height) / pixelHeight, position.z);
		public Ray ViewportPointToRay(Vector3 position)
		{
			var near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			var far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
			// For a perspective camera the ray starts at the camera's position, where Unity starts
			// it on the near plane; the direction is the same.
			return new Ray(orthographic ? near : transform.position, far - near);
		}
		public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

		public void Render() { }
		public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>(); l.Add(buffer); }
		public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
		public void RemoveAllCommandBuffers() { buffers.Clear(); }
	}
}
