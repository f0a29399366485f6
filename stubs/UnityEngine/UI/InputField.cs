// Stand-in for the Unity engine: UI InputField; text changes fire onValueChanged, ending the edit fires onEndEdit.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class InputField : Selectable
	{
		public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
		[Serializable] public class OnChangeEvent : UnityEvent<string> { }
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		public Text textComponent { get; set; }
		public Graphic placeholder { get; set; }
		public int characterLimit { get; set; }
		public bool isFocused { get; private set; }
		string textField = "";

		public string text { get => textField; set => Set(value, true); }
		void Set(string input, bool sendCallback)
		{
			input = input ?? "";
			// Only truncation applies here; Unity also runs its character validation and, for
			// single-line fields, strips newlines and tabs.
			if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
			if (input == textField) return;
			textField = input;
			if (textComponent != null) textComponent.text = input;
			if (sendCallback) onValueChanged.Invoke(input);
		}
		public void ActivateInputField() { isFocused = true; }
		public void DeactivateInputField() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(textField); }
	}
}
