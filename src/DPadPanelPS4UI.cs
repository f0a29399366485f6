/*
 * Mirrors InGameUI's four stance command buttons on a D-pad panel and turns D-pad axis presses
 * into unit commands. Start looks up the tip, arrow and toggle objects by child name and builds
 * one local CommandButton for each toggle. Each ClientUpdate, while PiePanelUI is active,
 * UpdateState copies visibility, stuck state and sprites from InGameUI onto the local toggles.
 * UpdateInput then reads the DPadX and DPadY axes. Right and left issue SetDefensive and
 * SetOffensive, and up and down issue SetBaseStand and SetBaseLay.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class DPadPanelPS4UI : MonoBehaviourSingleton<DPadPanelPS4UI>
{
	GameObject panel;

	GameObject upTip;
	GameObject downTip;
	GameObject leftTip;
	GameObject rightTip;

	GameObject upButton;
	GameObject downButton;
	GameObject leftButton;
	GameObject rightButton;

	Text upText;
	Text downText;
	Text leftText;
	Text rightText;

	/// <summary>
	/// Keyed by the enum value parsed from each toggle's name; it holds local copies, and
	/// InGameUI.GetButton supplies the source buttons.
	/// </summary>
	Dictionary<InGameUI.CommandButtonType, InGameUI.CommandButton> buttons = new Dictionary<InGameUI.CommandButtonType, InGameUI.CommandButton>();

	/// <summary>
	/// Cached by UpdateState and read by UpdateInput to decide which D-pad axes are live.
	/// </summary>
	InGameUI.CommandButton offensiveButton;
	InGameUI.CommandButton defensiveButton;
	InGameUI.CommandButton standButton;
	InGameUI.CommandButton layButton;

	/// <summary>
	/// Per-axis latches that let a held D-pad direction issue its command only once.
	/// </summary>
	bool isPadXPushed = false;
	bool isPadYPushed = false;

	bool isActive = false;

	void Start()
	{
		panel = transform.Find("Panel").gameObject;

		GameObject button;

		button = panel.transform.Find("StandButton").gameObject;
		upTip = button.transform.Find("DpadTip").gameObject;
		upTip.SetActive(false);
		upText = upTip.transform.Find("Text").GetComponent<Text>();

		button = panel.transform.Find("LayButton").gameObject;
		downTip = button.transform.Find("DpadTip").gameObject;
		downTip.SetActive(false);
		downText = downTip.transform.Find("Text").GetComponent<Text>();

		button = panel.transform.Find("OffensiveButton").gameObject;
		leftTip = button.transform.Find("DpadTip").gameObject;
		leftTip.SetActive(false);
		leftText = leftTip.transform.Find("Text").GetComponent<Text>();

		button = panel.transform.Find("DefensiveButton").gameObject;
		rightTip = button.transform.Find("DpadTip").gameObject;
		rightTip.SetActive(false);
		rightText = rightTip.transform.Find("Text").GetComponent<Text>();

		upButton = panel.transform.Find("UpButton").gameObject;
		downButton = panel.transform.Find("DownButton").gameObject;
		leftButton = panel.transform.Find("LeftButton").gameObject;
		rightButton = panel.transform.Find("RightButton").gameObject;

		var toggles = panel.GetComponentsInChildren<Toggle>(true);

		foreach (Toggle toggle in toggles)
		{
			// Every Toggle under the panel, including inactive ones, must be named after a
			// CommandButtonType member, or Enum.Parse throws and the rest of Start is skipped.
			var commandButtonType = toggle.name.ToString();
			var type = (InGameUI.CommandButtonType) Enum.Parse(typeof(InGameUI.CommandButtonType), commandButtonType);
			buttons[type] = new InGameUI.CommandButton();
			buttons[type].button = toggle.gameObject.GetComponent<Toggle>();
			var image = toggle.gameObject.transform.Find("Image");
			// Image and Pressed children are optional, so those fields stay null when the child is
			// missing.
			if (image) buttons[type].image = image.GetComponent<Image>();
			var imagePressed = toggle.gameObject.transform.Find("Pressed");
			if (imagePressed) buttons[type].imagePressed = imagePressed.GetComponent<Image>();
		}

		panel.SetActive(false);

		isPadXPushed = false;
		isPadYPushed = false;

		isActive = false;
	}

	void UpdateState()
	{
		var isVisible = false;

		// The first pass copies state from InGameUI. Sprites are copied only when the prototype
		// changes, which avoids reassigning them every frame.
		foreach (var b in buttons)
		{
			InGameUI.CommandButton actual = MetaGameSingleton<InGameUI>.instance.GetButton(b.Key);
			if (actual == null)
			{
				b.Value.visible = false;
				continue;
			}

			b.Value.visible = actual.visible;
			b.Value.stuck = actual.stuck;

			if (b.Value.prototype != actual.prototype)
			{
				b.Value.prototype = actual.prototype;
				b.Value.image.sprite = actual.image.sprite;
				if (b.Value.imageDefault) b.Value.imageDefault.sprite = actual.imageDefault.sprite;
				b.Value.imagePressed.sprite = actual.imagePressed.sprite;
			}
		}

		// The second pass applies that state to the toggles, and touches a toggle only when its
		// active flag or isOn differs from the copied state.
		foreach(var b in buttons)
		{
			InGameUI.CommandButton actual = MetaGameSingleton<InGameUI>.instance.GetButton(b.Key);
			if (actual == null)
			{
				if (b.Value.button.gameObject.activeSelf) 
					b.Value.button.gameObject.SetActive(false);
				b.Value.visible = false;
				continue;
			}

			if (b.Value.visible != b.Value.button.gameObject.activeSelf 
					|| b.Value.stuck != b.Value.button.isOn
			   )
			{
				b.Value.button.isOn = b.Value.stuck;
				b.Value.button.gameObject.SetActive(b.Value.visible);
			}

			if (b.Value.visible) isVisible = true;
		}

		// When no button is visible the method returns before the cached button fields below are
		// updated. UpdateInput then works with the values cached on the last frame the panel was
		// shown.
		if (!isVisible)
		{
			panel.SetActive(false);
			return;
		}

		panel.SetActive(true);

		offensiveButton = MetaGameSingleton<InGameUI>.instance.GetButton(InGameUI.CommandButtonType.OffensiveButton);
		defensiveButton = MetaGameSingleton<InGameUI>.instance.GetButton(InGameUI.CommandButtonType.DefensiveButton);
		standButton = MetaGameSingleton<InGameUI>.instance.GetButton(InGameUI.CommandButtonType.StandButton);
		layButton = MetaGameSingleton<InGameUI>.instance.GetButton(InGameUI.CommandButtonType.LayButton);

		// Tips
		if (standButton != null && standButton.visible && upText.text == string.Empty)
			upText.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("StandButton");
		if (layButton != null && layButton.visible && downText.text == string.Empty)
			downText.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("LayButton");

		if (offensiveButton != null && offensiveButton.visible && leftText.text == string.Empty)
			leftText.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("OffensiveButton");
		if (defensiveButton != null && defensiveButton.visible && rightText.text == string.Empty)
			rightText.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("DefensiveButton");
	}

	void UpdateInput()
	{
		// Input
		if (offensiveButton != null && offensiveButton.visible
		    || defensiveButton != null && defensiveButton.visible)
		{
			var padX = Input.GetAxis("DPadX");
			// The latch is released only when the axis reads exactly 0. For example, holding right
			// at 1.0 sends SetDefensive once, and a second command needs the stick back at 0
			// first.
			if (padX > 0f && !isPadXPushed)
			{
				rightTip.SetActive(true);
				// Showing one horizontal tip hides the opposite one, so the tip marks the last
				// stance chosen.
				if (leftTip.activeSelf) leftTip.SetActive(false);
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetDefensive);
				isPadXPushed = true;
			}
			else if (padX < 0f && !isPadXPushed)
			{
				leftTip.SetActive(true);
				if (rightTip.activeSelf) rightTip.SetActive(false);
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetOffensive);
				isPadXPushed = true;
			}
			else if (padX == 0f)
			{
				isPadXPushed = false;
			}
			// The left and right arrows stay shown while either the offensive or the defensive
			// button is visible.
			leftButton.SetActive(true);
			rightButton.SetActive(true);
		}
		else
		{
			leftButton.SetActive(false);
			rightButton.SetActive(false);
		}

		if (layButton != null && layButton.visible
		    || standButton != null && standButton.visible)
		{
			// The vertical axis works like the horizontal one, with up for SetBaseStand and down
			// for SetBaseLay.
			var padY = Input.GetAxis("DPadY");
			if (padY > 0f && !isPadYPushed)
			{
				upTip.SetActive(true);
				if (downTip.activeSelf) downTip.SetActive(false);
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetBaseStand);
				isPadYPushed = true;
			}
			else if (padY < 0f && !isPadYPushed)
			{
				downTip.SetActive(true);
				if (upTip.activeSelf) upTip.SetActive(false);
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetBaseLay);
				isPadYPushed = true;
			}
			else if (padY == 0f)
			{
				isPadYPushed = false;
			}
			upButton.SetActive(true);
			downButton.SetActive(true);
		}
		else
		{
			upButton.SetActive(false);
			downButton.SetActive(false);
		}
	}

	internal void ClientUpdate()
	{
		// The panel's active state comes from PiePanelUI, which is read every call.
		isActive = MonoBehaviourSingleton<PiePanelUI>.instance.IsActive;

		if (!isActive)
		{
			// Each object is checked before SetActive, so nothing is deactivated twice. The pad
			// latches are not reset here.
			if (panel.activeSelf) panel.SetActive(false);

			if (upTip.activeSelf) upTip.SetActive(false);
			if (downTip.activeSelf) downTip.SetActive(false);
			if (leftTip.activeSelf) leftTip.SetActive(false);
			if (rightTip.activeSelf) rightTip.SetActive(false);

			return;
		}

		UpdateState();
		UpdateInput();
	}
}
