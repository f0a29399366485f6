// Stand-in for the Unity engine: Light; keeps its settings and command buffers, lights nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public sealed class Light : Behaviour
	{
		readonly Dictionary<LightEvent, List<CommandBuffer>> buffers = new Dictionary<LightEvent, List<CommandBuffer>>();
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public float spotAngle { get; set; } = 30f;
		public LightShadows shadows { get; set; }
		public float shadowStrength { get; set; } = 1f;
		public float shadowBias { get; set; } = 0.05f;
		public float shadowNormalBias { get; set; } = 0.4f;
		public int cullingMask { get; set; } = -1;
		public Texture cookie { get; set; }
		public float cookieSize { get; set; } = 10f;
		public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) { if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>(); l.Add(buffer); }
		public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
		public void RemoveAllCommandBuffers() { buffers.Clear(); }
		public CommandBuffer[] GetCommandBuffers(LightEvent evt) => buffers.TryGetValue(evt, out var l) ? l.ToArray() : new CommandBuffer[0];
	}
}
