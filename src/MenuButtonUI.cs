using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// A button of a menu list (main menu, in-game menu). Its menu entry is buttonType, a MenuType
/// value; a click sends OnClick(buttonType) to the owning panel, and hover or selection send
/// OnHighlight and OnNormal. The static helpers lay a list of menu entries onto the buttons.
/// </summary>
public class MenuButtonUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, ISelectHandler, IDeselectHandler
{
	public Color normal = new Color32(140, 140, 140, 255);
	public Color hl = new Color32(255, 255, 255, 255);
	public Color pushed = new Color32(255, 123, 0, 255);
	public Color disabledColor = new Color32(100, 100, 100, 255);

	internal GameObject panel;
	internal int buttonType;
	internal bool interactable = true;
	internal Button button;
	internal Text text;
	GameObject warning;
	bool wasSelected;

	void Awake()
	{
		text = GetComponentInChildren<Text>(true);
		button = GetComponent<Button>();
		if (button)
			button.onClick.AddListener(OnClick);
		Transform warningTransform = transform.Find("warningstar");
		warning = warningTransform ? warningTransform.gameObject : null;
	}

	void OnClick()
	{
		if (interactable && panel)
			panel.SendMessage("OnClick", buttonType);
	}

	internal void ClientUpdate()
	{
		CommonUI commonUI = MetaGameSingleton<CommonUI>.instance;
		bool selected = commonUI && commonUI.eventSystem != null && commonUI.eventSystem.currentSelectedGameObject == gameObject;
		if (selected != wasSelected)
		{
			if (selected)
				SetHighlight();
			else
				SetNormal();
		}
		wasSelected = selected;
	}

	internal void SetNormal()
	{
		if (interactable && text)
			text.color = normal;
	}

	internal void SetHighlight()
	{
		if (interactable && text)
			text.color = hl;
	}

	internal void SetPushed()
	{
		if (interactable && text)
			text.color = pushed;
	}

	internal void SetInteractable(bool state)
	{
		interactable = state;
		if (button)
			button.interactable = state;
		if (text)
			text.color = state ? normal : disabledColor;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		SetHighlight();
		Notify("OnHighlight");
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		SetNormal();
		Notify("OnNormal");
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		SetPushed();
	}

	public void OnSelect(BaseEventData eventData)
	{
		SetHighlight();
		Notify("OnHighlight");
	}

	public void OnDeselect(BaseEventData eventData)
	{
		SetNormal();
		Notify("OnNormal");
	}

	void Notify(string message)
	{
		if (panel)
			panel.SendMessage(message, buttonType, SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>
	/// Puts the entries on the first buttons in order, labelled with their localized names, and
	/// hides the buttons left over.
	/// </summary>
	internal static void SetupButtons(MenuButtonUI[] buttons, MenuType[] types)
	{
		for (int i = 0; i < buttons.Length; i++)
		{
			MenuButtonUI b = buttons[i];
			bool used = i < types.Length;
			b.gameObject.SetActive(used);
			if (!used)
				continue;
			b.buttonType = (int)types[i];
			if (!b.text)
				b.text = b.GetComponentInChildren<Text>(true);
			if (b.text)
				b.text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(types[i].ToString()).ToUpper();
			if (b.warning)
				b.warning.SetActive(false);
			b.SetInteractable(true);
		}
	}

	/// <summary>
	/// Only the buttons whose entry is in types stay interactable.
	/// </summary>
	internal static void SetInteractable(MenuButtonUI[] buttons, MenuType[] types)
	{
		foreach (MenuButtonUI b in buttons)
		{
			if (b.gameObject.activeSelf)
				b.SetInteractable(System.Array.IndexOf(types, (MenuType)b.buttonType) >= 0);
		}
	}

	internal static void SetInteractable(MenuButtonUI[] buttons, MenuType type, bool state)
	{
		MenuButtonUI b = Find(buttons, type);
		if (b)
			b.SetInteractable(state);
	}

	internal static void SetupWarning(MenuButtonUI[] buttons, MenuType type)
	{
		MenuButtonUI b = Find(buttons, type);
		if (b && b.warning)
			b.warning.SetActive(true);
	}

	internal static void SelectButton(MenuButtonUI[] buttons, MenuType type)
	{
		MenuButtonUI b = Find(buttons, type);
		if (!b)
			return;
		if (b.button)
			b.button.Select();
		b.SetHighlight();
	}

	/// <summary>
	/// Chains the buttons of the layout top to bottom for pad navigation.
	/// </summary>
	internal static void SetNavigation(MenuButtonUI[] buttons, MenuType[] types)
	{
		int count = Mathf.Min(buttons.Length, types.Length);
		for (int i = 0; i < count; i++)
		{
			Button b = buttons[i].GetComponent<Button>();
			if (!b)
				continue;
			Navigation navigation = b.navigation;
			navigation.mode = Navigation.Mode.Explicit;
			navigation.selectOnUp = i > 0 ? buttons[i - 1].GetComponent<Button>() : null;
			navigation.selectOnDown = i + 1 < count ? buttons[i + 1].GetComponent<Button>() : null;
			b.navigation = navigation;
		}
	}

	/// <summary>
	/// Links current below previous for pad navigation; with no previous, current starts a chain.
	/// </summary>
	internal static void SetNavigation(Selectable previous, Selectable current)
	{
		if (!current)
			return;
		Navigation navigation = current.navigation;
		navigation.mode = Navigation.Mode.Explicit;
		navigation.selectOnUp = previous;
		current.navigation = navigation;
		if (previous)
		{
			Navigation previousNavigation = previous.navigation;
			previousNavigation.mode = Navigation.Mode.Explicit;
			previousNavigation.selectOnDown = current;
			previous.navigation = previousNavigation;
		}
	}

	static MenuButtonUI Find(MenuButtonUI[] buttons, MenuType type)
	{
		foreach (MenuButtonUI b in buttons)
			if (b && b.gameObject.activeSelf && b.buttonType == (int)type)
				return b;
		return null;
	}
}
