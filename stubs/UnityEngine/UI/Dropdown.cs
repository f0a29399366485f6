// Stand-in for the Unity engine: UI Dropdown; keeps its options, value changes fire onValueChanged and refresh the caption.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Dropdown : Selectable
	{
		public class OptionData
		{
			public OptionData() { }
			public OptionData(string text) { this.text = text; }
			public OptionData(Sprite image) { this.image = image; }
			public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
			public string text { get; set; }
			public Sprite image { get; set; }
		}
		[Serializable] public class DropdownEvent : UnityEvent<int> { }
		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
		public Text captionText { get; set; }
		public Image captionImage { get; set; }
		List<OptionData> optionList = new List<OptionData>();
		int valueField;

		public List<OptionData> options { get => optionList; set { optionList = value ?? new List<OptionData>(); RefreshShownValue(); } }
		public int value { get => valueField; set => Set(value, true); }
		public void SetValueWithoutNotify(int input) { Set(input, false); }
		void Set(int input, bool sendCallback)
		{
			// With no options the value becomes 0 here; Unity's Dropdown ignores the assignment
			// while playing and keeps its old value.
			int v = optionList.Count == 0 ? 0 : Mathf.Clamp(input, 0, optionList.Count - 1);
			if (v == valueField) return;
			valueField = v;
			RefreshShownValue();
			if (sendCallback) onValueChanged.Invoke(v);
		}
		public void RefreshShownValue()
		{
			var d = valueField >= 0 && valueField < optionList.Count ? optionList[valueField] : null;
			if (captionText != null) captionText.text = d != null ? d.text ?? "" : "";
			if (captionImage != null) captionImage.sprite = d?.image;
		}
	}
}
