// Stand-in for the Unity engine: UI Image; keeps sprite, fill and type settings, draws nothing.
namespace UnityEngine.UI
{
	public class Image : MaskableGraphic
	{
		public enum Type { Simple, Sliced, Tiled, Filled }

		public Sprite sprite { get; set; }
		public Type type { get; set; }
		float fillAmountField = 1f;
		public float fillAmount { get => fillAmountField; set => fillAmountField = Mathf.Clamp01(value); }
		public override Texture mainTexture => sprite != null ? sprite.texture : null;
		public void SetNativeSize()
		{
			if (sprite != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
		}
	}
}
