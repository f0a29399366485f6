// Stand-in for the Unity engine: Input, reading the device state the host sets through StandIn.Player (PressKey, ReleaseKey, SetMousePosition, SetAxis...).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Input
	{
		internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
		internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
		internal static Vector3 mousePos;
		internal static Vector2 scroll;
		internal static string typed = "";

		public static Vector3 mousePosition => mousePos;
		public static Vector2 mouseScrollDelta => scroll;
		public static bool anyKeyDown => down.Count > 0;

		public static bool GetKey(KeyCode key) => held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		public static bool GetKeyUp(KeyCode key) => up.Contains(key);
		public static bool GetKey(string name) => GetKey(KeyFromName(name));
		public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));
		public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));
		public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
		public static bool GetButton(string buttonName) => GetAxisRaw(buttonName) != 0f;
		/// <summary>
		/// Nothing is smoothed here, so GetAxis equals GetAxisRaw, unlike Unity, where GetAxis
		/// eases toward the raw value over frames.
		/// </summary>
		public static float GetAxis(string axisName) => GetAxisRaw(axisName);
		/// <summary>
		/// An axis never set gives 0 here, unlike Unity, which throws for an axis not set up in the
		/// input settings.
		/// </summary>
		public static float GetAxisRaw(string axisName)
		{
			if (axes.TryGetValue(axisName, out float v)) return v;
			return axisName == "Mouse ScrollWheel" ? scroll.y : 0f;
		}

		// "a", "space", "left shift", "[1]", "mouse 0" ... as Unity names keys.
		static KeyCode KeyFromName(string name)
		{
			string n = (name ?? "").Trim().ToLowerInvariant();
			if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') return KeyCode.A + (n[0] - 'a');
			if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
			if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
			if (n.StartsWith("mouse ") && int.TryParse(n.Substring(6), out int b)) return KeyCode.Mouse0 + b;
			string compact = n.Replace(" ", "");
			switch (compact)
			{
				case "enter": return KeyCode.Return;
				case "esc": return KeyCode.Escape;
				case "up": return KeyCode.UpArrow;
				case "down": return KeyCode.DownArrow;
				case "left": return KeyCode.LeftArrow;
				case "right": return KeyCode.RightArrow;
				case "leftctrl": return KeyCode.LeftControl;
				case "rightctrl": return KeyCode.RightControl;
			}
			foreach (KeyCode k in Enum.GetValues(typeof(KeyCode))) if (k.ToString().ToLowerInvariant() == compact) return k;
			throw new ArgumentException("Input Key named: " + name + " is unknown");
		}
		// Called by StandIn.Player at the end of each frame: keys pressed or released in that frame are no longer "down"/"up".
		internal static void EndFrame() { down.Clear(); up.Clear(); scroll = Vector2.zero; typed = ""; }
	}
}
