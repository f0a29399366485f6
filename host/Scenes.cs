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
		Engine.RegisterScene(MetaGame.mainMenuScene, Kit.Scene(MainMenu));
		Engine.RegisterScene(MetaGame.loadingScene, Kit.Scene(Loading));
		Engine.RegisterScene(MetaGame.briefingScene, Kit.Scene(Briefing));
		foreach (Missions m in Enum.GetValues(typeof(Missions)))
			if (m != Missions.NONE) { var name = m.ToString(); Engine.RegisterScene(name, Kit.Scene(() => MissionScene(name))); }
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
	}

	// Lives across scene loads: the state machine and what the menus and missions share.
	static void Meta()
	{
		Root("MetaGame", "MetaGame");
		Root("EventSystem", "EventSystem");
		Root("CommonUI", "CommonUI", "Canvas");
		foreach (var c in new[] { "Multiplayer", "Controller", "Localization", "MessageBoxUI", "InGameUI", "MusicLogic", "MenuMusicLogic",
			"AutoTestSystem", "AchievementSystem", "AchievementUI", "LeaderboardUI" })
			Root(c, c);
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
		for (int i = 0; i < 10; i++) Kit.Obj("Button" + i, buttons.transform, T("MenuButtonUI"), typeof(UnityEngine.UI.Button));
		p.buttonPanel = Kit.Obj("ButtonPanel", t, typeof(Animator));
		p.backButton = Kit.Obj("BackButton", t, typeof(MenuButton));
		p.loadButton = Kit.Obj("LoadButton", t, typeof(MenuButton));
		menu.mainMenuPanel = p;
		Kit.Fill(menu);
		Kit.Obj("Main Camera", null, typeof(Camera));
		foreach (var c in new[] { "MissionMenuUI", "GeneralPanelUI", "NewsMenuUI", "MissionExtrasUI", "CampaignMenuUI", "DiaryMenuUI", "SelectDLC",
			"ModsUI", "MultiplayerUI", "BonusMissionsUI", "LoadSaveUI2", "CreditsUI", "LayoutsUI", "MainMenuDebugUI", "SettingsUI" })
			Kit.Obj(c, t, typeof(Animator), typeof(CanvasGroup)).AddComponentNamed(c);
		var extras = t.Find("MissionExtrasUI").GetComponent(T("MissionExtrasUI") ?? typeof(Transform));
		Kit.Set(extras, "panel", Kit.Child(extras.gameObject, "Panel/Movie", typeof(UnityEngine.UI.RawImage), typeof(UnityEngine.Video.VideoPlayer)).transform.parent.gameObject);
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
		Kit.Fill(go.AddComponent<BriefingUI>());
		Kit.Obj("Main Camera", null, typeof(Camera));
	}

	// A mission scene: the game logic, the mission's own class (named as the scene) and the systems it finds.
	static void MissionScene(string name)
	{
		var mission = all.FirstOrDefault(x => x.Name == name && typeof(Mission).IsAssignableFrom(x));
		if (mission == null) Debug.LogError("[host] the game has no Mission class " + name);
		else Root("Mission", mission.Name);
		Root("GameLogic", "GameLogic", "VoiceSystem");
		Root("MissionHelper", "MissionHelper");
		Root("Main Camera", "Camera", "MainCamera", "CameraControl", "GameInput");
		Root("Directional light", "Light", "Sunlight");
		foreach (var c in new[] { "TerrainManager", "VisibilitySystem", "LevelLimits", "WeatherControl", "DecalManager", "ClientFireManager", "FlockManager",
			"CommandQueue", "SkillSystem", "EffectSystem", "TrackMarkManager", "SoundPool", "ObjectiveUI" })
			Root(c, c);
	}

	static Component AddComponentNamed(this GameObject go, string type)
	{
		var t = T(type);
		return t == null ? null : Kit.Fill(go.AddComponent(t));
	}
}
