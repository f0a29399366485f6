// Stand-in for the Unity engine: GUI (immediate mode); nothing is drawn on a screen: what OnGUI draws is recorded in
// StandIn.Gui (the host's view of it), and a button the host clicks there is pressed.
using Gui = UnityEngine.StandIn.Gui;

namespace UnityEngine
{
	public class GUI
	{
		static GUISkin skinField;
		public static GUISkin skin { get => skinField ?? (skinField = new GUISkin()); set => skinField = value; }
		public static Color color { get; set; } = Color.white;
		public static Color backgroundColor { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		public static bool enabled { get; set; } = true;
		public static bool changed { get; set; }
		public static int depth { get; set; }
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
		public static string tooltip { get; set; } = "";

		public static void Label(Rect position, string text) => Gui.Draw("label", text, position);
		/// <summary>
		/// The style is ignored, here and in every other overload that takes one.
		/// </summary>
		public static void Label(Rect position, string text, GUIStyle style) => Gui.Draw("label", text, position);
		public static void Label(Rect position, GUIContent content) => Gui.Draw("label", content?.text, position);
		public static void Label(Rect position, GUIContent content, GUIStyle style) => Gui.Draw("label", content?.text, position);
		/// <summary>
		/// A texture-only label or box records nothing in StandIn.Gui, unlike the text overloads.
		/// </summary>
		public static void Label(Rect position, Texture image) { }
		public static void Box(Rect position, string text) => Gui.Draw("box", text, position);
		public static void Box(Rect position, string text, GUIStyle style) => Gui.Draw("box", text, position);
		public static void Box(Rect position, GUIContent content) => Gui.Draw("box", content?.text, position);
		public static void Box(Rect position, Texture image) { }
		public static void Box(Rect position, GUIContent content, GUIStyle style) => Gui.Draw("box", content?.text, position);
		public static bool Button(Rect position, string text) => Gui.Button(text, position);
		public static bool Button(Rect position, GUIContent content) => Gui.Button(content?.text, position);
		public static bool Button(Rect position, string text, GUIStyle style) => Gui.Button(text, position);
		public static bool RepeatButton(Rect position, string text) => Gui.Button(text, position);
		public static bool RepeatButton(Rect position, GUIContent content) => Gui.Button(content?.text, position);
		public static bool Toggle(Rect position, bool value, string text) => Gui.Toggle(value, text, position);
		public static bool Toggle(Rect position, bool value, GUIContent content) => Gui.Toggle(value, content?.text, position);
		/// <summary>
		/// Returns scrollPosition unchanged and draws no scroll bars; Unity returns it moved by the
		/// user's scrolling.
		/// </summary>
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
		public static void EndScrollView() { }
	}
}
