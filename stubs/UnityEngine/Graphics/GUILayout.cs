// Stand-in for the Unity engine: GUILayout (immediate mode); records what it draws in StandIn.Gui, as GUI does (no
// layout is computed: positions are empty), and a button the host clicks there is pressed.
using Gui = UnityEngine.StandIn.Gui;

namespace UnityEngine
{
	public class GUILayout
	{
		public static void Label(string text, params GUILayoutOption[] options) => Gui.Draw("label", text, Rect.zero);
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Draw("label", text, Rect.zero);
		public static void Box(string text, params GUILayoutOption[] options) => Gui.Draw("box", text, Rect.zero);
		public static bool Button(string text, params GUILayoutOption[] options) => Gui.Button(text, Rect.zero);
		public static bool RepeatButton(string text, params GUILayoutOption[] options) => Gui.Button(text, Rect.zero);
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Gui.Toggle(value, text, Rect.zero);
		public static void Space(float pixels) { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
		public static void EndScrollView() { }
		public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
		public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
	}
}
