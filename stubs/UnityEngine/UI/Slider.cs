// Stand-in for the Unity engine: UI Slider; value is clamped to min..max (rounded if wholeNumbers) and a change fires onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Slider : Selectable
	{
		public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		public SliderEvent onValueChanged { get; set; } = new SliderEvent();
		public Direction direction { get; set; }
		/// <summary>
		/// No setters exist for the range, so it stays 0 to 1; Unity exposes minValue and maxValue.
		/// </summary>
		float minField, maxField = 1f, valueField;
		bool whole;

		public bool wholeNumbers { get => whole; set { whole = value; Set(valueField, true); } }
		public virtual float value { get => whole ? Mathf.Round(valueField) : valueField; set => Set(value, true); }
		public void SetValueWithoutNotify(float input) { Set(input, false); }
		public float normalizedValue
		{
			get => Mathf.Approximately(minField, maxField) ? 0f : Mathf.InverseLerp(minField, maxField, value);
			set => this.value = Mathf.Lerp(minField, maxField, value);
		}

		protected virtual void Set(float input, bool sendCallback)
		{
			float v = Mathf.Clamp(input, minField, maxField);
			if (whole) v = Mathf.Round(v);
			if (valueField == v) return;
			valueField = v;
			if (sendCallback) onValueChanged.Invoke(v);
		}
	}
}
