// Stand-in for the Unity engine: what Object.Instantiate does. Copies a GameObject hierarchy (or a ScriptableObject/asset) with the
// fields Unity would serialize; references to objects inside the copied hierarchy are remapped to their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine.StandIn;

namespace UnityEngine
{
	/// <summary>
	/// For a GameObject or component, Clone first copies the whole hierarchy, recording each
	/// original object and its copy in a map, and then copies component fields through that map so
	/// that references inside the hierarchy point at the copies. Any other object gets one new
	/// instance with its fields copied, and each type's field list is cached.
	/// </summary>
	internal static class ObjectCloner
	{
		static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
		static readonly Assembly standIn = typeof(Object).Assembly;

		internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
		{
			if ((object)original == null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject srcGo = original as GameObject ?? (original as Component)?.go;
			if (srcGo != null)
			{
				var map = new Dictionary<Object, Object>();
				Player.BeginDefer();
				try
				{
					var clone = CloneTree(srcGo, map, true);
					foreach (var kv in new List<KeyValuePair<Object, Object>>(map))
						if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map);
					Transform t = clone.transform, st = srcGo.transform;
					if (parent != null)
					{
						if (worldStays) { t.localPosition = st.position; t.localRotation = st.rotation; t.localScale = st.lossyScale; }
						t.SetParent(parent, worldStays);
					}
					if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
					return map[original];
				}
				finally { Player.EndDefer(); }
			}
			Object copy;
			try { copy = (Object)Activator.CreateInstance(original.GetType(), true); }
			catch (MissingMethodException) { copy = (Object)FormatterServices.GetUninitializedObject(original.GetType()); }
			CopyFields(original, copy, new Dictionary<Object, Object>());
			copy.name = original.name + "(Clone)";
			copy.hideFlags = original.hideFlags;
			if (copy is ScriptableObject so) Player.Register(so);
			return copy;
		}

		static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, bool root)
		{
			var g = new GameObject(root ? src.name + "(Clone)" : src.name);
			if (src.transformField is RectTransform sr)
			{
				var r = g.AddComponent<RectTransform>();
				r.anchorMin = sr.anchorMin; r.anchorMax = sr.anchorMax; r.sizeDelta = sr.sizeDelta; r.pivot = sr.pivot;
			}
			g.activeSelfField = src.activeSelfField;
			g.tag = src.tag; g.layer = src.layer; g.isStatic = src.isStatic; g.hideFlags = src.hideFlags;
			Transform t = g.transformField, st = src.transformField;
			t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
			map[src] = g; map[st] = t;
			foreach (var c in src.components)
			{
				if (c is Transform || c.destroyed) continue;
				var nc = (Component)Activator.CreateInstance(c.GetType(), true);
				nc.go = g;
				if (c is Behaviour b) ((Behaviour)nc).enabledField = b.enabledField;
				g.components.Add(nc);
				map[c] = nc;
				if (nc is MonoBehaviour mb) Player.ComponentAdded(mb);
			}
			foreach (var ch in st.children)
			{
				if (ch.destroyed) continue;
				var cg = CloneTree(ch.go, map, false);
				cg.transformField.parentField = t;
				t.children.Add(cg.transformField);
			}
			return g;
		}

		static FieldInfo[] Fields(Type type)
		{
			if (fieldCache.TryGetValue(type, out var fs)) return fs;
			var l = new List<FieldInfo>();
			for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour)
				&& t != typeof(ScriptableObject) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
			{
				bool inStandIn = t.Assembly == standIn;
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
					if (inStandIn || (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType, 0)))
						l.Add(f);
				}
			}
			return fieldCache[type] = l.ToArray();
		}
		static bool Serializable(Type t, int depth)
		{
			// Any struct counts as serializable here, whether or not it is marked [Serializable],
			// so such fields are copied to the clone; Unity serializes only custom structs marked
			// [Serializable] and leaves the others at their defaults in the copy.
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType) return true;
			if (depth > 2) return false;
			if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType(), depth + 1);
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], depth + 1);
			return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IDictionary).IsAssignableFrom(t);
		}
		static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
		{
			(src as ISerializationCallbackReceiver)?.OnBeforeSerialize();
			foreach (var f in Fields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
			(dst as ISerializationCallbackReceiver)?.OnAfterDeserialize();
		}
		static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
		{
			switch (v)
			{
				case null: return null;
				case Object o: return map.TryGetValue(o, out var m) ? m : o;
				case string _: return v;
			}
			Type t = v.GetType();
			if (t.IsPrimitive || t.IsEnum || depth > 8) return v;
			if (v is Array a)
			{
				if (a.Rank != 1) return a.Clone();
				var na = Array.CreateInstance(t.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
				return na;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				var nl = (IList)Activator.CreateInstance(t);
				if (typeof(Delegate).IsAssignableFrom(t.GetGenericArguments()[0])) return nl; // runtime listeners are not copied
				foreach (var e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
				return nl;
			}
			if (t.IsValueType || (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !(v is IDictionary) && !(v is Delegate)))
			{
				object n;
				if (t.IsValueType) n = v;
				else
				{
					try { n = Activator.CreateInstance(t, true); }
					catch (MissingMethodException) { n = FormatterServices.GetUninitializedObject(t); }
				}
				if (t.IsValueType && (t.IsPrimitive || t.Assembly == standIn)) return v;
				CopyFields(v, n, map, depth + 1);
				return n;
			}
			return v;
		}
	}
}
