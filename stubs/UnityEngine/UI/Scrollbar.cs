// Stand-in for the Unity engine: UI Scrollbar; value (0..1, stepped if numberOfSteps > 1) fires onValueChanged on change.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	/// <summary>
	/// Range stays 0..1 here; Unity lets minValue and maxValue change it.
	/// </summary>
	public class Scrollbar : Selectable
	{
		public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
		[Serializable] public class ScrollEvent : UnityEvent<float> { }
		public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
		public Direction direction { get; set; }
		float sizeField = 0.2f, valueField;
		public float size { get => sizeField; set => sizeField = Mathf.Clamp01(value); }
		public int numberOfSteps { get; set; }

		public float value
		{
			get
			{
				float v = valueField;
				if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1);
				return v;
			}
			set => Set(value, true);
		}
		public void SetValueWithoutNotify(float input) { Set(input, false); }

		void Set(float input, bool sendCallback)
		{
			float old = value;
			valueField = Mathf.Clamp01(input);
			if (old != value && sendCallback) onValueChanged.Invoke(value);
		}
	}
}
