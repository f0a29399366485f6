using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The modal message box. While open it is the current panel and holds the focus; Select (yes or
/// ok) and Back (no, quit or cancel) close it first and then run selectAction or backAction. On
/// closing, focus returns to parent: the panel that was current when it opened, if asked to
/// remember it, or one that set itself as parent while the box was open.
/// </summary>
public class MessageBoxUI : MonoBehaviourSingleton<MessageBoxUI>
{
	public enum MessageBoxType
	{
		Ok,
		YesNo,
		YesQuit,
	}

	[Serializable]
	public class MessageBoxPanel
	{
		public GameObject panel;
		public Text text;
		public Button yesButton;
		public Text yesText;
		public Button noButton;
		public Text noText;
		public InputField inputField;
	}

	public MessageBoxPanel panel = new MessageBoxPanel();

	internal bool isActive;
	internal GameObject parent;
	internal Action selectAction;
	internal Action backAction;
	internal MessageBoxType type;

	protected override void OnAwake()
	{
		if (panel.yesButton)
			panel.yesButton.onClick.AddListener(Select);
		if (panel.noButton)
			panel.noButton.onClick.AddListener(Back);
		if (panel.panel)
			panel.panel.SetActive(false);
	}

	internal void SetActive(bool state, MessageBoxType type, string text, bool rememberParent = false)
	{
		if (!state)
		{
			Close();
			return;
		}
		if (!isActive)
			parent = rememberParent && MetaGameSingleton<CommonUI>.instance ? MetaGameSingleton<CommonUI>.instance.currentPanel : null;
		isActive = true;
		this.type = type;
		selectAction = null;
		backAction = null;
		if (panel.text)
			panel.text.text = Localize(text);
		if (panel.yesText)
			panel.yesText.text = Localize(type == MessageBoxType.Ok ? "Ok" : "Yes");
		if (panel.noText)
			panel.noText.text = Localize(type == MessageBoxType.YesQuit ? "Quit" : "No");
		if (panel.noButton)
			panel.noButton.gameObject.SetActive(type != MessageBoxType.Ok);
		if (panel.inputField)
			panel.inputField.gameObject.SetActive(false);
		if (panel.panel)
			panel.panel.SetActive(true);
		SetCurrentPanel();
		SetSelectedObject();
	}

	internal void SetCurrentPanel()
	{
		if (MetaGameSingleton<CommonUI>.instance)
			MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
	}

	/// <summary>
	/// Keeps the focus on the box: a selection outside it moves to the first button.
	/// </summary>
	internal void SetSelectedObject()
	{
		CommonUI commonUI = MetaGameSingleton<CommonUI>.instance;
		if (!commonUI || commonUI.eventSystem == null)
			return;
		GameObject selected = commonUI.eventSystem.currentSelectedGameObject;
		if (selected && ((panel.yesButton && selected == panel.yesButton.gameObject) || (panel.noButton && selected == panel.noButton.gameObject && type != MessageBoxType.Ok)))
			return;
		if (panel.yesButton)
			commonUI.eventSystem.SetSelectedGameObject(panel.yesButton.gameObject);
	}

	internal void ClientUpdate()
	{
		if (!isActive)
			return;
		if (Input.GetKeyDown(KeyCode.Escape) || MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up())
			Back();
		else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
			Select();
	}

	public void Select()
	{
		if (!isActive)
			return;
		Action action = selectAction;
		Close();
		if (action != null)
			action();
		SkipNextUpdate();
	}

	/// <summary>
	/// An ok box has no other answer, so backing out of it answers ok.
	/// </summary>
	public void Back()
	{
		if (!isActive)
			return;
		if (type == MessageBoxType.Ok)
		{
			Select();
			return;
		}
		Action action = backAction;
		Close();
		if (action != null)
			action();
		SkipNextUpdate();
	}

	void Close()
	{
		if (!isActive)
			return;
		isActive = false;
		if (panel.panel)
			panel.panel.SetActive(false);
		CommonUI commonUI = MetaGameSingleton<CommonUI>.instance;
		if (commonUI)
		{
			if (commonUI.currentPanel == gameObject)
				commonUI.currentPanel = parent;
		}
		parent = null;
		selectAction = null;
		backAction = null;
	}

	/// <summary>
	/// Set after the answer's action has run, so an action that closes its own panel still can.
	/// </summary>
	static void SkipNextUpdate()
	{
		if (MetaGameSingleton<CommonUI>.instance)
			MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	static string Localize(string text)
	{
		Localization localization = MonoBehaviourSingleton<Localization>.instance;
		return localization ? localization.GetLocalizedText(text) : text;
	}
}
