// Stand-in for the Unity engine: UI Image; keeps sprite, fill and type settings, draws nothing.
namespace UnityEngine.UI
{
	public class Image : MaskableGraphic
	{
		public enum Type { Simple, Sliced, Tiled, Filled }
		public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
		public enum OriginHorizontal { Left, Right }
		public enum OriginVertical { Bottom, Top }
		public enum Origin360 { Bottom, Right, Top, Left }

		public Sprite sprite { get; set; }
		public Sprite overrideSprite { get => overrideSpriteField ?? sprite; set => overrideSpriteField = value; }
		Sprite overrideSpriteField;
		public Type type { get; set; }
		public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
		float fillAmountField = 1f;
		public float fillAmount { get => fillAmountField; set => fillAmountField = Mathf.Clamp01(value); }
		public bool fillClockwise { get; set; } = true;
		public int fillOrigin { get; set; }
		public bool fillCenter { get; set; } = true;
		public bool preserveAspect { get; set; }
		public float alphaHitTestMinimumThreshold { get; set; }
		public override Texture mainTexture => sprite != null ? sprite.texture : null;
		public void SetNativeSize()
		{
			if (sprite != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
		}
	}
}
