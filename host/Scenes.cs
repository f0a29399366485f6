// The scene builders: each makes what the game's code looks up in that scene (its components, the views it
// finds by name or type, blank placeholders for art). Component types are named as strings so a scene holds
// what the game has; one the game lacks is reported and left out.
using System;
using System.Linq;
using UnityEngine;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;

static class Scenes
{
	public static bool debugMenu;
	static readonly Type[] all = typeof(MetaGame).Assembly.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes()).ToArray();

	static Type T(string name)
	{
		var t = all.FirstOrDefault(x => x.Name == name && typeof(Component).IsAssignableFrom(x));
		if (t == null) Debug.LogError("[host] the game has no component " + name);
		return t;
	}

	// A root object holding the named components (raw: its fields are set by the builder, then filled).
	static GameObject Root(string name, params string[] comps)
	{
		var go = Kit.Obj(name);
		foreach (var c in comps) { var t = T(c); if (t != null) Kit.Fill(go.AddComponent(t)); }
		return go;
	}

	public static void Register()
	{
		Engine.RegisterScene(MetaGame.titleScene, Kit.Scene(Title));
		Engine.RegisterScene("MetaGame", Kit.Scene(Meta));
		var mainMenu = Kit.Scene(MainMenu);
		Engine.RegisterScene(MetaGame.mainMenuScene, () => { mainMenu(); Closed(GameObject.Find("MainMenuUI").transform, screens); });
		Engine.RegisterScene(MetaGame.loadingScene, Kit.Scene(Loading));
		Engine.RegisterScene(MetaGame.briefingScene, Kit.Scene(Briefing));
		foreach (Missions m in Enum.GetValues(typeof(Missions)))
			if (m != Missions.NONE) { var name = m.ToString(); var build = Kit.Scene(() => MissionScene(name)); Engine.RegisterScene(name, () => { build(); MissionContent.NoUnitContent(); }); }
		SkirmishMapScene.Register();
	}

	static void Title()
	{
		var go = Kit.Obj("TitleUI");
		var title = go.AddComponent<TitleUI>();
		title.profilePrefab = Kit.Prefab("PlayerProfile", typeof(PlayerProfile));
		title.settingsPrefab = Kit.Prefab("Settings", typeof(Settings));
		title.canvas = Kit.Obj("Canvas", null, typeof(RectTransform), typeof(Canvas));
		Kit.Obj("MovieUI", title.canvas.transform, typeof(UnityEngine.Video.VideoPlayer), typeof(AudioSource));
		Kit.Fill(title);
		Kit.Obj("Main Camera", null, typeof(Camera));
		Kit.Obj("AssetBundleManager", null, typeof(AssetBundleManager));
	}

	// Lives across scene loads: the state machine and what the menus and missions share.
	static void Meta()
	{
		Root("MetaGame", "MetaGame").GetComponent<MetaGame>().debugMainMenuEnabled = debugMenu;
		Root("EventSystem", "EventSystem");
		Root("CommonUI", "CommonUI", "Canvas");
		foreach (var c in new[] { "Multiplayer", "Controller", "Localization", "MessageBoxUI", "MusicLogic", "MenuMusicLogic",
			"AutoTestSystem", "AchievementSystem", "AchievementUI", "LeaderboardUI" })
			Root(c, c);
		// The in-game HUD is a UI object: its buttons and panels (rects InGameUI hit-tests the pointer against) are UI objects too.
		var inGame = Kit.Obj("InGameUI", null, typeof(RectTransform), typeof(InGameUI)).GetComponent<InGameUI>();
		DebugMenuScene.Build();
		// The message box: its panel holds the text, buttons and input field, shown while a message is up.
		var box = GameObject.Find("MessageBoxUI").GetComponent<MessageBoxUI>();
		box.panel.panel = Kit.Obj("Panel", box.transform, typeof(RectTransform));
		box.panel.text = Kit.Obj("Text", box.panel.panel.transform, typeof(UnityEngine.UI.Text)).GetComponent<UnityEngine.UI.Text>();
		box.panel.yesButton = Kit.Obj("YesButton", box.panel.panel.transform, typeof(UnityEngine.UI.Button)).GetComponent<UnityEngine.UI.Button>();
		box.panel.yesText = Kit.Obj("Text", box.panel.yesButton.transform, typeof(UnityEngine.UI.Text)).GetComponent<UnityEngine.UI.Text>();
		box.panel.noButton = Kit.Obj("NoButton", box.panel.panel.transform, typeof(UnityEngine.UI.Button)).GetComponent<UnityEngine.UI.Button>();
		box.panel.noText = Kit.Obj("Text", box.panel.noButton.transform, typeof(UnityEngine.UI.Text)).GetComponent<UnityEngine.UI.Text>();
		box.panel.inputField = Kit.Obj("InputField", box.panel.panel.transform, typeof(UnityEngine.UI.InputField)).GetComponent<UnityEngine.UI.InputField>();
		// The in-game UI sits in a group that is transparent until a mission's UI starts (InGameUI sets its alpha to 1 there).
		inGame.hideInCutsceneCanvasGroup = Kit.Obj("HideInCutscene", inGame.transform, typeof(CanvasGroup)).GetComponent<CanvasGroup>();
		inGame.hideInCutsceneCanvasGroup.alpha = 0f;
		// The in-game command panel: a toggle per default command button, with the parts InGameUI.Start looks up by name.
		inGame.commandPanel = Kit.Obj("CommandPanel", inGame.hideInCutsceneCanvasGroup.transform, typeof(RectTransform));
		foreach (var b in Enum.GetNames(typeof(InGameUI.DefaultCommandButtonType)))
			Views(inGame.commandPanel, b + ":Toggle,Image", b + "/NumBack/NumText:Text", b + "/PriceBack/PriceText:Text", b + "/CapBack/CapText:Text", b + "/Image", b + "/Pressed", b + "/Cooldown");
		PurchasePanelScreens.InGame(inGame);
		// The air support tabs' flash animators, one per aircraft type in its order (InGameUI indexes them by the type).
		for (int i = 0; i < (int)AircraftType.COUNT; i++) Kit.Obj("FlashImage", inGame.commandPanel.transform, typeof(Animator));
		// The "waiting for data" box is hidden in the scene; InGameUI shows it while a multiplayer game waits for a peer.
		inGame.waitingForDataMessageBox = Kit.Obj("WaitingForDataMessageBox", inGame.transform);
		inGame.waitingForDataMessageBox.SetActive(false);
		// The multiplayer state label sits in its own box, which InGameUI shows and hides.
		inGame.multiplayerGameState = Kit.Child(inGame.gameObject, "MultiplayerGameState/Text", typeof(UnityEngine.UI.Text)).GetComponent<UnityEngine.UI.Text>();
		MultiplayerScreens.InGame(inGame);
		// Objective marker materials (drawn as decals): a blank one with a blank texture per marker type, large then small.
		inGame.objectiveMarkerMaterials = Enumerable.Range(0, 2 * Enum.GetValues(typeof(MarkerType)).Length).Select(_ => new Material((Shader)null) { mainTexture = new Texture2D(64, 64) }).ToArray();
		// The music players' channels: one silent source (a blank clip) per channel mode.
		var music = GameObject.Find("MusicLogic").transform;
		foreach (MusicChannel.ChannelMode m in Enum.GetValues(typeof(MusicChannel.ChannelMode)))
			Kit.Obj(m.ToString(), music, typeof(AudioSource), m == MusicChannel.ChannelMode.Stinger ? typeof(SoundContainer) : null).AddComponent<MusicChannel>().channelMode = m;
		var menuMusic = GameObject.Find("MenuMusicLogic").transform;
		for (var m = (MenuMusicChannel.ChannelMode)0; m < MenuMusicChannel.ChannelMode.COUNT; m++)
		{
			var ch = Kit.Obj(m.ToString(), menuMusic, typeof(AudioSource));
			ch.GetComponent<AudioSource>().clip = new AudioClip { name = m.ToString() };
			ch.AddComponent<MenuMusicChannel>().channelMode = m;
		}
	}

	// The main menu's screens, each opened and closed by its own code.
	static readonly string[] screens = { "MissionMenuUI", "GeneralPanelUI", "NewsMenuUI", "MissionExtrasUI", "CampaignMenuUI", "DiaryMenuUI", "SelectDLC",
		"ModsUI", "MultiplayerUI", "BonusMissionsUI", "LoadSaveUI2", "CreditsUI", "LayoutsUI", "MainMenuDebugUI", "SettingsUI" };

	// A screen's animated panels start in their closed state ("FadeOut"), as the scene's animators do, until the game opens them.
	static void Closed(Transform parent, string[] names)
	{
		foreach (var n in names)
			foreach (var a in parent.Find(n).GetComponentsInChildren<Animator>(true)) a.Play("FadeOut");
	}

	static void MainMenu()
	{
		var go = Kit.Obj("MainMenuUI", null, typeof(RectTransform), typeof(Canvas));
		var menu = go.AddComponent<MainMenuUI>();
		var p = menu.mainMenuPanel;
		Transform t = go.transform;
		GameObject Video(string name) => Kit.Obj(name, t, typeof(UnityEngine.Video.VideoPlayer), typeof(Animator));
		p.backgroundNeutral = Video("BackgroundNeutral"); p.backgroundGerman = Video("BackgroundGerman"); p.backgroundSoviet = Video("BackgroundSoviet");
		p.backgroundAllied = Video("BackgroundAllied"); p.backgroundBritish = Video("BackgroundBritish"); p.backgroundFinn = Video("BackgroundFinn");
		p.backgroundJapan = Video("BackgroundJapan");
		p.panel = Kit.Obj("Panel", t);
		var buttons = Kit.Child(p.panel, "Menu");
		for (int i = 0; i < 10; i++) Kit.Obj("Text", Kit.Obj("Button" + i, buttons.transform, T("MenuButtonUI"), typeof(UnityEngine.UI.Button)).transform, typeof(UnityEngine.UI.Text));
		p.buttonPanel = Kit.Obj("ButtonPanel", t, typeof(Animator));
		// The back and load buttons, their clicks wired as the scene wires them to MainMenuUI.Back and OpenLoadMenu.
		p.backButton = Kit.Obj("BackButton", t, typeof(MenuButton), typeof(UnityEngine.UI.Button));
		p.backButton.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(menu.Back);
		p.loadButton = Kit.Obj("LoadButton", t, typeof(MenuButton), typeof(UnityEngine.UI.Button));
		p.loadButton.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(menu.OpenLoadMenu);
		menu.mainMenuPanel = p;
		Kit.Fill(menu);
		Kit.Obj("Main Camera", null, typeof(Camera));
		foreach (var c in screens) Kit.Obj(c, t, typeof(Animator), typeof(CanvasGroup)).AddComponentNamed(c);
		MultiplayerScreens.Build(t.Find("MultiplayerUI").GetComponent<MultiplayerUI>());
		SettingsScreens.Build(t);
		SkirmishPage.Build(t.Find("MultiplayerUI").GetComponent<MultiplayerUI>());
		CampaignScreens.Build(menu);
		// The save list scrolls its "Grid".
		var saves = t.Find("LoadSaveUI2");
		var scroll = Kit.Obj("ScrollRect", saves, typeof(UnityEngine.UI.ScrollRect));
		Kit.Obj("Grid", scroll.transform);
		Kit.Set(saves.GetComponent<LoadSaveUI2>(), "scrollRectHelper", scroll.AddComponent<ScrollRectHelper>());
		MainMenuScreens.Build(menu);
	}

	static void Loading()
	{
		var go = Kit.Obj("LoadingUI", null, typeof(RectTransform), typeof(Canvas));
		Kit.Obj("Image", go.transform, typeof(UnityEngine.UI.Image));
		Kit.Obj("Loading", go.transform);
		Kit.Obj("AnyKey", go.transform, typeof(UnityEngine.UI.Text)).SetActive(false);
		Kit.Obj("Anim", go.transform);
		Kit.Obj("BarMid", go.transform);
		Kit.Obj("BarRight", go.transform);
		Kit.Fill(go.AddComponent<LoadingUI>());
		Kit.Obj("Main Camera", null, typeof(Camera));
	}

	static void Briefing()
	{
		var go = Kit.Obj("BriefingUI", null, typeof(RectTransform), typeof(Canvas));
		Kit.Child(go, "Panel/Movie", typeof(UnityEngine.Video.VideoPlayer), typeof(UnityEngine.UI.RawImage));
		Kit.Child(go, "Panel", typeof(Animator));
		foreach (var n in new[] { "StartMission", "Replay", "Back", "StartMissionController", "ReplayController", "BackController", "Loading", "Bar", "Background" })
			Kit.Obj(n, go.transform);
		Kit.Child(go, "Topbar/Text", typeof(UnityEngine.UI.Text));
		for (int i = 0; i < 6; i++)
		{
			var b = Kit.Obj("ObjectiveButton" + i, go.transform, typeof(UnityEngine.UI.Toggle));
			Kit.Obj("NumberText", b.transform, typeof(UnityEngine.UI.Text));
			Kit.Obj("Text", b.transform, typeof(UnityEngine.UI.Text));
		}
		CampaignScreens.Briefing(Kit.Add<BriefingUI>(go));
		Kit.Obj("Main Camera", null, typeof(Camera));
	}

	// A mission scene: the game logic, the mission's own class (named as the scene, or the script given) and the systems it finds.
	internal static void MissionScene(string name, string script = null)
	{
		var mission = all.FirstOrDefault(x => x.Name == (script ?? name) && typeof(Mission).IsAssignableFrom(x));
		if (mission == null) Debug.LogError("[host] the game has no Mission class " + name);
		else MissionContent.Placeholders(Root("Mission", mission.Name), name, all);
		MissionTestScene.Add(name);
		Root("GameLogic", "GameLogic", "VoiceSystem");
		Root("MissionHelper", "MissionHelper");
		// The camera rig: CameraControl on the root turns the camera's parent and reads the camera and listener below it.
		var rig = Root("CameraControl", "CameraControl", "GameInput");
		// The listener is an object of its own ("Listener", as the infantry's step sounds find it), which CameraControl places
		// between the focus point and the camera.
		var cam = Kit.Child(rig, "CameraTarget/Main Camera", typeof(Camera));
		Kit.Child(rig, "Listener", typeof(AudioListener));
		cam.tag = "MainCamera"; cam.AddComponentNamed("MainCamera"); cam.AddComponentNamed("KitePostProcessing");
		rig.GetComponent<CameraControl>().mainCamera = rig.GetComponent<CameraControl>().mainCamera3D = cam.GetComponent<Camera>();
		Root("Directional light", "Light", "Sunlight");
		foreach (var c in new[] { "TerrainManager", "VisibilitySystem", "LevelLimits", "WeatherControl", "DecalManager", "ClientFireManager", "FlockManager",
			"CommandQueue", "SkillSystem", "StatisticsSystem", "EffectSystem", "TrackMarkManager", "SoundPool", "UnitRangeFeedbackManager", "UIColorPalettes" })
			Root(c, c);
		MissionContent.Palettes(Object.FindObjectOfType<UIColorPalettes>());
		// The in-game UI the mission's scripts and events reach (InGameUI itself lives in the MetaGame scene).
		var inGame = Object.FindObjectOfType<InGameUI>();
		if (inGame && inGame.missionChatterPanel)
		{
			Kit.Child(inGame.missionChatterPanel, "Hero", typeof(UnityEngine.UI.Image));
			Kit.Child(inGame.missionChatterPanel, "Text", typeof(UnityEngine.UI.Text));
		}
		if (inGame && (inGame.cursors == null || inGame.cursors.Length == 0))
			inGame.cursors = inGame.cursorsPS4 = Enum.GetValues(typeof(InGameUI).GetNestedType("CursorState", System.Reflection.BindingFlags.NonPublic)).Cast<object>().Select(_ => new Texture2D(32, 32)).ToArray();
		var ui = Kit.Obj("InGameCanvas", null, typeof(RectTransform), typeof(Canvas));
		foreach (var c in new[] { "TutorialSystemUI", "ControlGroupUI", "InGameMenuUI", "InfoPanelUI", "IngameIntroUI", "MinimapHelpRequestUI", "PiePanelUI",
			"ResultsMenuUI", "SelectionBox", "SelectionCircle", "EventSystemUI", "CommandPanelPS4UI", "DPadPanelPS4UI", "SettingsUI", "InGameChatUI" })
		{
			var panel = c == "SettingsUI" ? Kit.Obj(c, ui.transform, typeof(Animator), typeof(CanvasGroup)) : Kit.Obj(c, ui.transform);
			Views(panel, PanelViews(c).ToArray());
			panel.AddComponentNamed(c);
			if (c == "InfoPanelUI") InfoPanel.Slots(panel);
		}
		var gameMenu = ui.GetComponentInChildren<InGameMenuUI>();
		gameMenu.panel = gameMenu.gameObject; // the menu is its own panel (CommonUI sends it ClientUpdate)
		gameMenu.backButton = Kit.Obj("BackButton", gameMenu.transform, typeof(MenuButton));
		SettingsScreens.Build(ui.transform);
		// The control group bar: a slot per group (ten, as ControlGroupUI cycles them), each with its backgrounds and icon;
		// a blank icon sprite per unit kind it tells apart.
		var groups = ui.GetComponentInChildren<ControlGroupUI>();
		groups.groups = Enumerable.Range(0, 10).Select(i => Kit.Obj("Group" + i, groups.transform)).ToArray();
		foreach (var g in groups.groups) Views(g, "Background", "BackgroundInactive", "Icon");
		groups.sprites = Kit.BlankSprites(11);
		groups.groupAnim = Kit.Obj("GroupAnim", groups.transform);
		Views(groups.groupAnim, "Image:Image,Animator");
		// The tutorial popup, with the Continue button the scene wires to TutorialSystemUI.ContinueButton.
		var tutorial = ui.GetComponentInChildren<TutorialSystemUI>();
		tutorial.tutorialPopup = Kit.Obj("TutorialPopup", tutorial.transform, typeof(Animator)).GetComponent<Animator>();
		Kit.Obj("Continue", tutorial.tutorialPopup.transform, typeof(UnityEngine.UI.Button)).GetComponent<UnityEngine.UI.Button>().onClick.AddListener(tutorial.ContinueButton);
		var results = ui.GetComponentInChildren<ResultsMenuUI>();
		UnityEngine.UI.Image Star(string n, int i) => Kit.Obj(n + i, results.transform, typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.UI.Image>();
		results.stars = Enumerable.Range(0, 3).Select(i => Star("Star", i).gameObject).ToArray();
		results.starsIngame = Enumerable.Range(0, 3).Select(i => Star("StarIngame", i)).ToArray();
		results.starsSilverIngame = Enumerable.Range(0, 3).Select(i => Star("StarSilverIngame", i)).ToArray();
		// The in-game star bar: its pieces in a bar inside a group, which ResultsMenuUI shows or hides.
		results.barMidIngame = Kit.Child(results.gameObject, "StarBarIngame/Bar/BarMidIngame", typeof(UnityEngine.UI.Image));
		results.barRightIngame = Kit.Child(results.gameObject, "StarBarIngame/Bar/BarRightIngame", typeof(UnityEngine.UI.Image));
		InGameScreens.Build(ui);
		var objectives = Kit.Obj("ObjectiveUI", null, typeof(RectTransform), typeof(AudioSource));
		Kit.Obj("Top", objectives.transform); Kit.Obj("Bottom", objectives.transform);
		objectives.AddComponentNamed("ObjectiveUI");
		var mini = Kit.Obj("MiniMap", null, typeof(RectTransform));
		var miniMap = mini.AddComponent<MiniMap>();
		miniMap.map = (RectTransform)Kit.Obj("Map", mini.transform, typeof(UnityEngine.UI.RawImage)).transform;
		miniMap.fow = (RectTransform)Kit.Obj("Fow", mini.transform, typeof(UnityEngine.UI.RawImage)).transform;
		Kit.Fill(miniMap);
		// The ground: a flat terrain centred on the origin (its data in the plainest form the stand-in keeps).
		var terrain = Kit.Obj("Terrain", null, typeof(Terrain), typeof(TerrainCollider));
		terrain.layer = LayerMask.NameToLayer("Terrain");
		terrain.GetComponent<Terrain>().terrainData = terrain.GetComponent<TerrainCollider>().terrainData = new TerrainData { heightmapResolution = 513, size = new Vector3(512, 100, 512) };
		terrain.transform.position = new Vector3(-256, 0, -256);
		Object.FindObjectOfType<WeatherControl>().weatherSetups.Add(new WeatherControl.WeatherSetup());
		Object.FindObjectOfType<LevelLimits>().limits = new[] { new LevelLimits.LevelRect { minX = -250, maxX = 250, minZ = -250, maxZ = 250 } };
	}

	// The children the in-game panels find by name (paths as their Start/ClientStart look them up).
	static System.Collections.Generic.IEnumerable<string> PanelViews(string panel)
	{
		if (panel == "InGameMenuUI")
			for (int i = 0; i < 6; i++) { yield return "Menu/Button" + i + ":MenuButtonUI,Button"; yield return "Menu/Button" + i + "/Text:Text"; }
		if (panel == "InGameMenuUI") yield return "BackgroundShadow";
		if (panel == "InfoPanelUI")
		{
			yield return "Panel:Image,Animator";
			foreach (var n in new[] { "Icon", "SingleElite", "SingleHeavyMG", "Crew", "EngineStatus/EngineStatusDamaged", "TrackStatus/TrackStatusDamaged",
				"GunStatus/GunStatusDamaged", "CrewStatus/CrewStatusDamaged", "Name:Text", "Purchase/Price/Text:Text", "Purchase/Personnel/Text:Text" })
				yield return "Panel/Single/" + n;
			foreach (var bar in Enum.GetNames(typeof(InfoPanelUI.BarType)))
				foreach (var n in new[] { "/Bar", "/Warning", "/Text:Text" }) yield return "Panel/Single/" + bar + n;
			yield return "Panel/Group/Tabs";
		}
		if (panel == "SettingsUI") yield return "BackgroundShadow";
		if (panel == "CommandPanelPS4UI")
			foreach (var n in new[] { "L2", "R2", "Triangle/Text:Text", "Square/Text:Text", "Circle/Text:Text", "Cross/Text:Text", "RS/Text:Text" }) yield return "Panel/" + n;
		if (panel == "DPadPanelPS4UI")
		{
			foreach (var n in new[] { "Stand", "Lay", "Offensive", "Defensive" }) yield return "Panel/" + n + "Button/DpadTip/Text:Text";
			foreach (var n in new[] { "Up", "Down", "Left", "Right" }) yield return "Panel/" + n + "Button";
		}
	}

	// Plain views by path "a/b/c": each object on the way is made if missing, with an Image; the last one gets the
	// components named after ':' instead, if any.
	static void Views(GameObject root, params string[] paths)
	{
		foreach (var p in paths)
		{
			var parts = p.Split(':');
			var names = parts[0].Split('/');
			var t = root.transform;
			for (int i = 0; i < names.Length; i++)
			{
				bool last = i == names.Length - 1;
				var comps = last && parts.Length > 1 ? parts[1].Split(',').Select(T).ToArray() : new[] { typeof(UnityEngine.UI.Image) };
				var next = t.Find(names[i]);
				if (!next) next = Kit.Obj(names[i], t, comps).transform;
				else if (last) foreach (var c in comps) if (c != null && !next.GetComponent(c)) Kit.Fill(next.gameObject.AddComponent(c));
				t = next;
			}
		}
	}

	static Component AddComponentNamed(this GameObject go, string type)
	{
		var t = T(type);
		return t == null ? null : Kit.Fill(go.AddComponent(t));
	}
}
