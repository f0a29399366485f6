// Stand-in for the Unity engine: UI Text; keeps its string and font settings, draws nothing.
namespace UnityEngine.UI
{
	public class Text : MaskableGraphic
	{
		public virtual string text { get; set; } = "";
		public Font font { get; set; }
		public int fontSize { get; set; } = 14;
		public FontStyle fontStyle { get; set; }
		public TextAnchor alignment { get; set; }
		public float lineSpacing { get; set; } = 1f;
		public float pixelsPerUnit => 1f;
		readonly TextGenerator generator = new TextGenerator();
		public TextGenerator cachedTextGenerator { get { generator.Populate(text, fontSize, lineSpacing); return generator; } }
		// Rough measure: no font rasterizer here, so each character counts as half the font size wide.
		public virtual float preferredWidth => (text ?? "").Length * fontSize * 0.5f;
		public virtual float preferredHeight => fontSize * lineSpacing * (1 + CountLines());
		int CountLines() { int n = 0; foreach (var ch in text ?? "") if (ch == '\n') n++; return n; }
	}
}
