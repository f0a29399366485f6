// Stand-in for the Unity engine: UI RawImage; keeps its texture and uv rect, draws nothing.
namespace UnityEngine.UI
{
	public class RawImage : MaskableGraphic
	{
		public Texture texture { get; set; }
		public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		public override Texture mainTexture => texture;
	}
}
