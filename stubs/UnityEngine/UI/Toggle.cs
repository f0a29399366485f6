// Stand-in for the Unity engine: UI Toggle; setting isOn to a new value fires onValueChanged and informs its group.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable] public class ToggleEvent : UnityEvent<bool> { }
		public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
		public Graphic graphic;
		bool isOnField;
		ToggleGroup groupField;

		public ToggleGroup group
		{
			get => groupField;
			set
			{
				if (groupField != null) groupField.UnregisterToggle(this);
				groupField = value;
				if (value != null && IsActive()) { value.RegisterToggle(this); if (isOnField) value.NotifyToggleOn(this); }
			}
		}

		public bool isOn { get => isOnField; set => Set(value, true); }
		public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

		void Set(bool value, bool sendCallback)
		{
			if (isOnField == value) return;
			isOnField = value;
			// Unlike Unity, which also requires the group itself to be active and enabled, this
			// stub checks only the toggle.
			if (groupField != null && IsActive())
			{
				if (isOnField || (!groupField.AnyTogglesOn() && !groupField.allowSwitchOff))
				{
					isOnField = true;
					groupField.NotifyToggleOn(this, sendCallback);
				}
			}
			// The graphic always fades at once here; Unity fades over 0.1 s unless the transition
			// is None.
			if (graphic != null) graphic.CrossFadeAlpha(isOnField ? 1f : 0f, 0f, true);
			if (sendCallback) onValueChanged.Invoke(isOnField);
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
		}
		protected override void OnEnable() { base.OnEnable(); if (groupField != null) groupField.RegisterToggle(this); }
		protected override void OnDisable() { if (groupField != null) groupField.UnregisterToggle(this); base.OnDisable(); }
	}
}
