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
		public LightShadows shadows { get; set; }
		public int cullingMask { get; set; } = -1;
		/// <summary>
		/// Buffers are only stored and never executed, unlike Unity.
		/// </summary>
		public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) { if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>(); l.Add(buffer); }
		public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
		public void RemoveAllCommandBuffers() { buffers.Clear(); }
	}
}
