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
		public virtual Texture mainTexture => null;
		public virtual bool raycastTarget { get; set; } = true;
		public RectTransform rectTransform => transform as RectTransform;
		public Canvas canvas => GetComponentInParent<Canvas>();

		public virtual void SetVerticesDirty() { }
		// Builds this graphic's mesh data the way a repaint would; nothing is drawn.
		public void Rebuild() { var vh = new VertexHelper(); OnPopulateMesh(vh); }
		protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
		public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
	}
}
