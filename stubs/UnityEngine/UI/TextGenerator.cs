// Stand-in for the Unity engine: TextGenerator; places characters on a fixed grid (half the font size wide, one line per '\n').
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class TextGenerator
	{
		readonly List<UICharInfo> chars = new List<UICharInfo>();
		public IList<UICharInfo> characters => chars;
		public void Populate(string text, int fontSize, float lineSpacing)
		{
			chars.Clear();
			float x = 0f, y = 0f, w = fontSize * 0.5f;
			foreach (var ch in text ?? "")
			{
				chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = w });
				if (ch == '\n') { x = 0f; y -= fontSize * lineSpacing; } else x += w;
			}
			chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = 0f });
		}
	}
}
