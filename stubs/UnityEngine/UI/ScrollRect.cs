// Stand-in for the Unity engine: UI ScrollRect; keeps its content, scrollbars and normalized position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour
	{
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
		public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
		public RectTransform content { get; set; }
		public RectTransform viewport { get; set; }
		public bool horizontal { get; set; } = true;
		public bool vertical { get; set; } = true;
		public Vector2 velocity { get; set; }
		public Scrollbar horizontalScrollbar { get; set; }
		public Scrollbar verticalScrollbar { get; set; }
		Vector2 position = new Vector2(0f, 1f);

		public Vector2 normalizedPosition
		{
			get => position;
			// Only the stored position and the scrollbars change here; Unity moves the content
			// rect and derives this position from it.
			set { var v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y)); if (v == position) return; position = v; Sync(); onValueChanged.Invoke(position); }
		}
		void Sync()
		{
			if (horizontalScrollbar != null) horizontalScrollbar.SetValueWithoutNotify(position.x);
			if (verticalScrollbar != null) verticalScrollbar.SetValueWithoutNotify(position.y);
		}
	}
}
