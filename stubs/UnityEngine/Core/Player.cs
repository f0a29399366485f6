// Stand-in for the Unity engine: the host-facing player loop. The host registers scene builders, loads scenes and steps frames;
// this class runs the MonoBehaviour messages (found by reflection), coroutines, Invokes and deferred Destroy in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.StandIn
{
	public static class Player
	{
		sealed class InvokeEntry { public MonoBehaviour owner; public string method; public float at, repeat; public bool cancelled; }
		enum Phase { Fixed, Update, EndOfFrame }

		static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
		static readonly List<string> buildOrder = new List<string>();
		static readonly List<string> loaded = new List<string>();
		static readonly List<GameObject> gameObjects = new List<GameObject>();
		static readonly List<ScriptableObject> assets = new List<ScriptableObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
		static readonly List<MonoBehaviour> deferred = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
		static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly List<Action> endOfFrameActions = new List<Action>();
		static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
		static int deferDepth, phaseSerial;
		static bool inStep;
		static string buildingScene;

		public static string ActiveScene { get; private set; } = "";
		public static bool QuitRequested { get; private set; }
		public static IReadOnlyList<string> LoadedScenes => loaded;
		public static event Action<string> SceneLoaded, SceneUnloaded;

		// Scenes: the order of registration is the build index.
		public static void RegisterScene(string name, Action builder) { if (!builders.ContainsKey(name)) buildOrder.Add(name); builders[name] = builder; }
		public static bool HasScene(string name) => name != null && builders.ContainsKey(name);
		public static int SceneIndexOf(string name) => buildOrder.IndexOf(name);
		public static string SceneNameAt(int buildIndex) => buildIndex >= 0 && buildIndex < buildOrder.Count ? buildOrder[buildIndex] : null;
		public static bool IsSceneLoaded(string name) => loaded.Contains(name);
		public static bool SetActiveScene(string name) { if (!loaded.Contains(name)) return false; ActiveScene = name; return true; }
		public static string SceneOf(GameObject go) { var r = go.transform.root.go; return r.dontDestroyOnLoad ? "DontDestroyOnLoad" : r.sceneName; }
		public static GameObject[] RootObjects(string scene)
		{
			var l = new List<GameObject>();
			foreach (var g in LiveGameObjects()) if (g.transform.parentField == null && SceneOf(g) == scene) l.Add(g);
			return l.ToArray();
		}

		public static void LoadScene(string name) => LoadScene(name, false, null);
		// Loads a scene (additive keeps the loaded ones); inside a frame the load happens at the end of that frame, as Unity does. done runs after the builder.
		public static void LoadScene(string name, bool additive, Action done = null)
		{
			if (!HasScene(name)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been registered."); return; }
			if (inStep) endOfFrameActions.Add(() => DoLoad(name, additive, done));
			else DoLoad(name, additive, done);
		}
		static void DoLoad(string name, bool additive, Action done)
		{
			if (!additive)
			{
				foreach (var g in new List<GameObject>(gameObjects))
					if (!g.destroyed && g.transform.parentField == null && !g.dontDestroyOnLoad) DestroyNow(g);
				foreach (var s in new List<string>(loaded)) SceneUnloaded?.Invoke(s);
				loaded.Clear();
				Time.levelLoadTime = Time.timeField;
			}
			loaded.Add(name);
			if (!additive || ActiveScene == "") ActiveScene = name;
			string outer = buildingScene;
			buildingScene = name;
			BeginDefer();
			try { builders[name](); }
			finally { buildingScene = outer; EndDefer(); }
			done?.Invoke();
			SceneLoaded?.Invoke(name);
		}
		public static void UnloadScene(string name, Action done = null)
		{
			if (inStep) { endOfFrameActions.Add(() => DoUnload(name, done)); return; }
			DoUnload(name, done);
		}
		static void DoUnload(string name, Action done)
		{
			foreach (var g in RootObjects(name)) DestroyNow(g);
			loaded.Remove(name);
			if (ActiveScene == name) ActiveScene = loaded.Count > 0 ? loaded[0] : "";
			done?.Invoke();
			SceneUnloaded?.Invoke(name);
		}

		public static void Quit()
		{
			if (QuitRequested) return;
			QuitRequested = true;
			PlayerPrefs.Save();
			// Only OnApplicationQuit is sent here, and objects stay alive, so Step keeps working.
			// Unity's player goes on to disable and destroy every object, calling OnDisable and
			// OnDestroy, as it shuts down.
			foreach (var mb in new List<MonoBehaviour>(behaviours)) if (!mb.destroyed && mb.awoken) CallMessage(mb, "OnApplicationQuit");
		}

		// Destroys every object, stops every coroutine and resets time (for a fresh start in the same process, e.g. between tests).
		public static void Reset()
		{
			foreach (var g in new List<GameObject>(gameObjects)) if (!g.destroyed && g.transform.parentField == null) DestroyNow(g);
			foreach (var a in new List<ScriptableObject>(assets)) DestroyNow(a);
			gameObjects.Clear(); assets.Clear(); behaviours.Clear(); pendingStart.Clear(); deferred.Clear();
			coroutines.Clear(); invokes.Clear(); destroyQueue.Clear(); endOfFrameActions.Clear(); loaded.Clear();
			ActiveScene = ""; QuitRequested = false; deferDepth = 0;
			Time.timeField = Time.deltaField = Time.unscaledTimeField = Time.unscaledDeltaField = Time.fixedTimeField = Time.levelLoadTime = 0f;
			Time.frameCountField = 0; Time.timeScale = 1f;
		}

		// One frame: Start, FixedUpdate (as many fixed steps as the time allows), Update, coroutines, Invokes, LateUpdate, OnGUI, end of frame, deferred Destroy.
		public static void Step(float deltaTime)
		{
			if (inStep) throw new InvalidOperationException("Player.Step called from inside a frame.");
			inStep = true;
			try
			{
				Time.frameCountField++;
				Time.unscaledDeltaField = deltaTime;
				Time.unscaledTimeField += deltaTime;
				Time.deltaField = Mathf.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
				Time.timeField += Time.deltaField;
				RunStarts();
				while (Time.fixedTimeField + Time.fixedDeltaTime <= Time.timeField + 1E-05f)
				{
					Time.fixedTimeField += Time.fixedDeltaTime;
					Time.inFixed = true;
					try
					{
						foreach (var mb in new List<MonoBehaviour>(behaviours)) if (mb.fixedUpdateMsg != null && mb.started && Live(mb)) Run(mb.fixedUpdateMsg);
						RunCoroutines(Phase.Fixed);
					}
					finally { Time.inFixed = false; }
				}
				foreach (var mb in new List<MonoBehaviour>(behaviours)) if (mb.updateMsg != null && mb.started && Live(mb)) Run(mb.updateMsg);
				RunCoroutines(Phase.Update);
				RunInvokes();
				foreach (var mb in new List<MonoBehaviour>(behaviours)) if (mb.lateUpdateMsg != null && mb.started && Live(mb)) Run(mb.lateUpdateMsg);
				Gui.BeginFrame();
				// OnGUI runs once per frame here, whereas Unity calls it at least twice per frame
				// (a layout event and a repaint event) plus once per input event.
				foreach (var mb in new List<MonoBehaviour>(behaviours)) if (mb.onGuiMsg != null && mb.started && Live(mb)) Run(mb.onGuiMsg);
				Gui.EndFrame();
				RunCoroutines(Phase.EndOfFrame);
				// Objects whose destroy time has come are removed here, after the end-of-frame
				// coroutines have run. Unity finishes a destroy before rendering, so in Unity a
				// WaitForEndOfFrame coroutine would already find the object gone.
				for (int i = 0; i < destroyQueue.Count; i++)
				{
					var e = destroyQueue[i];
					if (e.Value <= Time.timeField) { destroyQueue.RemoveAt(i--); if (!e.Key.destroyed) DestroyNow(e.Key); }
				}
			}
			finally { inStep = false; Input.EndFrame(); }
			while (endOfFrameActions.Count > 0) { var a = endOfFrameActions[0]; endOfFrameActions.RemoveAt(0); a(); }
			gameObjects.RemoveAll(g => g.destroyed);
			behaviours.RemoveAll(b => b.destroyed);
			assets.RemoveAll(a => a.destroyed);
			coroutines.RemoveAll(c => c.done);
		}

		static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.enabledField && mb.go.activeInHierarchy;
		static void Run(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

		// ---- device input the host sets between frames (read through Input)
		public static void PressKey(KeyCode key) { if (Input.held.Add(key)) Input.down.Add(key); }
		public static void ReleaseKey(KeyCode key) { if (Input.held.Remove(key)) Input.up.Add(key); }
		public static void SetMousePosition(Vector3 position) { Input.mousePos = position; }
		public static void Scroll(Vector2 delta) { Input.scroll += delta; }
		public static void SetAxis(string axisName, float value) { Input.axes[axisName] = value; }

		// Assets Resources.Load returns for a path (e.g. built by the host), before any file or placeholder.
		public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);
		// An asset a bundle file holds (by the bundle's file name and the asset's path in it), as AssetBundle.LoadAsset returns it.
		public static void RegisterBundleAsset(string bundle, string assetName, Object asset) => AssetBundle.Register(bundle, assetName, asset);

		// ---- registry and lifecycle (used by Object, GameObject, Behaviour, ScriptableObject)
		internal static void Register(GameObject g) { g.sceneName = buildingScene ?? ActiveScene; gameObjects.Add(g); }
		internal static void Register(ScriptableObject so) { assets.Add(so); CallMessage(so, "Awake"); CallMessage(so, "OnEnable"); }
		internal static IEnumerable<GameObject> LiveGameObjects() { foreach (var g in gameObjects.ToArray()) if (!g.destroyed) yield return g; }
		internal static void BeginDefer() => deferDepth++;
		internal static void EndDefer()
		{
			if (--deferDepth > 0) return;
			while (deferred.Count > 0)
			{
				var list = new List<MonoBehaviour>(deferred); deferred.Clear();
				foreach (var mb in list) if (!mb.destroyed && mb.go.activeInHierarchy) { Awaken(mb); if (mb.go.activeInHierarchy) EnableCall(mb); }
			}
		}
		internal static void ComponentAdded(MonoBehaviour mb)
		{
			behaviours.Add(mb);
			BindMessages(mb);
			if (deferDepth > 0) deferred.Add(mb);
			else if (mb.go.activeInHierarchy) { Awaken(mb); if (mb.go.activeInHierarchy && !mb.destroyed) EnableCall(mb); }
		}
		internal static void ActiveChanged(GameObject g, bool nowActive)
		{
			if (nowActive) ActivateTree(g); else DeactivateTree(g);
		}
		static void ActivateTree(GameObject g)
		{
			foreach (var c in g.components.ToArray())
				if (c is MonoBehaviour mb && !mb.destroyed && g.activeInHierarchy)
				{
					if (deferDepth > 0) { if (!deferred.Contains(mb)) deferred.Add(mb); continue; }
					Awaken(mb);
					if (g.activeInHierarchy) EnableCall(mb);
				}
			foreach (var ch in g.transformField.children.ToArray()) if (ch.go.activeSelfField && !ch.destroyed) ActivateTree(ch.go);
		}
		static void DeactivateTree(GameObject g)
		{
			foreach (var c in g.components.ToArray())
				if (c is MonoBehaviour mb && !mb.destroyed) { DisableCall(mb); StopCoroutines(mb, null, null, null, true); }
			foreach (var ch in g.transformField.children.ToArray()) if (ch.go.activeSelfField && !ch.destroyed) DeactivateTree(ch.go);
		}
		internal static void EnabledChanged(MonoBehaviour mb)
		{
			if (mb.destroyed || mb.go == null || !mb.awoken || !mb.go.activeInHierarchy) return;
			if (mb.enabledField) EnableCall(mb); else DisableCall(mb);
		}
		static void Awaken(MonoBehaviour mb) { if (mb.awoken) return; mb.awoken = true; CallMessage(mb, "Awake"); }
		static void EnableCall(MonoBehaviour mb)
		{
			if (mb.onEnableCalled || !mb.enabledField || mb.destroyed) return;
			mb.onEnableCalled = true;
			CallMessage(mb, "OnEnable");
			if (!mb.started && !mb.startQueued) { mb.startQueued = true; pendingStart.Add(mb); }
		}
		static void DisableCall(MonoBehaviour mb)
		{
			if (!mb.onEnableCalled) return;
			mb.onEnableCalled = false;
			CallMessage(mb, "OnDisable");
		}
		static void RunStarts()
		{
			while (pendingStart.Count > 0)
			{
				var list = new List<MonoBehaviour>(pendingStart); pendingStart.Clear();
				foreach (var mb in list)
				{
					mb.startQueued = false;
					if (mb.started || mb.destroyed) continue;
					if (!Live(mb)) continue;
					mb.started = true;
					CallMessage(mb, "Start");
				}
			}
		}
		static void BindMessages(MonoBehaviour mb)
		{
			if (mb.messagesBound) return;
			mb.messagesBound = true;
			mb.updateMsg = Bind(mb, "Update"); mb.lateUpdateMsg = Bind(mb, "LateUpdate"); mb.fixedUpdateMsg = Bind(mb, "FixedUpdate"); mb.onGuiMsg = Bind(mb, "OnGUI");
		}
		static Action Bind(MonoBehaviour mb, string name)
		{
			var m = FindMethod(mb.GetType(), name, 0);
			if (m == null) return null;
			if (m.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
			return () => Call(m, mb, null);
		}
		static void CallMessage(Object target, string name)
		{
			var m = FindMethod(target.GetType(), name, 0);
			if (m == null) return;
			try
			{
				object r = Call(m, target, null);
				if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e, name);
			}
			catch (Exception ex) { Debug.LogException(ex); }
		}
		internal static MethodInfo FindMethod(Type type, string name, int paramCount)
		{
			var key = (type, name, paramCount);
			if (methodCache.TryGetValue(key, out var found)) return found;
			for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
			{
				foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == paramCount) { found = m; break; }
				if (found != null) break;
			}
			methodCache[key] = found;
			return found;
		}
		internal static object Call(MethodInfo m, object target, object[] args)
		{
			try { return m.Invoke(target, args); }
			catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
		}
		internal static bool SendMessageTo(GameObject g, string name, object value)
		{
			if (g.destroyed || !g.activeInHierarchy) return false;
			bool any = false;
			foreach (var c in g.components.ToArray())
			{
				if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
				var m = FindMethod(mb.GetType(), name, 1);
				object[] args = m != null ? new[] { value } : null;
				if (m == null || (value == null && FindMethod(mb.GetType(), name, 0) != null)) { m = FindMethod(mb.GetType(), name, 0); args = null; }
				if (m == null) continue;
				any = true;
				try
				{
					object r = Call(m, mb, args);
					if (r is IEnumerator e) StartCoroutine(mb, e, name);
				}
				catch (Exception ex) { Debug.LogException(ex); }
			}
			return any;
		}

		// ---- destroy
		internal static void ScheduleDestroy(Object obj, float t)
		{
			obj.destroyPending = true;
			destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.timeField + t));
		}
		internal static void DestroyNow(Object obj)
		{
			if (obj.destroyed) return;
			switch (obj)
			{
				case GameObject g: DestroyGameObject(g); break;
				case Transform _: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); break;
				case Component c: DestroyComponent(c); c.go?.components.Remove(c); break;
				case ScriptableObject so:
					CallMessage(so, "OnDisable"); CallMessage(so, "OnDestroy");
					so.destroyed = true; break;
				default: obj.destroyed = true; break;
			}
		}
		static void DestroyGameObject(GameObject g)
		{
			if (g.destroyed) return;
			foreach (var ch in g.transformField.children.ToArray()) DestroyGameObject(ch.go);
			foreach (var c in g.components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
			g.transformField.parentField?.children.Remove(g.transformField);
			g.transformField.destroyed = true;
			g.destroyed = true;
		}
		static void DestroyComponent(Component c)
		{
			if (c.destroyed) return;
			if (c is MonoBehaviour mb)
			{
				DisableCall(mb);
				StopCoroutines(mb, null, null, null, true);
				CancelInvoke(mb, null);
				if (mb.awoken) CallMessage(mb, "OnDestroy");
			}
			c.destroyed = true;
		}
		internal static void MarkDontDestroy(Object target)
		{
			var g = target as GameObject ?? (target as Component)?.go;
			if (g == null || g.destroyed) return;
			var root = g.transform.root.go;
			root.dontDestroyOnLoad = true;
		}

		// ---- find
		internal static List<Object> FindObjects(Type type, bool includeInactive)
		{
			var r = new List<Object>();
			if (type.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(type) || type.IsInterface)
				foreach (var g in LiveGameObjects())
				{
					if (!includeInactive && !g.activeInHierarchy) continue;
					if (type.IsInstanceOfType(g)) r.Add(g);
					foreach (var c in g.components) if (!c.destroyed && type.IsInstanceOfType(c)) r.Add(c);
				}
			if (type.IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(type) || type.IsInterface)
				foreach (var a in assets.ToArray()) if (!a.destroyed && type.IsInstanceOfType(a)) r.Add(a);
			return r;
		}
		internal static GameObject FindGameObject(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			if (name.IndexOf('/') < 0)
			{
				foreach (var g in LiveGameObjects()) if (g.name == name && g.activeInHierarchy) return g;
				return null;
			}
			string path = name.TrimStart('/');
			int slash = path.IndexOf('/');
			string first = slash < 0 ? path : path.Substring(0, slash);
			foreach (var g in LiveGameObjects())
			{
				if (g.transform.parentField != null || g.name != first) continue;
				var t = slash < 0 ? g.transform : g.transform.Find(path.Substring(slash + 1));
				if (t != null && t.go.activeInHierarchy) return t.go;
			}
			return null;
		}

		// ---- invokes
		internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat)
		{
			if (FindMethod(mb.GetType(), method, 0) == null) { Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + method + " couldn't be called."); return; }
			invokes.Add(new InvokeEntry { owner = mb, method = method, at = Time.timeField + time, repeat = repeat });
		}
		internal static void CancelInvoke(MonoBehaviour mb, string method)
		{
			foreach (var e in invokes) if (e.owner == (object)mb && (method == null || e.method == method)) e.cancelled = true;
			invokes.RemoveAll(e => e.cancelled);
		}
		internal static bool IsInvoking(MonoBehaviour mb, string method)
		{
			foreach (var e in invokes) if (!e.cancelled && e.owner == (object)mb && (method == null || e.method == method)) return true;
			return false;
		}
		static void RunInvokes()
		{
			foreach (var e in invokes.ToArray())
			{
				if (e.cancelled || e.at > Time.timeField) continue;
				if (e.owner.destroyed) { e.cancelled = true; continue; }
				if (e.repeat > 0f) e.at += e.repeat; else e.cancelled = true;
				try { Call(FindMethod(e.owner.GetType(), e.method, 0), e.owner, null); }
				catch (Exception ex) { Debug.LogException(ex); }
			}
			invokes.RemoveAll(e => e.cancelled);
		}

		// ---- coroutines
		internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string methodName)
		{
			if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
			if (mb.destroyed || mb.go == null || !mb.go.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + (mb.go != null ? mb.go.name : "") + "' is inactive!");
				return null;
			}
			var c = new Coroutine { owner = mb, routine = routine, methodName = methodName };
			coroutines.Add(c);
			Advance(c);
			return c;
		}
		internal static void StopCoroutines(MonoBehaviour mb, IEnumerator routine, Coroutine co, string name, bool all = false)
		{
			foreach (var c in coroutines)
				if (!c.done && c.owner == (object)mb && (all || (routine != null && c.routine == routine) || (co != null && c == co) || (name != null && c.methodName == name)))
					c.done = true;
		}
		static void Advance(Coroutine c)
		{
			if (c.done || c.running) return;
			c.running = true;
			try
			{
				while (!c.done)
				{
					bool more;
					try { more = c.routine.MoveNext(); }
					catch (Exception e) { Debug.LogException(e); more = false; }
					if (c.done) break;
					if (!more) { Finish(c); break; }
					object y = c.routine.Current;
					c.wait = y; c.waitFrame = Time.frameCountField; c.waitPhase = phaseSerial;
					if (y is WaitForSeconds w) { c.waitUntil = Time.time + w.seconds; break; }
					if (y is CustomYieldInstruction cy) { if (cy.keepWaiting) break; continue; }
					if (y is IEnumerator ie)
					{
						var child = StartCoroutine(c.owner, ie, null);
						if (child == null || child.done) continue;
						child.waitingParent = c; c.wait = child; break;
					}
					if (y is Coroutine ch) { if (ch.done) continue; if (ch.waitingParent == null) ch.waitingParent = c; break; }
					break;
				}
			}
			finally { c.running = false; }
		}
		static void Finish(Coroutine c)
		{
			c.done = true;
			var p = c.waitingParent; c.waitingParent = null;
			if (p != null && !p.done && p.wait == c && p.owner.go != null && p.owner.go.activeInHierarchy) Advance(p);
		}
		static bool Ready(Coroutine c, Phase phase)
		{
			bool nextFrame = Time.frameCountField > c.waitFrame;
			switch (c.wait)
			{
				case WaitForFixedUpdate _: return phase == Phase.Fixed && phaseSerial > c.waitPhase;
				case WaitForEndOfFrame _: return phase == Phase.EndOfFrame && phaseSerial > c.waitPhase;
				case WaitForSeconds _: return phase == Phase.Update && nextFrame && Time.timeField >= c.waitUntil;
				case Coroutine ch: return ch.done;
				case CustomYieldInstruction cy: return phase == Phase.Update && nextFrame && !cy.keepWaiting;
				case AsyncOperation op: return phase == Phase.Update && op.isDone;
				default: return phase == Phase.Update && nextFrame;
			}
		}
		static void RunCoroutines(Phase phase)
		{
			phaseSerial++;
			foreach (var c in coroutines.ToArray())
			{
				if (c.done || c.running) continue;
				if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
				if (Ready(c, phase)) Advance(c);
			}
		}
	}
}
