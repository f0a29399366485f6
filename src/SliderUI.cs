/*
 * Drives one settings slider row: it forwards value changes to SettingsUI, greys the row out, and
 * lets the arrow keys or the controller D-pad nudge the value. Each ClientUpdate call claims
 * SettingsUI.currentSelected when the event system selects this row in controller mode. It then
 * shows the pushed image and the name and description while selected, and records the selection so
 * the next call can detect a change. Pointer entry selects the row directly.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SliderUI : MonoBehaviour {

	/// <summary>
	/// Speeds are in slider units per second, scaled by Time.fixedDeltaTime on each call, so
	/// controller mode moves at half the keyboard speed.
	/// </summary>
	const float slideControlerSpeed = 0.5f;
	const float slideSpeed = 1f;
	public SliderPanel slider;
	internal SettingsUI.SettingType settingType;
	public Color normalNameColor = Color.grey;
	public Color normalSliderColor = Color.white;
	public Color normalButtonColor = Color.white;
	public Color greyedOutNameColor = new Color(0.25f, 0.25f, 0.25f, 1f);
	public Color greyedOutSliderColor = new Color(0.25f, 0.25f, 0.25f, 1f);
	public Color greyedOutButtonColor = new Color(0.25f, 0.25f, 0.25f, 1f);
	GameObject lastSelectedGameObject;
	/// <summary>
	/// Mirrors the last SetGreyedOut call so that Left and Right ignore input even when invoked
	/// directly.
	/// </summary>
	bool isGreyedOut;

	public void OnValueChanged()
	{
		// Focus moves to this row before SettingsUI receives the new value, so the event system's
		// selection matches the row being changed.
		MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(gameObject);
		MonoBehaviourSingleton<SettingsUI>.instance.OnValueChanged(settingType, slider.slider.value);
	}

	internal void SetValue(float value)
	{
		slider.slider.value = value;
	}

	internal void SetGreyedOut(bool isGreyedOut) {
		slider.name.color = isGreyedOut ? greyedOutNameColor : normalNameColor;
		slider.sliderImage.color = isGreyedOut ? greyedOutSliderColor : normalSliderColor;
		slider.leftImage.color = isGreyedOut ? greyedOutButtonColor : normalButtonColor;
		slider.rightImage.color = isGreyedOut ? greyedOutButtonColor : normalButtonColor;
		slider.slider.interactable = !isGreyedOut;
		slider.left.interactable = !isGreyedOut;
		slider.right.interactable = !isGreyedOut;
		this.isGreyedOut = isGreyedOut;
	}

	public void Left()
	{
		if (isGreyedOut) {
			return;
		}
		float num = (!MonoBehaviourSingleton<Controller>.instance.isControllerMode) ? slideSpeed : slideControlerSpeed;
		// For example, a fixedDeltaTime of 0.02 moves the value by 0.02 per call on keyboard and
		// by 0.01 on controller.
		slider.slider.value -= num * Time.fixedDeltaTime;
		if (slider.slider.value < 0f)
		{
			slider.slider.value = 0f;
		}
		OnValueChanged();
	}

	public void Right()
	{
		if (isGreyedOut) {
			return;
		}
		float num = (!MonoBehaviourSingleton<Controller>.instance.isControllerMode) ? slideSpeed : slideControlerSpeed;
		slider.slider.value += num * Time.fixedDeltaTime;
		if (slider.slider.value > 1f)
		{
			slider.slider.value = 1f;
		}
		OnValueChanged();
	}

	internal void ClientUpdate()
	{
		if (MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == gameObject && MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			MonoBehaviourSingleton<SettingsUI>.instance.currentSelected = gameObject;
		}
		slider.imagePushed.enabled = MonoBehaviourSingleton<SettingsUI>.instance.currentSelected == gameObject;
		if (MonoBehaviourSingleton<SettingsUI>.instance.currentSelected == gameObject)
		{
			if (lastSelectedGameObject != gameObject)
			{
				// Name and description are refreshed only on the call where the selection first
				// reaches this row, not on every call.
				MonoBehaviourSingleton<SettingsUI>.instance.settingsPanel.settingName.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(settingType.ToString());
				MonoBehaviourSingleton<SettingsUI>.instance.settingsPanel.settingDescription.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(settingType.ToString() + "_Desc");
			}
			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
			{
				// The sign of the D-pad axis picks the direction, and an axis of exactly zero does
				// nothing.
				float axis = Input.GetAxis("DPadX");
				if (axis > 0f)
				{
					Right();
				}
				else if (axis < 0f)
				{
					Left();
				}
			}
			else
			{
				// Both arrows are checked independently, so holding both moves right and then left
				// within the same call.
				if (Input.GetKey(KeyCode.RightArrow))
				{
					Right();
				}
				if (Input.GetKey(KeyCode.LeftArrow))
				{
					Left();
				}
			}
		}
		// Recorded after the checks so that the next call can tell the selection has just arrived.
		lastSelectedGameObject = MonoBehaviourSingleton<SettingsUI>.instance.currentSelected;
	}

	public void OnPointerEnter()
	{
		MonoBehaviourSingleton<SettingsUI>.instance.currentSelected = gameObject;
		MonoBehaviourSingleton<SettingsUI>.instance.settingsPanel.settingName.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(settingType.ToString());
		MonoBehaviourSingleton<SettingsUI>.instance.settingsPanel.settingDescription.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(settingType.ToString() + "_Desc");
	}

	public void OnPointerExit()
	{
	}

	[Serializable]
	public struct SliderPanel
	{
		public GameObject panel;

		public Text name;

		public Toggle toggle;

		public Image imagePushed;

		public Slider slider;

		public Image sliderImage;

		public Button left;

		public Image leftImage;

		public Button right;

		public Image rightImage;
	}
}
