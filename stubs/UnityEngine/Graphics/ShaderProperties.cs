// Stand-in for the Unity engine: the property values kept by materials, property blocks and shader globals (by property id).
using System.Collections.Generic;

namespace UnityEngine
{
	internal sealed class ShaderProperties
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();
		public void Set(int id, object value) { values[id] = value; }
		public T Get<T>(int id, T fallback = default) { return values.TryGetValue(id, out var v) && v is T t ? t : fallback; }
		public bool Has(int id) { return values.ContainsKey(id); }
		public void Clear() { values.Clear(); }
		public void CopyFrom(ShaderProperties other) { values.Clear(); foreach (var kv in other.values) values[kv.Key] = kv.Value; }
	}
}
