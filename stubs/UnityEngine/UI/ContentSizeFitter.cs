// Stand-in for the Unity engine: ContentSizeFitter; sizes its RectTransform to the preferred size of the Text on the same object.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode { Unconstrained, MinSize, PreferredSize }
		public FitMode horizontalFit { get; set; }
		public FitMode verticalFit { get; set; }

		public virtual void SetLayoutHorizontal() { Fit(0, horizontalFit); }
		public virtual void SetLayoutVertical() { Fit(1, verticalFit); }
		void Fit(int axis, FitMode mode)
		{
			var rt = transform as RectTransform;
			var text = GetComponent<Text>();
			if (mode == FitMode.Unconstrained || rt == null || text == null) return;
			var s = rt.sizeDelta;
			float size = mode == FitMode.MinSize ? 0f : axis == 0 ? text.preferredWidth : text.preferredHeight;
			if (axis == 0) s.x = size; else s.y = size;
			rt.sizeDelta = s;
		}
	}
}
