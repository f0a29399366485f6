// Stand-in for the Unity engine: UI ScrollRect; keeps its content, scrollbars and normalized position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour
	{
		public enum MovementType { Unrestricted, Elastic, Clamped }
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
		public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
		public RectTransform content { get; set; }
		public RectTransform viewport { get; set; }
		public bool horizontal { get; set; } = true;
		public bool vertical { get; set; } = true;
		public MovementType movementType { get; set; } = MovementType.Elastic;
		public float scrollSensitivity { get; set; } = 1f;
		public Vector2 velocity { get; set; }
		public Scrollbar horizontalScrollbar { get; set; }
		public Scrollbar verticalScrollbar { get; set; }
		Vector2 position = new Vector2(0f, 1f);

		public Vector2 normalizedPosition
		{
			get => position;
			set { var v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y)); if (v == position) return; position = v; Sync(); onValueChanged.Invoke(position); }
		}
		public float horizontalNormalizedPosition { get => position.x; set => normalizedPosition = new Vector2(value, position.y); }
		public float verticalNormalizedPosition { get => position.y; set => normalizedPosition = new Vector2(position.x, value); }
		public void StopMovement() { velocity = Vector2.zero; }
		void Sync()
		{
			if (horizontalScrollbar != null) horizontalScrollbar.SetValueWithoutNotify(position.x);
			if (verticalScrollbar != null) verticalScrollbar.SetValueWithoutNotify(position.y);
		}
	}
}
