// The user's mouse and keyboard and the user's look at the screen: typed commands read from standard input, one a line,
// applied between frames as the engine delivers input (keys and buttons through Input, UI clicks through the event
// handlers as the event system calls them). Commands wait until the first screen after the title is up, and for a
// short while after each scene load, as a user waits for the screen.
//   show                    what the screen shows: each shown control (path, label, value) and each shown text
//   click TARGET            clicks a shown control (TARGET: its label or the end of its path)
//   key KEY                 presses a key (a KeyCode name) for one frame; hold KEY / release KEY keep it down / let it go
//   type TARGET TEXT        puts TEXT into a shown input field and ends the edit as Enter does
//   set TARGET VALUE        sets a slider's or scrollbar's value, a dropdown's option (index or label) or a toggle (on/off)
//   mouse X Y               moves the pointer to screen pixels (origin bottom left)
//   press 0|1               clicks the left or right mouse button at the pointer (down one frame, up the next)
//   drag X1 Y1 X2 Y2        holds the left button from one point to the other over a few frames
//   units                   each unit the game shows: name, owner, kind, hit points, world and screen position
//   wait N                  lets N frames pass
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;

static class Commands
{
	static readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
	// What the last command still does over the next frames (a key to release, a drag under way), one step a frame.
	static readonly Queue<Action> steps = new Queue<Action>();
	static int waitFrames, settleFrames = 30;
	static readonly Vector2 noPosition = new Vector2(-1, -1);

	public static void Start()
	{
		Engine.SceneLoaded += _ => settleFrames = Math.Max(settleFrames, 30);
		var reader = new System.Threading.Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) typed.Enqueue(line); }) { IsBackground = true };
		reader.Start();
	}

	// True when no typed command is left to run or still under way.
	public static bool Done => steps.Count == 0 && waitFrames == 0 && typed.IsEmpty;

	// Called between frames.
	public static void Frame()
	{
		if (steps.Count > 0) { steps.Dequeue()(); return; }
		// (The debug front end, back from a level, shows with no scene loaded, only the objects kept across loads.)
		if (Engine.ActiveScene == MetaGame.titleScene) return;
		if (settleFrames > 0) { settleFrames--; return; }
		if (waitFrames > 0) { waitFrames--; return; }
		while (steps.Count == 0 && waitFrames == 0 && typed.TryDequeue(out string line))
		{
			line = line.Trim();
			if (line == "" || line.StartsWith("#")) continue;
			Console.WriteLine("> " + line);
			try { Run(line); }
			catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException) { Console.WriteLine("[host] " + e.Message); }
		}
	}

	internal static void Run(string line)
	{
		var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		string Rest(int from) => string.Join(" ", words.Skip(from));
		switch (words[0])
		{
			case "show": Show(); break;
			case "units": Units(); break;
			case "wait": waitFrames = int.Parse(words[1]); break;
			case "click": Click(Rest(1)); break;
			case "key": var k = Key(words[1]); Engine.PressKey(k); steps.Enqueue(() => Engine.ReleaseKey(k)); break;
			case "hold": Engine.PressKey(Key(words[1])); break;
			case "release": Engine.ReleaseKey(Key(words[1])); break;
			case "mouse": Engine.SetMousePosition(new Vector3(Num(words[1]), Num(words[2]), 0)); break;
			case "press":
				var b = words[1] == "1" ? KeyCode.Mouse1 : words[1] == "0" ? KeyCode.Mouse0 : throw new FormatException("press 0 or press 1");
				Engine.PressKey(b); steps.Enqueue(() => Engine.ReleaseKey(b)); break;
			case "drag": Drag(new Vector3(Num(words[1]), Num(words[2])), new Vector3(Num(words[3]), Num(words[4]))); break;
			case "type":
				var field = Find(words[1]) as InputField ?? throw new ArgumentException(words[1] + " is no shown input field");
				field.ActivateInputField(); field.text = Rest(2); field.DeactivateInputField(); break;
			case "set": Set(Find(words[1]), Rest(2)); break;
			default: Console.WriteLine("[host] unknown command: " + words[0]); break;
		}
	}

	static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
	static KeyCode Key(string name) => Enum.TryParse(name, true, out KeyCode k) && Enum.IsDefined(typeof(KeyCode), k) ? k : throw new ArgumentException("no key " + name);

	static void Drag(Vector3 from, Vector3 to)
	{
		const int frames = 6;
		Engine.SetMousePosition(from);
		Engine.PressKey(KeyCode.Mouse0);
		for (int i = 1; i <= frames; i++) { float f = i / (float)frames; steps.Enqueue(() => Engine.SetMousePosition(Vector3.Lerp(from, to, f))); }
		steps.Enqueue(() => Engine.ReleaseKey(KeyCode.Mouse0));
	}

	// ---- the screen as the user sees it

	// Shown: active, and not under a faded-out animated panel, a transparent canvas group or a disabled canvas.
	static bool Shown(Component c)
	{
		if (!c.gameObject.activeInHierarchy || (c is Behaviour b && !b.enabled)) return false;
		for (var t = c.transform; t != null; t = t.parent)
		{
			var group = t.GetComponent<CanvasGroup>();
			if (group && group.alpha <= 0f) return false;
			var canvas = t.GetComponent<Canvas>();
			if (canvas && !canvas.enabled) return false;
			var anim = t.GetComponent<Animator>();
			if (anim && anim.enabled && anim.GetCurrentAnimatorStateInfo(0).shortNameHash == Animator.StringToHash("FadeOut")) return false;
		}
		return true;
	}

	static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
	static string Label(Selectable s)
	{
		var text = s is Dropdown d && d.captionText ? null : s.GetComponentsInChildren<Text>().FirstOrDefault(x => Shown(x) && x.text != "");
		return text ? text.text : "";
	}

	static IEnumerable<Selectable> Controls() =>
		Engine.LoadedScenes.Append("DontDestroyOnLoad").Distinct().SelectMany(Engine.RootObjects)
			.SelectMany(r => r.GetComponentsInChildren<Selectable>()).Where(Shown);

	static void Show()
	{
		var controls = Controls().ToList();
		// A control's texts other than its label (a list's shown option, a key) are shown texts of their own; a dropdown's are its value.
		var labels = new HashSet<Text>(controls.SelectMany(c => c is Dropdown ? c.GetComponentsInChildren<Text>() : c.GetComponentsInChildren<Text>().Where(x => Shown(x) && x.text != "").Take(1)));
		foreach (var c in controls)
		{
			string kind = c.GetType().Name.ToLowerInvariant(), value = Value(c);
			Console.WriteLine("[show] " + kind + " " + Path(c.transform) + " \"" + Label(c) + "\"" + (value != null ? " = " + value : "") + (Interactable(c) ? "" : " (not interactable)"));
		}
		foreach (var root in Engine.LoadedScenes.Append("DontDestroyOnLoad").Distinct().SelectMany(Engine.RootObjects))
			foreach (var text in root.GetComponentsInChildren<Text>())
				if (!labels.Contains(text) && text.text != "" && Shown(text)) Console.WriteLine("[show] text " + Path(text.transform) + " \"" + text.text + "\"");
		// What the game's OnGUI overlays drew in the last frame.
		foreach (var g in UnityEngine.StandIn.Gui.Shown)
			Console.WriteLine("[show] gui " + g.kind + " \"" + g.text + "\"" + (g.value.HasValue ? " = " + (g.value.Value ? "on" : "off") : ""));
	}

	static string Value(Selectable c) => c switch
	{
		Toggle t => t.isOn ? "on" : "off",
		Slider s => s.value.ToString(CultureInfo.InvariantCulture),
		Scrollbar s => s.value.ToString(CultureInfo.InvariantCulture),
		Dropdown d => d.value + " \"" + (d.value < d.options.Count ? d.options[d.value].text : "") + "\"",
		InputField f => "\"" + f.text + "\"",
		_ => null
	};

	// A control is interactable as the widget says and, for the game's menu buttons, as their own flag says.
	static bool Interactable(Selectable c)
	{
		if (!c.IsInteractable()) return false;
		foreach (var t in c.transform.GetComponentsInParent<CanvasGroup>()) if (!t.interactable) return false;
		var menu = c.GetComponent<MenuButtonUI>();
		return !menu || (bool)Kit.Get(menu, "interactable");
	}

	static Selectable Find(string target)
	{
		var controls = Controls().ToList();
		return controls.FirstOrDefault(c => string.Equals(Label(c), target, StringComparison.OrdinalIgnoreCase))
			?? controls.FirstOrDefault(c => Path(c.transform) == target || Path(c.transform).EndsWith("/" + target))
			?? throw new ArgumentException(target + " is not shown");
	}

	// A pointer click on a control, as the event system sends it: enter, down, up, click, each to the handlers of the
	// nearest object (the control or a parent) that has one.
	static void Click(string target)
	{
		// A button or toggle an OnGUI overlay drew (and no UI control of that label) is pressed in its next OnGUI.
		var gui = UnityEngine.StandIn.Gui.Shown.FirstOrDefault(g => (g.kind == "button" || g.kind == "toggle") && string.Equals(g.text, target, StringComparison.OrdinalIgnoreCase));
		if (gui != null && !Controls().Any(c => string.Equals(Label(c), target, StringComparison.OrdinalIgnoreCase))) { UnityEngine.StandIn.Gui.Click(gui.text); return; }
		var go = Find(target).gameObject;
		var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = Input.mousePosition };
		Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
		Send<IPointerDownHandler>(go, h => h.OnPointerDown(data));
		Send<IPointerUpHandler>(go, h => h.OnPointerUp(data));
		Send<IPointerClickHandler>(go, h => h.OnPointerClick(data));
	}
	static void Send<T>(GameObject go, Action<T> call) where T : class
	{
		for (var t = go.transform; t != null; t = t.parent)
		{
			var handlers = t.GetComponents<Component>().OfType<T>().ToList();
			if (handlers.Count == 0) continue;
			foreach (var h in handlers) if (!(h is Behaviour b) || b.isActiveAndEnabled) call(h);
			return;
		}
	}

	static void Set(Selectable c, string value)
	{
		switch (c)
		{
			case Slider s: s.value = Num(value); break;
			case Scrollbar s: s.value = Num(value); break;
			case Toggle t: t.isOn = value == "on" || value == "true" || value == "1"; break;
			case InputField f: f.text = value; break;
			case Dropdown d:
				int i = d.options.FindIndex(o => string.Equals(o.text, value, StringComparison.OrdinalIgnoreCase));
				d.value = i >= 0 ? i : int.TryParse(value, out int n) && n >= 0 && n < d.options.Count ? n : throw new ArgumentException(value + " is no option of " + c.name);
				break;
			default: throw new ArgumentException(c.name + " takes no value");
		}
	}

	// ---- the battlefield as the player sees it
	static void Units()
	{
		var cam = Camera.main;
		foreach (var u in Object.FindObjectsOfType<Unit>().Where(u => !u.isPreview && u.state != null))
		{
			var p = u.transform.position;
			var screen = cam ? cam.WorldToScreenPoint(p) : new Vector3(noPosition.x, noPosition.y);
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[unit] {0} owner={1} kind={2} hp={3:0.##} at=({4:0.#}, {5:0.#}, {6:0.#}) screen=({7:0}, {8:0}){9}",
				u.name, u.state.player, u.prototype ? u.prototype.type.ToString() : "None", u.state.hp, p.x, p.y, p.z, screen.x, screen.y, (bool)Kit.Get(u, "isSelected") ? " selected" : ""));
		}
	}
}
