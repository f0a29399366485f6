// The mission canvas's menus as the mission scenes hold them: the in-game menu (InGameMenuUI, its own panel, which
// InGameUI opens as its game menu panel; its back button), the save/load screen (the main menu's list, with the new save and quick save
// slots of save mode), and each panel in the state its code expects before it is opened (closed, inactive, faded out).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class InGameScreens
{
	public static void Build(GameObject canvas)
	{
		var inGame = MetaGameSingleton<InGameUI>.instance;
		// The scene's camera is tagged as the main one (Camera.main: the save's screenshot, the player's view).
		Object.FindObjectOfType<CameraControl>().mainCamera.gameObject.tag = "MainCamera";

		var menu = canvas.GetComponentInChildren<InGameMenuUI>(true);
		menu.backButton.AddComponent<Image>();
		menu.backButton.AddComponent<Button>().onClick.AddListener(menu.Back);
		Kit.Obj("Text", menu.backButton.transform, typeof(Text)).GetComponent<Text>().text = "Back";
		if (inGame) inGame.gameMenuPanel = menu.gameObject;
		// The short message line (e.g. "GameSaved"), shown for a while by InGameUI.ShowMessage.
		if (inGame) Kit.Child(inGame.messagePanel, "Text", typeof(Text)).transform.parent.gameObject.SetActive(false);
		menu.gameObject.SetActive(false);

		var saves = Kit.Obj("LoadSaveUI2", canvas.transform, typeof(Animator), typeof(CanvasGroup));
		var screen = Kit.Add<LoadSaveUI2>(saves);
		var scroll = Kit.Obj("ScrollRect", saves.transform, typeof(ScrollRect));
		scroll.GetComponent<ScrollRect>().content = (RectTransform)Kit.Obj("Grid", scroll.transform).transform;
		screen.scrollRectHelper = scroll.AddComponent<ScrollRectHelper>();
		MainMenuScreens.LoadList(screen);
		screen.newSaveUIPrefab = Slot("NewSave", true);
		screen.quickSaveUIPrefab = Slot("QuickSaveSlot", false);
		saves.GetComponent<Animator>().Play("FadeOut");

		Results(canvas.GetComponentInChildren<ResultsMenuUI>(true), canvas.transform);

		Tutorial(canvas.GetComponentInChildren<TutorialSystemUI>(true), canvas.transform);
		canvas.GetComponentInChildren<SettingsUI>(true).GetComponent<Animator>().Play("FadeOut");
		var chat = canvas.GetComponentInChildren<InGameChatUI>(true);
		chat.inputField = Kit.Obj("inputField", chat.transform, typeof(InputField)).GetComponent<InputField>();
		chat.inputField.gameObject.SetActive(false);
	}

	// A slot of save mode: its toggle on the root, read as its own label ("NewSave", or the quick save's mark).
	static GameObject Slot(string name, bool isNew)
	{
		var go = Kit.Prefab(name, typeof(Toggle), typeof(SavedGameUI));
		var slot = go.GetComponent<SavedGameUI>();
		slot.toggle = go.GetComponent<Toggle>();
		slot.newSaveLabel = Kit.Obj("newSaveLabel", go.transform, typeof(Text)).GetComponent<Text>();
		slot.newSaveLabel.text = isNew ? "NewSave" : "";
		slot.quickSaveObject = Kit.Obj("quickSaveObject", go.transform);
		slot.quickSaveLabel = Kit.Obj("quickSaveLabel", slot.quickSaveObject.transform, typeof(Text)).GetComponent<Text>();
		slot.quickSaveLabel.text = "QuickSave";
		slot.quickSaveObject.SetActive(!isNew);
		return go;
	}

	// The results screen: the screen object is its own panel (the one CommonUI updates while it is up), faded out until
	// Show fades it in; its in-game star bar and stars sit in the HUD. Per star an animator and its silver overlay, a badge
	// per BadgeType, a destroyed and lost count per DestroyedUnitType, the tabs and the continue, replay and load buttons.
	static void Results(ResultsMenuUI results, Transform hud)
	{
		results.panel = results.gameObject;
		results.gameObject.AddComponent<Animator>();
		results.barMidIngame.transform.parent.parent.SetParent(hud, false);
		foreach (var s in results.starsIngame.Concat(results.starsSilverIngame)) s.transform.SetParent(hud, false);
		results.starAnimators = results.stars.Select(s => { Kit.Obj("ImageSilver", s.transform, typeof(Image)); return s.AddComponent<Animator>(); }).ToArray();
		results.badges = Enum.GetNames(typeof(BadgeType)).Select(b =>
		{
			var badge = Kit.Obj(b, Kit.Child(results.gameObject, "Badges").transform, typeof(Toggle), typeof(Image));
			Kit.Obj("Selected", badge.transform, typeof(Image));
			Kit.Child(badge, "Background/Text", typeof(Text));
			return badge;
		}).ToArray();
		var rows = Enum.GetNames(typeof(DestroyedUnitType));
		results.destroyedTexts = rows.Select(r => Kit.Child(results.gameObject, "Summary/" + r + "/Destroyed", typeof(Text)).GetComponent<Text>()).ToArray();
		results.lostTexts = rows.Select(r => Kit.Child(results.gameObject, "Summary/" + r + "/Lost", typeof(Text)).GetComponent<Text>()).ToArray();
		results.badgeButtonImage = Tab(results, "Badges", results.OnBadgeButton);
		results.summaryButtonImage = Tab(results, "Summary", results.OnSummaryButton);
		results.teamButtonImage = Tab(results, "Teams", results.OnTeamButton);
		CampaignScreens.Button(results.transform, "Continue", "Continue", results.Next);
		results.replayButton = CampaignScreens.Button(results.transform, "Replay", "Replay", results.ReplayGame).gameObject;
		results.loadButton = CampaignScreens.Button(results.transform, "Load", "Load", results.OpenLoadMenu).gameObject;
		foreach (var b in new[] { results.replayButton, results.loadButton }) Kit.Add<MenuButton>(b);
		results.GetComponent<Animator>().Play("FadeOut");
	}

	// The tutorial: its popup is the screen object itself (the panel CommonUI updates while it is up, faded out until a
	// popup fades it in) with the popup's text, movie, replay and continue; the hint box sits in the HUD, shown while a
	// hint is up, with its white (hardcore) and black text boxes and its close button.
	static void Tutorial(TutorialSystemUI tutorial, Transform hud)
	{
		var popup = tutorial.tutorialPopup.transform;
		var next = popup.Find("Continue");
		next.SetParent(tutorial.transform, false);
		Kit.Obj("Text", next, typeof(Text)).GetComponent<Text>().text = "Continue";
		Object.DestroyImmediate(popup.gameObject);
		tutorial.tutorialPopup = tutorial.gameObject.AddComponent<Animator>();
		tutorial.tutorialPopupText = Kit.Obj("PopupText", tutorial.transform, typeof(Text)).GetComponent<Text>();
		tutorial.videoPlayer = Kit.Obj("Movie", tutorial.transform, typeof(RawImage), typeof(UnityEngine.Video.VideoPlayer)).GetComponent<UnityEngine.Video.VideoPlayer>();
		tutorial.replayButton = CampaignScreens.Button(tutorial.transform, "Replay", "Replay", tutorial.ReplayButton).gameObject;
		tutorial.tutorialPopup.Play("FadeOut");
		tutorial.panel = Kit.Obj("TutorialHint", hud);
		tutorial.whiteBackground = Kit.Obj("WhiteBackground", tutorial.panel.transform, typeof(Image));
		tutorial.whiteText = Kit.Obj("Text", tutorial.whiteBackground.transform, typeof(Text)).GetComponent<Text>();
		tutorial.blackBackground = Kit.Obj("BlackBackground", tutorial.panel.transform, typeof(Image));
		tutorial.blackText = Kit.Obj("Text", tutorial.blackBackground.transform, typeof(Text)).GetComponent<Text>();
		tutorial.button = CampaignScreens.Button(tutorial.panel.transform, "Close", "Close", tutorial.ToggleEvent).gameObject;
		tutorial.panel.SetActive(false);
	}

	static Image Tab(ResultsMenuUI results, string name, UnityEngine.Events.UnityAction click)
	{
		var tab = CampaignScreens.Button(results.transform, name + "Tab", name, click);
		Kit.Add<MenuButton>(tab.gameObject);
		return tab.GetComponent<Image>();
	}
}
