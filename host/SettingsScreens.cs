// The settings screen (SettingsUI) and the key layout screen (LayoutsUI) as the main menu and the in-game canvas hold them:
// their pages, texts and buttons (wired to the screens' public methods as the scene wires them), the row prefabs the screens
// instantiate (their controls wired to the row's own component, as the prefab is) and blank placeholders for art. Both
// screens start closed ("FadeOut") until the menus open them.
using System;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

static class SettingsScreens
{
	// A canvas that holds the SettingsUI screen; the key layout screen is made beside it if the canvas has none.
	public static void Build(Transform canvas)
	{
		var settings = canvas.Find("SettingsUI").GetComponent<SettingsUI>();
		Settings(settings);
		var layouts = canvas.Find("LayoutsUI") ?? Kit.Obj("LayoutsUI", canvas, typeof(Animator), typeof(CanvasGroup)).transform;
		Layouts(layouts.GetComponent<LayoutsUI>() ?? Kit.Add<LayoutsUI>(layouts.gameObject));
		settings.GetComponent<Animator>().Play("FadeOut");
		layouts.GetComponent<Animator>().Play("FadeOut");
	}

	static void Settings(SettingsUI ui)
	{
		var go = ui.gameObject;
		var p = ui.settingsPanel;
		p.panel = go; // the open screen's object, to which CommonUI sends ClientUpdate
		p.title = Label(go, "Title");
		p.settingName = Label(go, "SettingName");
		p.settingDescription = Label(go, "SettingDescription");
		p.gameplay = Page(go, "Gameplay"); p.control = Page(go, "Control"); p.graphics = Page(go, "Graphics");
		p.language = Page(go, "Language"); p.sound = Page(go, "Sound"); p.debug = Page(go, "Debug");
		p.acceptButton = Button(go, "AcceptButton", ui.Accept);
		p.backButton = Button(go, "BackButton", ui.Back);
		// The pad's accept and back, shown in controller mode only.
		p.acceptControllerButton = Button(go, "AcceptControllerButton", ui.Accept);
		p.backControllerButton = Button(go, "BackControllerButton", ui.Back);
		p.acceptControllerButton.gameObject.SetActive(false);
		p.backControllerButton.gameObject.SetActive(false);
		ui.settingsPanel = p;
		ui.slider = SliderRow();
		ui.listBox = ListBoxRow();
	}

	// A page: its rows go into Panel/Grid, with a scrollbar beside the panel.
	static GameObject Page(GameObject parent, string name)
	{
		var page = Kit.Obj(name, parent.transform);
		Kit.Child(page, "Panel/Grid");
		Kit.Obj("Scrollbar", page.transform, typeof(Scrollbar));
		return page;
	}

	// A setting row with a slider: its name, the slider and the arrows that step it.
	static GameObject SliderRow()
	{
		var row = Kit.Prefab("Slider", typeof(RectTransform), typeof(Toggle));
		var ui = Kit.Add<SliderUI>(row);
		var s = ui.slider;
		s.panel = row;
		s.toggle = row.GetComponent<Toggle>();
		s.name = Label(row, "Name");
		s.imagePushed = Kit.Obj("ImagePushed", row.transform, typeof(Image)).GetComponent<Image>();
		s.slider = Kit.Obj("Slider", row.transform, typeof(Slider), typeof(Image)).GetComponent<Slider>();
		s.sliderImage = s.slider.GetComponent<Image>();
		s.left = Arrow(row, "Left", ui.Left);
		s.leftImage = s.left.GetComponent<Image>();
		s.right = Arrow(row, "Right", ui.Right);
		s.rightImage = s.right.GetComponent<Image>();
		ui.slider = s;
		UnityEventTools.AddVoidPersistentListener(s.slider.onValueChanged, ui.OnValueChanged);
		return row;
	}

	// A setting row with a list: its name, the option shown and the arrows that step through the options.
	static GameObject ListBoxRow()
	{
		var row = Kit.Prefab("ListBox", typeof(RectTransform), typeof(Toggle));
		var ui = Kit.Add<ListBoxUI>(row);
		var l = ui.listBox;
		l.panel = row;
		l.name = Label(row, "Name");
		l.text = Label(row, "Text");
		l.imagePushed = Kit.Obj("ImagePushed", row.transform, typeof(Image)).GetComponent<Image>();
		l.left = Arrow(row, "Left", ui.Left);
		l.leftImage = l.left.GetComponent<Image>();
		l.right = Arrow(row, "Right", ui.Right);
		l.rightImage = l.right.GetComponent<Image>();
		ui.listBox = l;
		return row;
	}

	static Button Arrow(GameObject row, string name, UnityAction call)
	{
		var b = Kit.Obj(name, row.transform, typeof(Button), typeof(Image)).GetComponent<Button>();
		UnityEventTools.AddPersistentListener(b.onClick, call);
		return b;
	}

	static void Layouts(LayoutsUI l)
	{
		var go = l.gameObject;
		l.panel = go;
		l.titleText = Label(go, "Title").gameObject;
		// The controller layouts: blank pictures, and the button that closes them.
		l.ps4Panel = Kit.Obj("PS4Panel", go.transform, typeof(Image));
		l.xboxPanel = Kit.Obj("XboxPanel", go.transform, typeof(Image));
		l.closeControllerButton = Button(l.xboxPanel, "CloseButton", l.Close).gameObject;
		// The mouse and keyboard layout: two tabs (the command panel, the list of commands; their labels are set on every
		// opening, so they stay out of the panel that is hidden for the controller layouts), the defaults and the edit buttons.
		l.tabButtons = new[] { Tab(go, "BasicTab", () => l.ChangeTab(0)), Tab(go, "AdvancedTab", () => l.ChangeTab(1)) };
		var mk = l.mouseKeyboardPanel = Kit.Obj("MouseKeyboardPanel", go.transform);
		l.defaultsDropdown = Kit.Obj("DefaultsDropdown", mk.transform, typeof(Dropdown)).GetComponent<Dropdown>();
		l.defaultsDropdown.captionText = Label(l.defaultsDropdown.gameObject, "Label");
		foreach (var scheme in Enum.GetNames(typeof(KeyboardLayoutScheme))) l.defaultsDropdown.options.Add(new Dropdown.OptionData(scheme));
		l.defaultsDropdown.RefreshShownValue();
		l.defaultsDropdown.onValueChanged.AddListener(_ => l.OnChangeProfileDropdown());
		l.backButton = Button(mk, "BackButton", l.Back).gameObject;
		l.acceptButton = Button(mk, "AcceptButton", l.Accept).gameObject;
		l.resetToDefaultsButton = Button(mk, "ResetToDefaultsButton", l.ResetToDefault, typeof(MenuButton)).gameObject;
		l.undoBtn = l.undoButton = Button(mk, "UndoButton", l.UndoKeyEdit, typeof(MenuButton)).gameObject;
		l.pressAKey = Label(mk, "PressAKey").gameObject;
		l.warningTxt = Label(mk, "WarningText").gameObject;
		l.CommandPanelView = Kit.Obj("CommandPanelView", mk.transform);
		l.commandPanelGrid = Kit.Obj("CommandPanelGrid", l.CommandPanelView.transform);
		l.commandPanelTab = Kit.Obj("CommandPanelTab", l.CommandPanelView.transform);
		l.commandPanelExample = Kit.Obj("CommandPanelExample", l.CommandPanelView.transform);
		for (int i = 0; i < 10; i++) Kit.Obj("Example" + i, l.commandPanelExample.transform, typeof(Image));
		l.exampleTooltip = Label(l.CommandPanelView, "ExampleTooltip");
		l.ListView = Kit.Obj("ListView", mk.transform);
		l.grid = l.keyListGrid = Kit.Obj("Grid", l.ListView.transform);
		l.scrollbar = Kit.Obj("Scrollbar", l.ListView.transform, typeof(Scrollbar)).GetComponent<Scrollbar>();
		l.layoutCommandPanelButtonPrefab = CommandButton("CommandButton");
		l.layoutCommandTabPrefab = CommandButton("CommandTab");
		l.layoutListItemPrefab = KeyRow("LayoutListItem", true);
		l.unInteractableLayoutListItemPrefab = KeyRow("LayoutListHeader", false);
	}

	// A tab button: its label and the image that marks it selected.
	static GameObject Tab(GameObject parent, string name, UnityAction call)
	{
		var tab = Button(parent, name, call).gameObject;
		Kit.Obj("Selected", tab.transform, typeof(Image));
		return tab;
	}

	// A command panel button (or tab) of the layout screen: its key, and the highlight shown while it is being rebound.
	static GameObject CommandButton(string name)
	{
		var b = Kit.Prefab(name, typeof(RectTransform), typeof(Button), typeof(Image));
		Label(b, "Key");
		Kit.Obj("Highlight", b.transform, typeof(Image)).SetActive(false);
		Kit.Add<LayoutKeybindingButton>(b);
		return b;
	}

	// A row of the command list: the command's name and its key (a button, on rows that can be rebound).
	static GameObject KeyRow(string name, bool interactable)
	{
		var row = Kit.Prefab(name, typeof(RectTransform), typeof(Toggle));
		row.GetComponent<Toggle>().interactable = interactable;
		Label(row, "Name");
		Kit.Obj("Key", row.transform, typeof(Text), interactable ? typeof(Button) : null);
		if (interactable) Kit.Add<LayoutKeybindingListItem>(row);
		return row;
	}

	static Text Label(GameObject parent, string name) => Kit.Obj(name, parent.transform, typeof(Text)).GetComponent<Text>();

	static Button Button(GameObject parent, string name, UnityAction call, params Type[] more)
	{
		var b = Kit.Obj(name, parent.transform, typeof(Button)).GetComponent<Button>();
		foreach (var t in more) Kit.Fill(b.gameObject.AddComponent(t));
		Label(b.gameObject, "Text");
		b.onClick.AddListener(call);
		return b;
	}
}
