// Stand-in for the Unity engine: GUI (immediate mode); there is no screen or pointer here, so controls draw nothing and are never clicked.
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

		public static void Label(Rect position, string text) { }
		public static void Label(Rect position, string text, GUIStyle style) { }
		public static void Label(Rect position, GUIContent content) { }
		public static void Label(Rect position, GUIContent content, GUIStyle style) { }
		public static void Label(Rect position, Texture image) { }
		public static void Box(Rect position, string text) { }
		public static void Box(Rect position, string text, GUIStyle style) { }
		public static void Box(Rect position, GUIContent content) { }
		public static void Box(Rect position, Texture image) { }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { }
		public static bool Button(Rect position, string text) => false;
		public static bool Button(Rect position, GUIContent content) => false;
		public static bool Button(Rect position, string text, GUIStyle style) => false;
		public static bool RepeatButton(Rect position, string text) => false;
		public static bool RepeatButton(Rect position, GUIContent content) => false;
		public static bool Toggle(Rect position, bool value, string text) => value;
		public static bool Toggle(Rect position, bool value, GUIContent content) => value;
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
		public static void EndScrollView() { }
	}
}
