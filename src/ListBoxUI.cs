/*
 * Keeps the chosen option as an index into options, set from a stored float by SetValue and moved
 * by Step from the arrow buttons, arrow keys or the pad's horizontal D-pad axis. Each step is
 * reported to SettingsUI.OnValueChanged as the new index. SettingsUI's currentSelected decides
 * which box reacts to input, and greying out blocks steps and recolours the panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A setting chosen from a list with left and right arrows; the shown option wraps around at both
/// ends and every change is reported to SettingsUI under settingType.
/// </summary>
public class ListBoxUI : MonoBehaviour
{
	public ListBoxPanel listBox;
	internal SettingsUI.SettingType settingType;
	internal List<string> options = new List<string>();
	public Color normalNameColor = Color.grey;
	public Color normalTextColor = Color.white;
	public Color normalButtonColor = Color.white;
	public Color greyedOutNameColor = new Color(0.25f, 0.25f, 0.25f, 1f);
	public Color greyedOutTextColor = new Color(0.25f, 0.25f, 0.25f, 1f);
	public Color greyedOutButtonColor = new Color(0.25f, 0.25f, 0.25f, 1f);
	/// <summary>
	/// Rounded from the float setting value; stays unclamped until options has entries.
	/// </summary>
	int index;
	bool isGreyedOut;
	/// <summary>
	/// Stops a held D-pad push from stepping every frame; cleared once the axis returns to zero.
	/// </summary>
	bool dPadHeld;
	/// <summary>
	/// Selection seen in the previous frame, so the description is shown only on the frame the
	/// selection arrives.
	/// </summary>
	GameObject lastSelectedGameObject;

	internal void SetValue(float value)
	{
		// For example 1.6 rounds to 2; Mathf.RoundToInt rounds halves to even, so 2.5 gives 2.
		index = Mathf.RoundToInt(value);
		UpdateValue();
	}

	/// <summary>
	/// Shows the option at the current index, clamped into the list; with no options yet the
	/// index is kept for when they arrive.
	/// </summary>
	internal void UpdateValue()
	{
		if (options.Count == 0)
		{
			if (listBox.text)
				listBox.text.text = string.Empty;
			return;
		}
		index = Mathf.Clamp(index, 0, options.Count - 1);
		if (listBox.text)
			listBox.text.text = options[index];
	}

	internal void SetGreyedOut(bool isGreyedOut)
	{
		this.isGreyedOut = isGreyedOut;
		if (listBox.name)
			listBox.name.color = isGreyedOut ? greyedOutNameColor : normalNameColor;
		if (listBox.text)
			listBox.text.color = isGreyedOut ? greyedOutTextColor : normalTextColor;
		if (listBox.leftImage)
			listBox.leftImage.color = isGreyedOut ? greyedOutButtonColor : normalButtonColor;
		if (listBox.rightImage)
			listBox.rightImage.color = isGreyedOut ? greyedOutButtonColor : normalButtonColor;
		if (listBox.left)
			listBox.left.interactable = !isGreyedOut;
		if (listBox.right)
			listBox.right.interactable = !isGreyedOut;
	}

	public void Left()
	{
		Step(-1);
	}

	public void Right()
	{
		Step(1);
	}

	void Step(int direction)
	{
		if (isGreyedOut || options.Count == 0)
			return;
		// Adding options.Count before the modulo keeps the result non-negative: with 3 options,
		// left from 0 gives (0 - 1 + 3) % 3 = 2, and right from 2 gives (2 + 1 + 3) % 3 = 0.
		index = (index + direction + options.Count) % options.Count;
		UpdateValue();
		// Keeps the event system's selection on the list box itself after an arrow click.
		MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(gameObject);
		MonoBehaviourSingleton<SettingsUI>.instance.OnValueChanged(settingType, index);
	}

	/// <summary>
	/// Called every frame by SettingsUI: the selected list box takes one step per arrow press or
	/// pad push.
	/// </summary>
	internal void ClientUpdate()
	{
		SettingsUI settingsUI = MonoBehaviourSingleton<SettingsUI>.instance;
		bool controllerMode = MonoBehaviourSingleton<Controller>.instance.isControllerMode;
		// In controller mode, focus moved by pad navigation becomes SettingsUI's current
		// selection; with the mouse, only OnPointerEnter sets it.
		if (MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == gameObject && controllerMode)
			settingsUI.currentSelected = gameObject;
		bool selected = settingsUI.currentSelected == gameObject;
		if (listBox.imagePushed)
			listBox.imagePushed.enabled = selected;
		if (selected)
		{
			if (lastSelectedGameObject != gameObject)
				ShowDescription(settingsUI);
			if (controllerMode)
			{
				// Only the sign of the axis matters: positive steps right, negative steps left.
				float axis = Input.GetAxis("DPadX");
				if (axis == 0f)
					dPadHeld = false;
				else if (!dPadHeld)
				{
					dPadHeld = true;
					Step(axis > 0f ? 1 : -1);
				}
			}
			else
			{
				if (Input.GetKeyDown(KeyCode.RightArrow))
					Right();
				if (Input.GetKeyDown(KeyCode.LeftArrow))
					Left();
			}
		}
		lastSelectedGameObject = settingsUI.currentSelected;
	}

	public void OnPointerEnter()
	{
		SettingsUI settingsUI = MonoBehaviourSingleton<SettingsUI>.instance;
		settingsUI.currentSelected = gameObject;
		ShowDescription(settingsUI);
	}

	public void OnPointerExit()
	{
	}

	void ShowDescription(SettingsUI settingsUI)
	{
		// Looks up the setting type's enum name, and the same name with "_Desc" appended for the
		// description.
		settingsUI.settingsPanel.settingName.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(settingType.ToString());
		settingsUI.settingsPanel.settingDescription.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(settingType.ToString() + "_Desc");
	}

	[Serializable]
	public struct ListBoxPanel
	{
		public GameObject panel;
		public Text name;
		public Text text;
		public Image imagePushed;
		public Button left;
		public Image leftImage;
		public Button right;
		public Image rightImage;
	}
}
