// The multiplayer screen's LAN and internet pages, as the main menu scene holds them under MultiplayerUI: the match list
// page (your name, a match name, CREATE, a button per listed match made from a hidden template) and the lobby page (a
// text per slot, the match settings, READY, the chat and its input), with BACK; the buttons wired to MultiplayerUI's
// public handlers as the scene's listeners are. The host sets the lobby up and starts it on the skirmish page
// (SkirmishPage). The screen is its panel, which starts hidden and which MultiplayerUI.Init and Back show and hide (the
// object holding MultiplayerUI is no animated panel of its own).
using UnityEngine;
using UnityEngine.UI;

static class MultiplayerScreens
{
	public static void Build(MultiplayerUI ui)
	{
		var animator = ui.GetComponent<Animator>();
		if (animator) Object.DestroyImmediate(animator);
		var panel = Kit.Child(ui.gameObject, "panel");
		ui.panel = panel;
		panel.SetActive(false);

		var list = Kit.Obj("MatchList", panel.transform);
		ui.matchListPage = list;
		ui.playerNameField = Field(list, "PlayerName");
		ui.matchNameField = Field(list, "MatchName");
		Button(list, "Create", "CREATE").onClick.AddListener(ui.CreateMatch);
		ui.matchListRoot = Kit.Obj("Matches", list.transform).transform;
		ui.matchButtonPrefab = Button(list, "MatchButton", "");
		ui.matchButtonPrefab.gameObject.SetActive(false);

		var lobby = Kit.Obj("Lobby", panel.transform);
		ui.lobbyPage = lobby;
		lobby.SetActive(false);
		ui.slotTexts = new Text[8];
		for (int i = 0; i < ui.slotTexts.Length; i++)
			ui.slotTexts[i] = Kit.Obj("Slot" + (i + 1), lobby.transform, typeof(Text)).GetComponent<Text>();
		ui.lobbySettingsText = Kit.Obj("Settings", lobby.transform, typeof(Text)).GetComponent<Text>();
		ui.readyToggle = Kit.Obj("Ready", lobby.transform, typeof(Toggle)).GetComponent<Toggle>();
		Kit.Obj("Label", ui.readyToggle.transform, typeof(Text)).GetComponent<Text>().text = "READY";
		ui.readyToggle.onValueChanged.AddListener(ui.SetReady);
		ui.chatText = Kit.Obj("Chat", lobby.transform, typeof(Text)).GetComponent<Text>();
		ui.chatField = Field(lobby, "ChatInput");
		ui.chatField.onEndEdit.AddListener(ui.SendChat);

		Button(panel, "Back", "BACK").onClick.AddListener(ui.Back);
	}

	// The in-game UI's match-start countdown: a panel, hidden until CountdownTimer shows it, with the animator it fades out
	// with and the text it counts down in.
	public static void InGame(InGameUI inGame)
	{
		inGame.countDownPanel = Kit.Obj("CountDownPanel", inGame.transform, typeof(Animator));
		Kit.Obj("Text", inGame.countDownPanel.transform, typeof(Text));
		inGame.countDownPanel.SetActive(false);
	}

	static Button Button(GameObject parent, string name, string label)
	{
		var button = Kit.Obj(name, parent.transform, typeof(Button)).GetComponent<Button>();
		Kit.Obj("Text", button.transform, typeof(Text)).GetComponent<Text>().text = label;
		return button;
	}

	static InputField Field(GameObject parent, string name)
	{
		var field = Kit.Obj(name, parent.transform, typeof(InputField)).GetComponent<InputField>();
		field.textComponent = Kit.Obj("Text", field.transform, typeof(Text)).GetComponent<Text>();
		return field;
	}
}
