// Stand-in for the Unity engine: Graphic, the base of UI visuals; keeps its colour and material, draws nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[RequireComponent(typeof(RectTransform))]
	public abstract class Graphic : UIBehaviour
	{
		Color colorField = Color.white;
		public virtual Color color { get => colorField; set => colorField = value; }
		public virtual Material material { get; set; }
		public virtual Material materialForRendering => material;
		public virtual Texture mainTexture => null;
		public virtual bool raycastTarget { get; set; } = true;
		public RectTransform rectTransform => transform as RectTransform;
		public Canvas canvas => GetComponentInParent<Canvas>();
		public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

		public virtual void SetAllDirty() { SetVerticesDirty(); }
		public virtual void SetVerticesDirty() { }
		public virtual void SetMaterialDirty() { }
		public virtual void SetLayoutDirty() { }
		// Builds this graphic's mesh data the way a repaint would; nothing is drawn.
		public void Rebuild() { var vh = new VertexHelper(); OnPopulateMesh(vh); }
		protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
		public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a); }
		public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
	}
}
