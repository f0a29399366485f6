using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking.Match;

/// <summary>
/// The multiplayer and skirmish screen. Init opens it on a page (map choice, lobby or quick match)
/// for a kind of game (skirmish, LAN or internet); while open it is the current panel, and Back
/// closes it and returns to the main menu. LAN and internet pages list the matches found, join a
/// listed one, and then show the lobby of Multiplayer.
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
		matchmaking = lan;
		if (uiType == MPUIType.Internet)
		{
			NetworkMatch networkMatch = GetComponent<NetworkMatch>();
			if (!networkMatch)
				networkMatch = gameObject.AddComponent<NetworkMatch>();
			var composite = new MatchmakingManagerComposite();
			composite.Add(new MatchmakingManagerRelay(networkMatch, MultiplayerVersion));
			composite.Add(lan);
			matchmaking = composite;
		}
		matchList = new List<MatchInfo>();
		matchmaking.StartSearchingForMatches((result, list) => matchList = list);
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
			Multiplayer.instance.OpenLobby(match, uiType == MPUIType.LAN ? MultiplayerGameType.LAN : MultiplayerGameType.Internet, playerName, MaxPlayers);
		else
			Debug.LogWarning("Matchmaking failed: " + result);
	}

	void Update()
	{
		if (matchmaking != null)
			matchmaking.Update();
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
}
