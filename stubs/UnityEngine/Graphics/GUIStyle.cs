// Stand-in for the Unity engine: GUIStyle; keeps its look settings, draws nothing.
namespace UnityEngine
{
	public class GUIStyle
	{
		public string name { get; set; } = "";
		public GUIStyleState normal { get; set; } = new GUIStyleState();
		public GUIStyleState hover { get; set; } = new GUIStyleState();
		public GUIStyleState active { get; set; } = new GUIStyleState();
		public Font font { get; set; }
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
		public TextAnchor alignment { get; set; }
		public bool wordWrap { get; set; }
		public bool richText { get; set; } = true;
		public GUIStyle() { }
		public GUIStyle(GUIStyle other)
		{
			name = other.name; normal = other.normal; hover = other.hover; active = other.active; font = other.font;
			fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
		}
		public static GUIStyle none => new GUIStyle();
		/// <summary>
		/// Makes a new blank style with that name; Unity looks the name up in the current GUI skin
		/// instead.
		/// </summary>
		public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
	}
}
