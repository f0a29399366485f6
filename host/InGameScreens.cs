// The mission canvas's menus as the mission scenes hold them: the in-game menu (InGameMenuUI, the screen object that
// InGameUI opens as its game menu panel), the save/load screen, and each panel in the state its code expects before
// it is opened (closed, inactive or faded out).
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
		SaveScreen.Build(saves.AddComponent<LoadSaveUI2>());
		saves.GetComponent<Animator>().Play("FadeOut");

		canvas.GetComponentInChildren<TutorialSystemUI>(true).tutorialPopup.Play("FadeOut");
		canvas.GetComponentInChildren<SettingsUI>(true).GetComponent<Animator>().Play("FadeOut");
		var chat = canvas.GetComponentInChildren<InGameChatUI>(true);
		chat.inputField = Kit.Obj("inputField", chat.transform, typeof(InputField)).GetComponent<InputField>();
		chat.inputField.gameObject.SetActive(false);
	}
}
