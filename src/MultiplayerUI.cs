using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking.Match;
using UnityEngine.UI;

/// <summary>
/// The multiplayer and skirmish screen. Init opens it on a page (map choice, lobby or quick match)
/// for a kind of game (skirmish, LAN or internet); while open it is the current panel, and Back
/// closes it and returns to the main menu. LAN and internet pages list the matches found, create
/// one or join a listed one, and then show the lobby of Multiplayer until the host starts the match.
/// </summary>
public class MultiplayerUI : MonoBehaviourSingleton<MultiplayerUI>
{
	const int MultiplayerVersion = 1;
	const int MaxPlayers = 8;

	public GameObject panel;

	internal bool isActive;
	internal MPUIState state;
	internal MPUIType uiType;
	internal List<MatchInfo> matchList = new List<MatchInfo>();
	IMatchmakingManager matchmaking;
	IMatchmakingManager creator;

	internal void Init(MPUIState state, MPUIType uiType, bool withoutFade)
	{
		this.state = state;
		this.uiType = uiType;
		isActive = true;
		if (panel)
		{
			panel.SetActive(true);
			Animator animator = panel.GetComponent<Animator>();
			if (animator && !withoutFade)
				animator.Play("FadeIn");
		}
		MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
		UpdateControllerState();
		if (uiType != MPUIType.Skirmish)
			StartSearching();
	}

	/// <summary>
	/// LAN lists the matches broadcast on the network; the internet page lists the relay's matches
	/// beside the LAN ones.
	/// </summary>
	void StartSearching()
	{
		StopSearching();
		var lan = new MatchmakingManagerLan(MultiplayerVersion);
		matchmaking = creator = lan;
		if (uiType == MPUIType.Internet)
		{
			NetworkMatch networkMatch = GetComponent<NetworkMatch>();
			if (!networkMatch)
				networkMatch = gameObject.AddComponent<NetworkMatch>();
			var composite = new MatchmakingManagerComposite();
			composite.Add(creator = new MatchmakingManagerRelay(networkMatch, MultiplayerVersion));
			composite.Add(lan);
			matchmaking = composite;
		}
		matchList = new List<MatchInfo>();
		matchmaking.StartSearchingForMatches((result, list) => { matchList = list; if (state == MPUIState.QuickMatch) QuickMatch(); });
	}

	void StopSearching()
	{
		if (matchmaking != null)
			matchmaking.StopSearchingForMatches();
	}

	internal void JoinMatch(MatchInfo matchInfo, string playerName)
	{
		StopSearching();
		matchmaking.JoinMatch(matchInfo, string.Empty, (result, match) => OpenLobby(result, match, playerName));
	}

	void OpenLobby(CommunicationResult result, Match match, string playerName)
	{
		if (result == CommunicationResult.Success)
		{
			Multiplayer.instance.OpenLobby(match, uiType == MPUIType.LAN ? MultiplayerGameType.LAN : MultiplayerGameType.Internet, playerName, MaxPlayers);
			return;
		}
		Debug.LogWarning("Matchmaking failed: " + result);
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.Ok, result.ToString(), true);
		if (state == MPUIState.QuickMatch)
			MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = Back;
		else
			StartSearching();
	}

	void Update()
	{
		if (matchmaking != null)
			matchmaking.Update();
		if (isActive && uiType != MPUIType.Skirmish)
			UpdateMatchPages();
	}

	internal void UpdateControllerState()
	{
		MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
	}

	public void Back()
	{
		if (!isActive)
			return;
		isActive = false;
		StopSearching();
		matchmaking = null;
		if (Multiplayer.instance.match != null)
			Multiplayer.instance.Disconnect();
		if (panel)
			panel.SetActive(false);
		MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape) || MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up())
			Back();
	}

	#region LAN and internet pages: the match list, creating a match, the lobby and its chat

	[Header("Match list and lobby")]
	public GameObject matchListPage;
	public InputField playerNameField;
	public InputField matchNameField;
	public Transform matchListRoot;
	public Button matchButtonPrefab;
	public GameObject lobbyPage;
	public Text[] slotTexts = new Text[0];
	public Text lobbySettingsText;
	public Toggle readyToggle;
	public Button startButton;
	public Text chatText;
	public InputField chatField;

	readonly List<Button> matchButtons = new List<Button>();
	List<MatchInfo> shownMatches;
	bool inLobby;
	readonly List<string> chatLines = new List<string>();

	string PlayerName
	{
		get { return playerNameField && playerNameField.text.Trim().Length > 0 ? playerNameField.text.Trim() : "Player"; }
	}

	/// <summary>
	/// Hosts a match under the typed name: the LAN one is broadcast to the network, an internet one
	/// is registered with the relay service.
	/// </summary>
	public void CreateMatch()
	{
		string name = matchNameField ? matchNameField.text.Trim() : string.Empty;
		if (name.Length == 0 || Multiplayer.instance.match != null || creator == null)
			return;
		StopSearching();
		creator.CreateMatch(name, MaxPlayers, string.Empty, (result, match) => OpenLobby(result, match, PlayerName));
	}

	/// <summary>
	/// At the first list found, joins its first match, or hosts one when none is listed.
	/// </summary>
	void QuickMatch()
	{
		if (Multiplayer.instance.match != null || matchmaking == null)
			return;
		if (matchList.Count > 0)
			JoinMatch(matchList[0], PlayerName);
		else
		{
			StopSearching();
			creator.CreateMatch(PlayerName, MaxPlayers, string.Empty, (result, match) => OpenLobby(result, match, PlayerName));
		}
		matchmaking = null;
	}

	public void SetReady(bool ready)
	{
		Multiplayer.instance.SetReady(ready);
	}

	public void StartMatch()
	{
		if (!Multiplayer.instance.StartMatch())
			Debug.Log("The match cannot start: not every player is ready.");
	}

	public void SendChat(string text)
	{
		var mp = Multiplayer.instance;
		PlayerId sender = mp.lobbySettings.GetPlayerId(mp.connectionManager != null ? mp.connectionManager.LocalPeerId : PeerId.Invalid);
		if (text.Trim().Length == 0 || sender == PlayerId.Invalid)
			return;
		mp.SendChatMessage(new Multiplayer.ChatMsgData { sender = sender, text = text.Trim(), type = ChatType.All, team = mp.lobbySettings.GetSlot(sender).team, target = PlayerId.Invalid });
		if (chatField)
			chatField.text = string.Empty;
	}

	/// <summary>
	/// Shows the match list until a match is created or joined, then its lobby; when the lobby
	/// ends (turned away, the host gone) the list is searched again. The lobby closes the screen
	/// once the match starts loading.
	/// </summary>
	void UpdateMatchPages()
	{
		var mp = Multiplayer.instance;
		if (mp.IsMultiplayerGame)
		{
			isActive = false;
			if (panel)
				panel.SetActive(false);
			return;
		}
		bool lobby = mp.match != null;
		if (inLobby && !lobby)
			StartSearching();
		if (!inLobby && lobby && readyToggle)
			readyToggle.SetIsOnWithoutNotify(false);
		inLobby = lobby;
		if (matchListPage)
			matchListPage.SetActive(!lobby);
		if (lobbyPage)
			lobbyPage.SetActive(lobby);
		if (!lobby)
		{
			chatLines.Clear();
			if (shownMatches != matchList)
				ShowMatchList();
			return;
		}
		MultiplayerLobby settings = mp.lobbySettings;
		for (int i = 0; i < slotTexts.Length && i < settings.slots.Length; i++)
		{
			var slot = settings.slots[i];
			slotTexts[i].gameObject.SetActive(slot.state != MultiplayerLobby.SlotState.Disabled);
			string name = settings.IsHuman(i) || settings.IsComputer(i) ? mp.GetPlayerOrComputerName((PlayerId)i) : MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(slot.state.ToString());
			slotTexts[i].text = (i + 1) + ". " + name + (settings.IsHuman(i) || settings.IsComputer(i) ? "  " + slot.team + "  General " + slot.selectedGeneralID : string.Empty) + (settings.IsHuman(i) && slot.ready ? "  READY" : string.Empty);
		}
		if (lobbySettingsText)
			lobbySettingsText.text = settings.mission + "  " + settings.gameType + "  " + GameParams.multiplayerTimeUntilDefeat[Mathf.Clamp(settings.timeUntilDefeat, 0, GameParams.multiplayerTimeUntilDefeat.Length - 1)] + " min";
		if (readyToggle)
			readyToggle.gameObject.SetActive(!mp.IsServer);
		if (startButton)
			startButton.gameObject.SetActive(mp.IsServer);
		if (mp.chatBuffer.Count > 0)
		{
			foreach (var message in mp.chatBuffer)
				chatLines.Add(mp.GetPlayerName(message.sender) + ": " + message.text);
			mp.chatBuffer.Clear();
			if (chatText)
				chatText.text = string.Join("\n", chatLines);
		}
	}

	void ShowMatchList()
	{
		shownMatches = matchList;
		foreach (var button in matchButtons)
			Destroy(button.gameObject);
		matchButtons.Clear();
		if (!matchButtonPrefab || !matchListRoot)
			return;
		foreach (MatchInfo info in matchList)
		{
			MatchInfo listed = info;
			Button button = Instantiate(matchButtonPrefab, matchListRoot);
			button.name = "Match " + listed.name;
			button.gameObject.SetActive(true);
			button.GetComponentInChildren<Text>().text = listed.name;
			button.onClick.AddListener(() => JoinMatch(listed, PlayerName));
			matchButtons.Add(button);
		}
	}

	#endregion
}
