// Stand-in for the Unity engine: GameObject, holds components and a Transform; activation runs Awake/OnEnable/OnDisable through StandIn.Player.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal Transform transformField;
		internal bool activeSelfField = true;
		internal bool dontDestroyOnLoad;
		internal string sceneName;
		string tagField = "Untagged";

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, null) { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
			transformField = rect ? new RectTransform() : new Transform();
			transformField.go = this;
			this.components.Add(transformField);
			Player.Register(this);
			if (components != null) foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
		}

		public Transform transform => transformField;
		public GameObject gameObject => this;
		public SceneManagement.Scene scene => new SceneManagement.Scene(Player.SceneOf(this));
		/// <summary>
		/// Any int is stored as the layer here, unlike Unity, which rejects a value outside 0 to 31
		/// with an error.
		/// </summary>
		public int layer { get; set; }
		public bool isStatic { get; set; }
		/// <summary>
		/// Any nonempty tag name is accepted here, unlike Unity, which throws when the tag is not
		/// defined in the project's tag list.
		/// </summary>
		public string tag { get => tagField; set => tagField = string.IsNullOrEmpty(value) ? "Untagged" : value; }
		public bool CompareTag(string t) => tagField == t;
		public bool activeSelf => activeSelfField;
		public bool activeInHierarchy => !destroyed && activeSelfField && (transformField.parentField == null || transformField.parentField.go.activeInHierarchy);
		[Obsolete] public bool active { get => activeInHierarchy; set => SetActive(value); }
		public void SetActive(bool value)
		{
			if (activeSelfField == value || destroyed) return;
			bool was = activeInHierarchy;
			activeSelfField = value;
			if (was != activeInHierarchy) Player.ActiveChanged(this, !was);
		}
		[Obsolete] public void SetActiveRecursively(bool state) { foreach (var t in GetComponentsInChildren<Transform>(true)) t.go.SetActive(state); }

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			if (typeof(Transform).IsAssignableFrom(type))
			{
				if (type == typeof(RectTransform) && !(transformField is RectTransform)) transformField.ReplaceWith(new RectTransform());
				return transformField;
			}
			var c = (Component)Activator.CreateInstance(type, true);
			c.go = this;
			components.Add(c);
			foreach (RequireComponent rq in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var t in new[] { rq.m_Type0, rq.m_Type1, rq.m_Type2 })
					if (t != null && GetComponent(t) == null && !t.IsAbstract) AddComponent(t);
			if (c is MonoBehaviour mb) Player.ComponentAdded(mb);
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (var c in components) if (c is T t && !c.destroyed) return t;
			return default;
		}
		public Component GetComponent(Type type)
		{
			foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
			return null;
		}
		public Component GetComponent(string type)
		{
			foreach (var c in components) if (!c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
			return null;
		}
		public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
		public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
		public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in components) if (c is T t && !c.destroyed) results.Add(t); }
		public Component[] GetComponents(Type type) { var l = new List<Component>(); foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) l.Add(c); return l.ToArray(); }

		// Walks this object and its children (depth first); children whose activeSelf is false are skipped unless includeInactive.
		void Collect(Type type, bool includeInactive, List<Component> into, bool first)
		{
			foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) { into.Add(c); if (first) return; }
			foreach (var ch in transformField.children)
			{
				if (first && into.Count > 0) return;
				if (includeInactive || ch.go.activeSelfField) ch.go.Collect(type, includeInactive, into, first);
			}
		}
		List<Component> InChildren(Type type, bool includeInactive, bool first)
		{
			var l = new List<Component>();
			if (includeInactive || activeInHierarchy || first) Collect(type, includeInactive, l, first);
			return l;
		}
		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) { var l = InChildren(typeof(T), includeInactive, true); return l.Count > 0 ? (T)(object)l[0] : default; }
		public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
		public Component GetComponentInChildren(Type type, bool includeInactive) { var l = InChildren(type, includeInactive, true); return l.Count > 0 ? l[0] : null; }
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); GetComponentsInChildren(includeInactive, r); return r.ToArray(); }
		public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); foreach (var c in InChildren(typeof(T), includeInactive, false)) results.Add((T)(object)c); }
		public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
		public Component[] GetComponentsInChildren(Type type, bool includeInactive) => InChildren(type, includeInactive, false).ToArray();

		List<Component> InParents(Type type, bool includeInactive, bool first)
		{
			var l = new List<Component>();
			for (var t = transformField; t != null; t = t.parentField)
			{
				if (!includeInactive && !t.go.activeSelfField && t != transformField) continue;
				foreach (var c in t.go.components) if (type.IsInstanceOfType(c) && !c.destroyed) { l.Add(c); if (first) return l; }
			}
			return l;
		}
		public T GetComponentInParent<T>() { var l = InParents(typeof(T), false, true); return l.Count > 0 ? (T)(object)l[0] : default; }
		public Component GetComponentInParent(Type type) { var l = InParents(type, false, true); return l.Count > 0 ? l[0] : null; }
		public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
		public T[] GetComponentsInParent<T>(bool includeInactive) { var r = new List<T>(); foreach (var c in InParents(typeof(T), includeInactive, false)) r.Add((T)(object)c); return r.ToArray(); }
		public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => InParents(type, includeInactive, false).ToArray();

		public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
		public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
		public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!Player.SendMessageTo(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			bool any = false;
			for (var t = transformField; t != null; t = t.parentField) any |= Player.SendMessageTo(t.go, methodName, value);
			if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
		public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);
		public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			bool any = false;
			foreach (var t in GetComponentsInChildren<Transform>()) any |= Player.SendMessageTo(t.go, methodName, parameter);
			if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}

		public static GameObject Find(string name) => Player.FindGameObject(name);
		/// <summary>
		/// An undefined tag just gives an empty array in this stub, unlike Unity, which throws for
		/// a tag that is not defined.
		/// </summary>
		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			var l = new List<GameObject>();
			foreach (var g in Player.LiveGameObjects()) if (g.tagField == tag && g.activeInHierarchy) l.Add(g);
			return l.ToArray();
		}
		// A primitive gets a mesh filter, a renderer and the matching collider (the mesh itself is not built).
		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			var g = new GameObject(type.ToString());
			g.AddComponent<MeshFilter>();
			g.AddComponent<MeshRenderer>();
			switch (type)
			{
				case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
				case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
				case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
				default: g.AddComponent<MeshCollider>(); break;
			}
			return g;
		}
	}
}
