using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game's state machine. It lives in the additive "MetaGame" scene and survives scene loads:
/// it moves the menus and missions through their states, loads the "MainMenu", "Briefing" and
/// "Loading" scenes and the mission scenes (named after their Missions entry), pauses the game
/// and loads saved games.
/// </summary>
public class MetaGame : MetaGameSingleton<MetaGame>
{
	public enum GameState
	{
		None,
		MainMenu,
		MainMenuDebug,
		CampaignMenu,
		Briefing,
		CreateGame,
		ConnectToServer,
		GamePlay,
		InGameMenu,
		Victory,
		Defeat,
		BackToMainMenu
	}

	public const string mainMenuScene = "MainMenu";
	public const string briefingScene = "Briefing";
	public const string loadingScene = "Loading";
	public const string titleScene = "TitleMenu";

	public SurfaceTypes surfaceTypes;
	public TerrainEffectTable terrainEffectTable;
	public bool debugMainMenuEnabled;

	internal Missions currentMission = Missions.GE01;
	internal Campaign currentCampagin = Campaign.German;
	internal CampaignPack campaignPack = CampaignPack.BaseGame;
	internal ChallengeType currentChallenge = ChallengeType.None;
	internal GameState gameState = GameState.None;

	internal bool showDiary;
	internal bool showGeneraMenu;
	internal bool isPaused;
	internal bool chatEnabled = true;
	internal bool isApplicationInFocus = true;
	/// <summary>
	/// True while a mission scene is loaded but not yet let into play; GameLogic starts its server
	/// only once this is false.
	/// </summary>
	internal bool isServerStartDisabled;
	/// <summary>
	/// 0 before a load starts, up to 1 once the mission scene is fully loaded.
	/// </summary>
	internal float loadProgress;

	internal static bool isQuittingToTitle;

	internal bool IsLoadingSaveGame { get; private set; }
	internal bool IsLoadingAdditive { get; private set; }

	/// <summary>
	/// The test AutoTestSystem is running, or Off when none is.
	/// </summary>
	internal AutoTestState autoTestState
	{
		get
		{
			var autoTest = MetaGameSingleton<AutoTestSystem>.instance;
			return autoTest && autoTest.state != AutoTestState.None ? autoTest.state : AutoTestState.Off;
		}
	}

	bool isLoading;
	bool audioPausedByGame;

	protected override void OnAwake()
	{
		base.OnAwake();
		// The MetaGame scene, and the profile and settings the title made, outlive the scenes that
		// MetaGame loads.
		foreach (GameObject root in gameObject.scene.GetRootGameObjects())
			DontDestroyOnLoad(root);
		if (MetaGameSingleton<PlayerProfile>.instance)
			DontDestroyOnLoad(MetaGameSingleton<PlayerProfile>.instance.transform.root.gameObject);
		if (MetaGameSingleton<Settings>.instance)
			DontDestroyOnLoad(MetaGameSingleton<Settings>.instance.transform.root.gameObject);
		if (surfaceTypes == null)
			surfaceTypes = ScriptableObject.CreateInstance<SurfaceTypes>();
		if (terrainEffectTable == null)
			terrainEffectTable = ScriptableObject.CreateInstance<TerrainEffectTable>();
	}

	void Start()
	{
		// A font variant that does not fit the text language reloads the title; the new CommonUI
		// then calls OnAfterReloadFontsAndMetaGame, which enters the first state.
		if (MonoBehaviourSingleton<SettingsUI>.instance && MonoBehaviourSingleton<SettingsUI>.instance.ReloadFontsAndMetaGameIfNeeded(true))
			return;
		EnterFirstState();
	}

	void EnterFirstState()
	{
		if (gameState != GameState.None)
			return;
		SetState(debugMainMenuEnabled ? GameState.MainMenuDebug : GameState.MainMenu);
	}

	internal void OnAfterReloadFontsAndMetaGame()
	{
		if (CommonUI.fromMetaGameStart)
		{
			EnterFirstState();
			return;
		}
		gameState = GameState.None;
		SetState(GameState.MainMenu);
	}

	void OnApplicationFocus(bool focus)
	{
		isApplicationInFocus = focus;
	}

	internal static Campaign? GetMissionCampaign(Missions mission)
	{
		string name = mission.ToString();
		if (name.StartsWith("Addon1_GE")) return Campaign.DunkirkGerman;
		if (name.StartsWith("Addon1_AL")) return Campaign.DunkirkAllied;
		if (name.StartsWith("Addon2_JP")) return Campaign.PacificJapan;
		if (name.StartsWith("Addon2_US")) return Campaign.PacificUs;
		if (name.StartsWith("Addon3_FI")) return Campaign.FinlandFinn;
		if (name.StartsWith("Addon3_SU")) return Campaign.FinlandSoviet;
		if (name.StartsWith("Addon4_AX")) return Campaign.AfricaAxis;
		if (name.StartsWith("Addon4_AL")) return Campaign.AfricaAllied;
		if (name.StartsWith("GE")) return Campaign.German;
		if (name.StartsWith("AL")) return Campaign.Allied;
		if (name.StartsWith("SU")) return Campaign.Soviet;
		// Bonus, multiplayer and test maps belong to no campaign.
		return null;
	}

	internal static CampaignPack GetMissionCampaignPack(Missions mission)
	{
		string name = mission.ToString();
		if (name.StartsWith("Addon1_")) return CampaignPack.Addon1;
		if (name.StartsWith("Addon2_")) return CampaignPack.Addon2;
		if (name.StartsWith("Addon3_")) return CampaignPack.Addon3;
		if (name.StartsWith("Addon4_")) return CampaignPack.Addon4;
		CampaignPack pack;
		if (GameParams.missionAvailability.TryGetValue(mission, out pack))
			return pack;
		return CampaignPack.BaseGame;
	}

	internal bool IsModActive()
	{
		var bundles = AssetBundleManager.modBundles;
		if (bundles == null)
			return false;
		for (int i = 0; i < bundles.Length; i++)
		{
			if (bundles[i] != null)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Changes the state and runs what entering it takes. While the debug menu is open, the entry
	/// waits for DebugMainMenu, which calls NextState once it has closed itself.
	/// </summary>
	internal void SetState(GameState state)
	{
		GameState previous = gameState;
		if (previous == state)
			return;
		gameState = state;
		if (previous == GameState.MainMenuDebug && MetaGameSingleton<DebugMainMenu>.instance)
			return;
		NextState();
	}

	/// <summary>
	/// Runs the entry of the current state.
	/// </summary>
	internal void NextState()
	{
		switch (gameState)
		{
			case GameState.MainMenuDebug:
				if (MetaGameSingleton<DebugMainMenu>.instance)
					StartCoroutine(MetaGameSingleton<DebugMainMenu>.instance.MainMenuDebug());
				break;
			case GameState.MainMenu:
			case GameState.CampaignMenu:
			case GameState.CreateGame:
			case GameState.ConnectToServer:
				if (!MonoBehaviourSingleton<MainMenuUI>.instance)
					LoadMenuScene(mainMenuScene);
				break;
			case GameState.Briefing:
				loadProgress = 0f;
				LoadMenuScene(briefingScene);
				break;
			case GameState.BackToMainMenu:
				ExitLevel();
				loadProgress = 1f;
				LoadMenuScene(loadingScene);
				break;
			case GameState.GamePlay:
				// Coming back from the in-game menu needs nothing; a mission scene that is loaded
				// but held back is let into play; with no mission scene loaded it is loaded.
				if (isLoading)
					break;
				if (!GetLoadedMissionScene().IsValid())
					StartLoading();
				else if (isServerStartDisabled)
					StartCoroutine(EnterGamePlay());
				break;
		}
	}

	void ExitLevel()
	{
		isPaused = false;
		AudioListener.pause = false;
		if (MonoBehaviourSingleton<GameLogic>.instance)
			MonoBehaviourSingleton<GameLogic>.instance.LevelExit();
	}

	void LoadMenuScene(string sceneName)
	{
		isServerStartDisabled = false;
		SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
	}

	Scene GetLoadedMissionScene()
	{
		Scene scene = SceneManager.GetSceneByName(currentMission.ToString());
		return scene.IsValid() && scene.isLoaded ? scene : default(Scene);
	}

	internal void LoadMission(Missions mission)
	{
		currentMission = mission;
		Campaign? campaign = GetMissionCampaign(mission);
		if (campaign != null)
			currentCampagin = campaign.Value;
		campaignPack = GetMissionCampaignPack(mission);
		StartLoading();
	}

	/// <summary>
	/// Loads currentMission. From the briefing scene the mission loads behind the briefing and
	/// play starts once it is in; anywhere else the loading screen is shown while it loads.
	/// </summary>
	internal void StartLoading()
	{
		if (isLoading)
			return;
		if (gameState == GameState.MainMenuDebug && MetaGameSingleton<DebugMainMenu>.instance)
		{
			// DebugMainMenu closes itself and then calls NextState, which starts the load.
			gameState = GameState.GamePlay;
			return;
		}
		bool behindBriefing = gameState == GameState.Briefing && SceneManager.GetActiveScene().name == briefingScene;
		if (!behindBriefing)
			gameState = GameState.GamePlay;
		isLoading = true;
		StartCoroutine(LoadMissionRoutine(behindBriefing, null));
	}

	internal void LoadGame(SaveGameSerializer.LoadParam loadParam)
	{
		if (isLoading)
			return;
		string sceneName;
		loadParam.version = loadParam.GetVersionAndSceneName(out sceneName);
		Missions mission;
		if (Enum.TryParse(sceneName, out mission))
		{
			currentMission = mission;
			currentCampagin = GetMissionCampaign(mission) ?? currentCampagin;
			campaignPack = GetMissionCampaignPack(mission);
		}
		currentChallenge = ChallengeType.None;
		gameState = GameState.GamePlay;
		isLoading = true;
		StartCoroutine(LoadMissionRoutine(false, loadParam));
	}

	IEnumerator LoadMissionRoutine(bool behindBriefing, SaveGameSerializer.LoadParam loadParam)
	{
		if (!behindBriefing)
			ExitLevel();
		isServerStartDisabled = true;
		IsLoadingAdditive = true;
		IsLoadingSaveGame = loadParam != null;
		loadProgress = 0.01f;

		if (!behindBriefing)
		{
			// Single mode drops the old mission scene and the menus; the MetaGame objects stay.
			SceneManager.LoadScene(loadingScene, LoadSceneMode.Single);
			yield return null;
			if (MonoBehaviourSingleton<LoadingUI>.instance)
				MonoBehaviourSingleton<LoadingUI>.instance.loadSavedGame = loadParam != null;
			yield return UnloadUnusedAssets();
		}

		string missionScene = currentMission.ToString();
		AsyncOperation op = SceneManager.LoadSceneAsync(missionScene, LoadSceneMode.Additive);
		while (op != null && !op.isDone)
		{
			loadProgress = Mathf.Clamp(op.progress, 0.01f, 0.99f);
			yield return null;
		}
		loadProgress = 1f;
		IsLoadingAdditive = false;

		Scene scene = SceneManager.GetSceneByName(missionScene);
		if (scene.IsValid())
			SceneManager.SetActiveScene(scene);

		if (!behindBriefing && loadParam == null && autoTestState == AutoTestState.Off)
		{
			// The loading screen waits for the player's key press.
			LoadingUI loadingUI = MonoBehaviourSingleton<LoadingUI>.instance;
			while (loadingUI && !loadingUI.isSpaceDown)
				yield return null;
		}

		isLoading = false;
		// A save is fitted into the level once its server has started; the server is held still
		// (paused) from the start until then, so it takes no step before the saved state is in.
		if (loadParam != null)
			PauseGame(false);
		yield return EnterGamePlay();

		if (loadParam != null)
		{
			while (!MonoBehaviourSingleton<GameLogic>.instance || !MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded)
				yield return null;
			yield return MonoBehaviourSingleton<GameLogic>.instance.LoadGame(loadParam);
			ResumeGame();
			IsLoadingSaveGame = false;
		}
	}

	IEnumerator EnterGamePlay()
	{
		gameState = GameState.GamePlay;
		Scene missionScene = GetLoadedMissionScene();
		if (missionScene.IsValid())
			SceneManager.SetActiveScene(missionScene);
		// The in-game UI (kept across levels) sets itself up anew for this level, once its server has started.
		if (MetaGameSingleton<InGameUI>.instance)
			MetaGameSingleton<InGameUI>.instance.initialized = false;
		isServerStartDisabled = false;
		// The menu scenes, the loading screen among them, stay until the level's server has had its
		// start, so what waits for the loading screen to go does not run on a level not yet set up.
		GameLogic logic = MonoBehaviourSingleton<GameLogic>.instance;
		while (logic && logic.isActiveAndEnabled && logic.startGameDelay > 0)
			yield return null;
		if (logic && logic.isActiveAndEnabled && !logic.initializedSucceeded)
			yield return null;
		foreach (string menuScene in new[] { loadingScene, briefingScene, mainMenuScene })
		{
			Scene scene = SceneManager.GetSceneByName(menuScene);
			if (scene.IsValid() && scene.isLoaded)
				yield return SceneManager.UnloadSceneAsync(scene);
		}
		if (autoTestState != AutoTestState.Off)
			MetaGameSingleton<AutoTestSystem>.instance.RunAutoTest();
	}

	internal void PauseGame(bool pauseAudio = true)
	{
		isPaused = true;
		audioPausedByGame = pauseAudio;
		if (pauseAudio)
			AudioListener.pause = true;
	}

	internal void ResumeGame()
	{
		isPaused = false;
		if (audioPausedByGame)
			AudioListener.pause = false;
		audioPausedByGame = false;
	}

	internal IEnumerator UnloadUnusedAssets()
	{
		yield return null;
		GC.Collect();
		GC.WaitForPendingFinalizers();
	}

	/// <summary>
	/// Destroys the objects that live across scenes and goes back to the title, which creates
	/// them anew; runs at the end of the frame so the current frame finishes first.
	/// </summary>
	internal static IEnumerator QuitToTitleScreenOnFrameEnd()
	{
		isQuittingToTitle = true;
		yield return new WaitForEndOfFrame();
		MonoBehaviour[] persistent =
		{
			MetaGameSingleton<CommonUI>.instance, MetaGameSingleton<InGameUI>.instance,
			MetaGameSingleton<PlayerProfile>.instance, MetaGameSingleton<Settings>.instance, instance
		};
		foreach (MonoBehaviour behaviour in persistent)
		{
			if (behaviour)
				Destroy(behaviour.gameObject);
		}
		SceneManager.LoadScene(titleScene, LoadSceneMode.Single);
	}
}
