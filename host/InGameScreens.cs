// The mission canvas's menus as the mission scenes hold them: the in-game menu (InGameMenuUI, the screen object that
// InGameUI opens as its game menu panel), the save/load screen (the main menu's list, with the new save and quick save
// slots of save mode), and each panel in the state its code expects before it is opened (closed, inactive, faded out).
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
		menu.panel = menu.gameObject;
		Kit.Obj("BackgroundShadow", menu.transform, typeof(Image));
		menu.backButton = CampaignScreens.Button(menu.transform, "Back", "Back", menu.Back).gameObject;
		Kit.Add<MenuButton>(menu.backButton);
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

		canvas.GetComponentInChildren<TutorialSystemUI>(true).tutorialPopup.Play("FadeOut");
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
}
