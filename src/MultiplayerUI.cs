using System.Collections.Generic;
using System.Linq;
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
		ShowSkirmishPage(uiType == MPUIType.Skirmish);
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

	#region Skirmish page
	/// <summary>
	/// The views of one player slot: who plays it (the user, a computer of a difficulty, open or
	/// closed), its team and its general.
	/// </summary>
	[System.Serializable]
	public class SkirmishSlotViews
	{
		public GameObject root;
		public Dropdown state;
		public Dropdown team;
		public Dropdown general;
	}

	// What a slot other than the user's can hold, in the order its dropdown offers them.
	static readonly MultiplayerLobby.SlotState[] skirmishSlotStates =
	{
		MultiplayerLobby.SlotState.Open, MultiplayerLobby.SlotState.Closed,
		MultiplayerLobby.SlotState.ComputerEasy, MultiplayerLobby.SlotState.ComputerNormal, MultiplayerLobby.SlotState.ComputerHard
	};
	// The game types a map has a slot table for.
	static readonly GameType[] skirmishGameTypes = { GameType.Normal, GameType.Classic };

	[Header("Skirmish")]
	public GameObject skirmishPage;
	public MultiplayerGeneralUI generals;
	public Dropdown mapDropdown;
	public Dropdown gameTypeDropdown;
	public Dropdown defeatTimeDropdown;
	public Dropdown zeppelinTimeDropdown;
	public SkirmishSlotViews[] skirmishSlots;

	readonly List<Missions> skirmishMaps = new List<Missions>();
	readonly List<MultiplayerGeneralUI.GeneralData> skirmishGenerals = new List<MultiplayerGeneralUI.GeneralData>();
	bool skirmishListenersAdded;

	static Dictionary<Missions, int> SkirmishSlotLimits(GameType gameType)
	{
		return gameType == GameType.Classic ? GameParams.classicMultiplayerSlotLimits : GameParams.multiplayerSlotLimits;
	}

	static bool IsPlayable(CampaignPack pack)
	{
		return MetaGameSingleton<PlayerProfile>.instance.GetAddonState((int)pack) == PlayerProfile.AddonVisibilityState.Playable;
	}

	static string Localized(string key)
	{
		return MonoBehaviourSingleton<Localization>.instance ? MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(key) : key;
	}

	/// <summary>
	/// Opens the page on the lobby that is set up (as a return from a skirmish leaves it), or on a
	/// new one: the user in the first slot against a computer in the second, on the first map.
	/// </summary>
	void ShowSkirmishPage(bool show)
	{
		if (skirmishPage)
			skirmishPage.SetActive(show);
		if (!show)
			return;
		skirmishGenerals.Clear();
		if (generals)
			skirmishGenerals.AddRange(generals.generals.Where(g => IsPlayable(g.uiInfo.availability)));
		var lobby = Multiplayer.instance.lobbySettings;
		if (!skirmishGameTypes.Contains(lobby.gameType))
			lobby.gameType = GameType.Normal;
		UpdateSkirmishMaps();
		if (lobby.slots[0].state != MultiplayerLobby.SlotState.Human || !skirmishMaps.Contains(lobby.mission))
		{
			int general = skirmishGenerals.Count > 0 ? skirmishGenerals[0].GID : 0;
			lobby.InitAsServer(MaxPlayers, Localized(MultiplayerLobby.SlotState.Human.ToString()), string.Empty, general);
			foreach (var slot in lobby.slots)
				slot.selectedGeneralID = general;
			lobby.slots[1].state = MultiplayerLobby.SlotState.ComputerNormal;
			lobby.mission = skirmishMaps.FirstOrDefault();
		}
		UpdateSkirmishSlotCount();
		AddSkirmishListeners();
		UpdateSkirmishPage();
	}

	void UpdateSkirmishMaps()
	{
		var limits = SkirmishSlotLimits(Multiplayer.instance.lobbySettings.gameType);
		skirmishMaps.Clear();
		skirmishMaps.AddRange(GameParams.skirmishMissions.Where(m => limits.ContainsKey(m) && IsPlayable(MetaGame.GetMissionCampaignPack(m))));
	}

	// The map's slot count for the game type: the slots past it are Disabled, those within it that were are Open.
	void UpdateSkirmishSlotCount()
	{
		var lobby = Multiplayer.instance.lobbySettings;
		int count;
		if (!SkirmishSlotLimits(lobby.gameType).TryGetValue(lobby.mission, out count))
			count = 0;
		for (int i = 1; i < lobby.slots.Length; i++)
		{
			if (i >= count)
				lobby.slots[i].state = MultiplayerLobby.SlotState.Disabled;
			else if (lobby.slots[i].state == MultiplayerLobby.SlotState.Disabled)
				lobby.slots[i].state = MultiplayerLobby.SlotState.Open;
		}
	}

	void AddSkirmishListeners()
	{
		if (skirmishListenersAdded)
			return;
		skirmishListenersAdded = true;
		if (mapDropdown)
			mapDropdown.onValueChanged.AddListener(OnSkirmishMapChanged);
		if (gameTypeDropdown)
			gameTypeDropdown.onValueChanged.AddListener(OnSkirmishGameTypeChanged);
		if (defeatTimeDropdown)
			defeatTimeDropdown.onValueChanged.AddListener(i => Multiplayer.instance.lobbySettings.timeUntilDefeat = i);
		if (zeppelinTimeDropdown)
			zeppelinTimeDropdown.onValueChanged.AddListener(i => Multiplayer.instance.lobbySettings.timeUntilCaptureZeppelin = i);
		for (int i = 0; skirmishSlots != null && i < skirmishSlots.Length; i++)
		{
			int slot = i;
			var views = skirmishSlots[i];
			if (views.state && slot > 0)
				views.state.onValueChanged.AddListener(v => Multiplayer.instance.lobbySettings.slots[slot].state = skirmishSlotStates[v]);
			if (views.team)
				views.team.onValueChanged.AddListener(v => Multiplayer.instance.lobbySettings.slots[slot].team = (TeamId)v);
			if (views.general)
				views.general.onValueChanged.AddListener(v => Multiplayer.instance.lobbySettings.slots[slot].selectedGeneralID = skirmishGenerals[v].GID);
		}
	}

	void OnSkirmishMapChanged(int index)
	{
		Multiplayer.instance.lobbySettings.mission = skirmishMaps[index];
		UpdateSkirmishSlotCount();
		UpdateSkirmishPage();
	}

	// A map without a slot table for the new game type gives way to the first map that has one.
	void OnSkirmishGameTypeChanged(int index)
	{
		var lobby = Multiplayer.instance.lobbySettings;
		lobby.gameType = skirmishGameTypes[index];
		UpdateSkirmishMaps();
		if (!skirmishMaps.Contains(lobby.mission))
			lobby.mission = skirmishMaps.FirstOrDefault();
		UpdateSkirmishSlotCount();
		UpdateSkirmishPage();
	}

	static void ShowOptions(Dropdown dropdown, IEnumerable<string> labels, int value)
	{
		if (!dropdown)
			return;
		dropdown.options = labels.Select(l => new Dropdown.OptionData(l)).ToList();
		dropdown.SetValueWithoutNotify(value);
		dropdown.RefreshShownValue();
	}

	// Shows the lobby: the maps, game type and times, and each slot the map has.
	void UpdateSkirmishPage()
	{
		var lobby = Multiplayer.instance.lobbySettings;
		ShowOptions(mapDropdown, skirmishMaps.Select(m => m.ToString()), skirmishMaps.IndexOf(lobby.mission));
		ShowOptions(gameTypeDropdown, skirmishGameTypes.Select(t => Localized(t.ToString())), System.Array.IndexOf(skirmishGameTypes, lobby.gameType));
		ShowOptions(defeatTimeDropdown, GameParams.multiplayerTimeUntilDefeat.Select(m => m + " min"), lobby.timeUntilDefeat);
		ShowOptions(zeppelinTimeDropdown, GameParams.multiplayerTimeUntilCaptureZeppelin.Select(m => m + " min"), lobby.timeUntilCaptureZeppelin);
		if (zeppelinTimeDropdown)
			zeppelinTimeDropdown.gameObject.SetActive(lobby.gameType == GameType.Classic);
		for (int i = 0; skirmishSlots != null && i < skirmishSlots.Length && i < lobby.slots.Length; i++)
		{
			var slot = lobby.slots[i];
			var views = skirmishSlots[i];
			if (views.root)
				views.root.SetActive(slot.state != MultiplayerLobby.SlotState.Disabled);
			if (lobby.IsHuman(i))
				ShowOptions(views.state, new[] { Localized(slot.state.ToString()) }, 0);
			else
				ShowOptions(views.state, skirmishSlotStates.Select(s => Localized(s.ToString())), System.Array.IndexOf(skirmishSlotStates, slot.state));
			ShowOptions(views.team, new[] { "Team 1", "Team 2" }, (int)slot.team);
			ShowOptions(views.general, skirmishGenerals.Select(g => Localized(g.uiInfo.nameBase)), skirmishGenerals.FindIndex(g => g.GID == slot.selectedGeneralID));
		}
	}

	/// <summary>
	/// START: plays the map against the computer players as the lobby is set up; in the lobby of
	/// a LAN or internet match, the host starts the match.
	/// </summary>
	public void StartSkirmish()
	{
		if (!isActive || skirmishMaps.Count == 0)
			return;
		if (uiType != MPUIType.Skirmish)
		{
			StartMatch();
			return;
		}
		isActive = false;
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		Multiplayer.instance.ReplaySkirmish();
		MetaGameSingleton<MetaGame>.instance.LoadMission(Multiplayer.instance.lobbySettings.mission);
	}
	#endregion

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
	public Text chatText;
	public InputField chatField;

	readonly List<Button> matchButtons = new List<Button>();
	List<MatchInfo> shownMatches;
	bool inLobby;
	byte[] shownLobby = new byte[0];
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

	void StartMatch()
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
	/// ends (turned away, the host gone) the list is searched again. The host sets the lobby up on
	/// the skirmish page's views, and what it changes goes to the others. The lobby closes the
	/// screen once the match starts loading.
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
		if (inLobby != lobby)
			ShowSkirmishPage(lobby && mp.IsServer);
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
		// Each slot plays one of the generals the page offers, a joiner's seat too.
		foreach (var slot in settings.slots)
		{
			if (mp.IsServer && skirmishGenerals.Count > 0 && !skirmishGenerals.Exists(g => g.GID == slot.selectedGeneralID))
				slot.selectedGeneralID = skirmishGenerals[0].GID;
		}
		var stream = new System.IO.MemoryStream();
		settings.Serialize(new System.IO.BinaryWriter(stream));
		byte[] now = stream.ToArray();
		if (!now.SequenceEqual(shownLobby))
		{
			shownLobby = now;
			if (mp.IsServer)
			{
				mp.SendLobby();
				UpdateSkirmishPage();
			}
		}
		for (int i = 0; i < slotTexts.Length && i < settings.slots.Length; i++)
		{
			var slot = settings.slots[i];
			slotTexts[i].gameObject.SetActive(slot.state != MultiplayerLobby.SlotState.Disabled);
			string name = settings.IsHuman(i) || settings.IsComputer(i) ? mp.GetPlayerOrComputerName((PlayerId)i) : MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(slot.state.ToString());
			var general = generals ? System.Array.Find(generals.generals, g => g.GID == slot.selectedGeneralID) : null;
			string playing = "  Team " + ((int)slot.team + 1) + "  " + (general != null ? Localized(general.uiInfo.nameBase) : string.Empty);
			slotTexts[i].text = (i + 1) + ". " + name + (settings.IsHuman(i) || settings.IsComputer(i) ? playing : string.Empty) + (settings.IsHuman(i) && slot.ready ? "  READY" : string.Empty);
		}
		if (lobbySettingsText)
			lobbySettingsText.text = settings.mission + "  " + Localized(settings.gameType.ToString()) + "  " + GameParams.multiplayerTimeUntilDefeat[Mathf.Clamp(settings.timeUntilDefeat, 0, GameParams.multiplayerTimeUntilDefeat.Length - 1)] + " min";
		if (readyToggle)
			readyToggle.gameObject.SetActive(!mp.IsServer);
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
