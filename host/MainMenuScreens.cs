// The main menu's own screens as the MainMenu scene holds them: credits, news, mission extras, bonus missions, the diary,
// the load list, the addon purchase panel and the menu's quit, mods, social and newsletter buttons. Each screen's
// component sits on the object its code treats as its panel (CommonUI sends that object "ClientUpdate"); its buttons
// are wired to the screen's public handlers as the scene wires them; texts hold their localization keys; art is blank.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class MainMenuScreens
{
	public static void Build(MainMenuUI menu)
	{
		Transform t = menu.transform;
		var p = menu.mainMenuPanel;
		// The menu's own buttons, shown and hidden by MainMenuUI.
		Label(p.backButton.transform, "Text", "Back");
		Label(p.loadButton.transform, "Text", "Load");
		p.quitButton = Button(t, "QuitButton", "Quit", menu.ExitGameButton).gameObject;
		p.quitToTitleButtonController = Button(t, "QuitToTitleButtonController", "QuitToTitle", menu.QuitToTitleScreen).gameObject;
		p.modButton = Button(t, "ModButton", "Mods", menu.SelectMods, typeof(MenuButton)).gameObject;
		p.socialButtons = Kit.Obj("SocialButtons", t);
		// Each social button sits in a frame whose image marks the pad's choice, with a tooltip child.
		Button Social(string name, UnityAction click)
		{
			var b = Button(Kit.Obj(name + "Frame", p.socialButtons.transform, typeof(Image)).transform, name + "Button", null, click);
			Kit.Obj("Tooltip", b.transform).SetActive(false);
			return b;
		}
		p.facebookButton = Social("Facebook", menu.SelectFacebook).gameObject;
		p.facebookTooltip = p.facebookButton.transform.Find("Tooltip").gameObject;
		p.newsletterButton = Social("Newsletter", menu.SelectNewsletter).gameObject;
		p.newsletterTooltip = p.newsletterButton.transform.Find("Tooltip").gameObject;
		Social("Twitter", menu.SelectTwitter);
		Social("YouTube", menu.SelectYouTube);
		Social("Twitch", menu.SelectTwitch);
		menu.mainMenuPanel = p;

		var credits = t.Find("CreditsUI").GetComponent<CreditsUI>();
		credits.panel = credits.gameObject;
		credits.animator = Kit.Obj("Roll", credits.transform, typeof(Animator)).GetComponent<Animator>();
		Label(credits.animator.transform, "Text", "Credits");
		Button(credits.transform, "Close", "Back", credits.Close);

		// The news list: an item (image, title, description) per news entry; the button that opens it is on the menu.
		var news = t.Find("NewsMenuUI").GetComponent<NewsMenuUI>();
		news.panel = news.gameObject;
		news.newsButton = Button(t, "NewsButton", "News", news.OnClick).gameObject;
		news.listBox = Kit.Obj("ListBox", news.transform);
		news.listBoxGrid = Kit.Obj("Grid", news.listBox.transform);
		news.scrollbar = Kit.Obj("Scrollbar", news.listBox.transform, typeof(Scrollbar)).GetComponent<Scrollbar>();
		news.listItemPrefab = NewsItem("NewsItem");
		news.listItemPrefabLarge = NewsItem("NewsItemLarge");
		Button(news.transform, "Back", "Back", news.Back);

		// Mission extras: the list of missions with extras, then a mission's extras, its text and its movie.
		var extras = t.Find("MissionExtrasUI").GetComponent<MissionExtrasUI>();
		extras.panel = extras.gameObject;
		Kit.Obj("Movie", extras.transform, typeof(RawImage), typeof(UnityEngine.Video.VideoPlayer));
		extras.source = extras.gameObject.AddComponent<AudioSource>();
		extras.listItemPrefab = ListItem();
		extras.missionListBox = Kit.Obj("MissionList", extras.transform);
		extras.missionListBoxGrid = Kit.Obj("Grid", extras.missionListBox.transform);
		extras.missionScrollbar = Kit.Obj("Scrollbar", extras.missionListBox.transform, typeof(Scrollbar)).GetComponent<Scrollbar>();
		extras.missionScrollbarTitle = Label(extras.missionListBox.transform, "Title");
		var extraList = Kit.Obj("ExtraList", extras.transform).transform;
		extras.extraListBoxGrid = Kit.Obj("Grid", extraList);
		extras.extraScrollbar = Kit.Obj("Scrollbar", extraList, typeof(Scrollbar)).GetComponent<Scrollbar>();
		extras.extraScrollbarTitle = Label(extraList, "Title");
		extras.text = Label(extras.transform, "Description");
		extras.textScrollbar = Kit.Obj("TextScrollbar", extras.transform, typeof(Scrollbar)).GetComponent<Scrollbar>();
		Button(extras.transform, "Back", "Back", extras.Back);

		// Bonus missions: a button per bonus mission, named after it, labelled with its title.
		var bonus = t.Find("BonusMissionsUI").GetComponent<BonusMissionsUI>();
		bonus.panel = bonus.gameObject;
		for (int i = 0; i < GameParams.bonusMissions.Length; i++)
		{
			int index = i;
			Button(bonus.transform, GameParams.bonusMissions[i].ToString(), GameParams.bonusMissions[i] + "_Title", () => bonus.SelectMission(index));
		}
		Button(bonus.transform, "Back", "Back", bonus.Back);

		// The diary: its date, text blocks and sketch are filled by its code; Next leaves it.
		var diary = t.Find("DiaryMenuUI").GetComponent<DiaryMenuUI>();
		diary.panel = diary.gameObject;
		Button(diary.transform, "Next", "Next", diary.Next);

		// An addon that can be bought: its panel shows while open; the screen plays no animation.
		var dlc = t.Find("SelectDLC").GetComponent<SelectDLC>();
		Object.DestroyImmediate(dlc.GetComponent<Animator>());
		dlc.panel = Kit.Obj("Panel", dlc.transform);
		dlc.title = Label(dlc.panel.transform, "Title");
		dlc.description = Label(dlc.panel.transform, "Description");
		Button(dlc.panel.transform, "Back", "Back", dlc.Back);
		dlc.panel.SetActive(false);

		LoadList(t.Find("LoadSaveUI2").GetComponent<LoadSaveUI2>());
	}

	// The load/save list: a saved game item (the toggle on its root), a "no saves" line, and the accept, delete and back buttons.
	public static void LoadList(LoadSaveUI2 ui)
	{
		ui.scrollContent = (RectTransform)ui.scrollRectHelper.transform.Find("Grid");
		var saved = Kit.Prefab("SavedGame", typeof(Toggle), typeof(SavedGameUI));
		var row = saved.GetComponent<SavedGameUI>();
		row.toggle = saved.GetComponent<Toggle>();
		row.missionText = Label(saved.transform, "missionText"); // first, so that the row reads as its mission
		// The quick save's mark, shown on its row.
		row.quickSaveObject = Kit.Obj("quickSaveObject", saved.transform);
		row.quickSaveLabel = Label(row.quickSaveObject.transform, "quickSaveLabel", "QuickSave");
		ui.savedGameUIPrefab = saved;
		ui.noSavesUIPrefab = Kit.Prefab("NoSaves", typeof(Text));
		ui.noSavesUIPrefab.GetComponent<Text>().text = "NoSaves";
		ui.acceptButton = Button(ui.transform, "Accept", null, ui.Accept);
		ui.acceptButtonText = Label(ui.acceptButton.transform, "Text");
		ui.acceptButtonController = Button(ui.transform, "AcceptController", null, ui.Accept);
		ui.acceptButtonControllerText = Label(ui.acceptButtonController.transform, "Text");
		ui.deleteButton = Button(ui.transform, "Delete", "Delete", ui.Delete);
		ui.deleteButtonController = Button(ui.transform, "DeleteController", "Delete", ui.Delete);
		Button(ui.transform, "Back", "Back", ui.Back);
	}

	static Button Button(Transform parent, string name, string label, UnityAction click, params Type[] comps)
	{
		var go = Kit.Obj(name, parent, typeof(Button));
		foreach (var c in comps) Kit.Fill(go.AddComponent(c));
		if (label != null) Label(go.transform, "Text", label);
		var b = go.GetComponent<Button>();
		b.onClick.AddListener(click);
		return b;
	}

	static Text Label(Transform parent, string name, string text = "")
	{
		var label = Kit.Obj(name, parent, typeof(Text)).GetComponent<Text>();
		label.text = text;
		return label;
	}

	// A list row: its toggle, label and the star that marks what is new.
	static GameObject ListItem()
	{
		var item = Kit.Prefab("ListItem", typeof(Toggle), typeof(LoadListItem));
		item.GetComponent<LoadListItem>().label = Label(item.transform, "Label");
		Kit.Obj("warningstar", item.transform, typeof(Image));
		return item;
	}

	static GameObject NewsItem(string name)
	{
		var item = Kit.Prefab(name);
		Kit.Obj("Image", item.transform, typeof(Image));
		Label(item.transform, "Title");
		Label(item.transform, "Description");
		return item;
	}
}
