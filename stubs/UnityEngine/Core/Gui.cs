// Stand-in for the Unity engine: the host-facing record of the immediate-mode GUI. Each frame StandIn.Player runs the
// OnGUI of the live behaviours; what GUI and GUILayout drew there (labels, boxes, buttons, toggles, as a user reads
// them: rich-text tags dropped) is kept as that frame's Shown. Click(text) presses the GUI button or toggle of that
// text in the next frame's OnGUI, as the pointer's click on it would.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.StandIn
{
	public static class Gui
	{
		public sealed class Control
		{
			public string kind, text;
			public Rect position;
			public bool? value; // a toggle's state
		}

		static List<Control> drawing = new List<Control>(), drawn = new List<Control>();
		static string click;

		public static IReadOnlyList<Control> Shown => drawn;
		public static void Click(string text) { click = text; }

		internal static void BeginFrame() { drawing.Clear(); GUI.changed = false; }
		internal static void EndFrame() { var t = drawn; drawn = drawing; drawing = t; click = null; }

		static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

		internal static void Draw(string kind, string text, Rect position)
		{
			text = Plain(text);
			if (text != "") drawing.Add(new Control { kind = kind, text = text, position = position });
		}

		// A button: drawn, and pressed when the host's click names it.
		internal static bool Button(string text, Rect position)
		{
			Draw("button", text, position);
			return Pressed(Plain(text));
		}

		internal static bool Toggle(bool value, string text, Rect position)
		{
			text = Plain(text);
			if (Pressed(text)) { value = !value; GUI.changed = true; }
			drawing.Add(new Control { kind = "toggle", text = text, position = position, value = value });
			return value;
		}

		static bool Pressed(string text)
		{
			if (click == null || !GUI.enabled || click != text) return false;
			click = null;
			return true;
		}
	}
}
