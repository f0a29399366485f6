using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;

namespace Tests
{
	// A skirmish as the user starts it: the main menu's SKIRMISH entry opens MultiplayerUI's page, the page sets up
	// the lobby, START loads the map (the host's placeholder skirmish map) and the game sets up its players.
	public class SkirmishStartTests : IDisposable
	{
		public void Dispose() { Engine.Reset(); }

		// The game started as the host starts it, stepped (in real time, as the server keeps time by the clock) until the condition holds.
		static bool Until(Func<bool> done, double seconds = 60)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (clock.Elapsed.TotalSeconds < seconds)
			{
				System.Threading.Thread.Sleep(16);
				if (MonoBehaviourSingleton<LoadingUI>.instance && Time.frameCount % 2 == 0) Engine.PressKey(KeyCode.Space);
				else Engine.ReleaseKey(KeyCode.Space);
				Engine.Step(1f / 60f);
				if (done()) return true;
			}
			return false;
		}

		static MultiplayerUI OpenSkirmishPage()
		{
			StartTests.StartGame(System.IO.Directory.CreateTempSubdirectory("game-skirmish-").FullName);
			Engine.LoadScene(MetaGame.titleScene);
			Assert.True(Until(() => Object.FindObjectOfType<MainMenuUI>() && (bool)Kit.Get(MainMenuUI.instance, "initialized") && (int)Kit.Get(MainMenuUI.instance, "startInputDelay") <= 0), "no main menu");
			// The first start opens the campaign menu: back to the top menu, then its SKIRMISH entry.
			MainMenuUI.instance.Back();
			Engine.Step(1f / 60f);
			var skirmish = MainMenuUI.instance.GetComponentsInChildren<MenuButtonUI>().First(b => b.GetComponentInChildren<Text>().text == "SKIRMISH");
			skirmish.GetComponent<Button>().onClick.Invoke();
			Engine.Step(1f / 60f);
			return MultiplayerUI.instance;
		}

		static Dropdown Field(MultiplayerUI ui, string path) => ui.skirmishPage.transform.Find(path).GetComponent<Dropdown>();

		static void Choose(Dropdown d, string label) => d.value = d.options.FindIndex(o => o.text == label);

		[Fact]
		public void SkirmishPageSetsUpTheLobbyAndStartLoadsTheMapWithTheComputerPlayers()
		{
			var ui = OpenSkirmishPage();
			Assert.True(ui.skirmishPage.activeInHierarchy);
			Choose(Field(ui, "Map"), "MP02");
			Choose(Field(ui, "Slot2/State"), "ComputerHard");
			ui.skirmishPage.transform.Find("Start").GetComponent<Button>().onClick.Invoke();

			var lobby = Multiplayer.instance.lobbySettings;
			Assert.Equal(Missions.MP02, lobby.mission);
			Assert.True(Until(() => MonoBehaviourSingleton<GameLogic>.instance && MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded && MonoBehaviourSingleton<GameLogic>.instance.frameCount > 10), "the map did not start");
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			Assert.Equal("MP02", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
			// MP02 has four slots for domination: the user, the hard computer on the other team, two taking no part.
			Assert.Equal(new[] { MultiplayerLobby.SlotState.Human, MultiplayerLobby.SlotState.ComputerHard, MultiplayerLobby.SlotState.Open, MultiplayerLobby.SlotState.Open, MultiplayerLobby.SlotState.Disabled }, lobby.slots.Take(5).Select(s => s.state));
			Assert.Equal(GameType.Normal, lobby.gameType);
			Assert.Equal(new[] { Player.ControlType.Human, Player.ControlType.Computer, Player.ControlType.Neutral }, logic.players.Take(3).Select(p => p.control));
			Assert.All(logic.players.Skip(2), p => Assert.Equal(Player.ControlType.Neutral, p.control));
			var computer = logic.players[1];
			Assert.Equal((TeamId.Team2, Player.AIStrength.Hard), (computer.team, computer.aiStrength));
			Assert.IsType<NormalSkirmishAI>(computer.SkirmishAI);
			Assert.NotNull(computer.DominationAIBehaviour);
			Assert.Null(logic.players[0].SkirmishAI);
			// Each player's general's starting units stand at its start point.
			foreach (var p in logic.players.Take(2))
			{
				var start = logic.GetLocation("L_p" + ((int)p.ident + 1) + "_Starter").position;
				var own = logic.activeServerUnits.Where(u => u.state.player == p.ident).ToList();
				Assert.Equal(4, own.Count);
				Assert.All(own, u => Assert.True((u.ServerPosition - start).magnitude < 20f));
			}

			// Leaving the match (the in-game menu's EXITMATCH, confirmed) reopens the skirmish page on the same lobby.
			MetaGameSingleton<InGameUI>.instance.ReturnToMainMenuButtonEvent();
			Assert.True(Until(() => MultiplayerUI.instance && MultiplayerUI.instance.isActive && MultiplayerUI.instance.skirmishPage.activeInHierarchy), "the skirmish page did not reopen");
			Assert.Equal("MP02", Field(MultiplayerUI.instance, "Map").captionText.text);
			Assert.Equal("ComputerHard", Field(MultiplayerUI.instance, "Slot2/State").captionText.text);
		}

		[Fact]
		public void ComputerTakesAFlagBuysWithThePrestigeAndATrainDeliversToItsGroup()
		{
			OpenSkirmishPage().skirmishPage.transform.Find("Start").GetComponent<Button>().onClick.Invoke();
			Assert.True(Until(() => MonoBehaviourSingleton<GameLogic>.instance && MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded), "the map did not start");
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			logic.gameSpeed = 4; // as the skirmish auto test runs the server
			var computer = logic.players[1];
			var ai = Assert.IsType<NormalSkirmishAI>(computer.SkirmishAI);
			var station = logic.activeServerUnits.Single(u => u.name == "Station_East");

			// The computer's main group goes for the nearest flag, takes it, and the flag pays its team prestige.
			Assert.True(Until(() => ai.NumOfOwnedRealFlags > 0 && computer.prestige > 0, 90), "the computer took no flag");
			var flag = logic.activeServerUnits.First(u => u.name.StartsWith("Flag_") && u.state.player == computer.ident);
			Assert.Equal(1f, flag.state.captureState);
			// With the station taken too, it buys a truck of riflemen for its main group, paid from that prestige.
			Assert.True(Until(() => ai.buyingPreferenceInfos[computer].purchases > 0, 90), "the computer bought nothing");
			Assert.Equal(PlayerId.Player2, station.state.player);
			// A train brings it from the map's edge along the station's in-route, the truck on a flat car.
			var train = logic.activeServerUnits.First(u => u.prototype == MultiplayerPrototype.instance.trainSetup.locomotive);
			var truck = logic.activeServerUnits.First(u => u.prototype.name == "Truck");
			Assert.Equal("Conflat", truck.ownerUnit?.prototype.name);
			Assert.True((train.ServerPosition - station.ServerPosition).magnitude > 100f);
			// At the station the train unloads it; it joins the computer's main group with its driver and three riflemen aboard.
			var main = ai.TryGetMainGroupInfoOfPlayer(computer).unitGroup;
			Assert.True(Until(() => truck.ownerUnit == null && truck.unitGroup == main, 90), "the truck was not delivered");
			Assert.True((truck.ServerPosition - station.ServerPosition).magnitude < 40f);
			Assert.Equal(Enumerable.Repeat("Rifleman", 4), truck.crewManager.units.Select(u => u.prototype.name));
			// The train leaves by the out-route and is gone.
			Assert.True(Until(() => train.isDestroyed, 60), "the train did not leave");
		}

		// A click on a command panel button as the event system sends it.
		static void Click(string button)
		{
			var toggle = MetaGameSingleton<InGameUI>.instance.commandPanel.transform.Find(button);
			Assert.True(Until(() => toggle.gameObject.activeInHierarchy, 5), button + " is not shown");
			foreach (var h in toggle.GetComponents<UnityEngine.EventSystems.IPointerClickHandler>()) h.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
		}

		[Fact]
		public void UserBuysTrucksAtTheStationFromThePurchasePanel()
		{
			OpenSkirmishPage().skirmishPage.transform.Find("Start").GetComponent<Button>().onClick.Invoke();
			Assert.True(Until(() => MonoBehaviourSingleton<GameLogic>.instance && MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded), "the map did not start");
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			logic.gameSpeed = 4;
			Assert.True(Until(() => logic.frameCount > logic.endCountDownFrame), "the start countdown did not end");
			var user = logic.players[0];
			var station = logic.activeServerUnits.Single(u => u.name == "Station_West");
			var order = station.state.preparedOrderByPlayer[(int)user.ident];
			int Trucks() => logic.activeServerUnits.Count(u => u.state.player == user.ident && u.prototype.name == "Truck");
			// The user's riflemen have taken the station, and the flags have paid 100 prestige.
			station.state.player = user.ident;
			station.state.captureState = 1f;
			user.prestige = 100;

			// A click on the station selects it, and the command panel becomes its purchase panel: the general's truck at 10.
			var client = logic.activeClientUnits.Single(u => u.name == "Station_West");
			Engine.SetMousePosition(new Vector3(Screen.width / 2, Screen.height / 2)); // off the screen's edges, where the camera would scroll
			MonoBehaviourSingleton<CameraControl>.instance.TeleportTo(station.ServerPosition);
			Until(() => false, 0.3);
			var at = CameraControl.main.WorldToScreenPoint(client.transform.position);
			Engine.SetMousePosition(new Vector3(at.x, at.y));
			Until(() => false, 0.2);
			Engine.PressKey(KeyCode.Mouse0);
			Engine.Step(1f / 60f);
			Engine.ReleaseKey(KeyCode.Mouse0);
			Assert.True(Until(() => client.isSelected && MetaGameSingleton<InGameUI>.instance.commandPanel.transform.Find("Button00").gameObject.activeSelf, 5), "the station's purchase panel did not open");
			Assert.Equal("10", MetaGameSingleton<InGameUI>.instance.commandPanel.transform.Find("Button00/PriceBack/PriceText").GetComponent<Text>().text);

			// Each click puts a truck in the station's order and pays for it; a train holds four, so the fifth is refused.
			for (int i = 0; i < 5; i++) Click("Button00");
			Assert.True(Until(() => order.items.Count == 4 && user.prestige == 60, 5), "the order holds " + order.items.Count + ", prestige " + user.prestige);
			Until(() => false, 0.5);
			Assert.Equal((4, 60), (order.items.Count, user.prestige));

			// Cancel empties the order and gives its prestige back.
			Click("Button13");
			Assert.True(Until(() => order.items.Count == 0 && user.prestige == 100, 5), "the order was not cancelled");

			// Confirm sends the order to the station: two trucks for the user, paid for already.
			Click("Button00");
			Click("Button00");
			Assert.True(Until(() => order.items.Count == 2, 5), "the order holds " + order.items.Count);
			Assert.Equal(0, Trucks());
			Click("Button14");
			Assert.True(Until(() => Trucks() == 2, 5), "the order was not bought");
			Assert.Equal((0, 80), (order.items.Count, user.prestige));

			// Short of prestige, a click buys nothing.
			user.prestige = 5;
			Click("Button00");
			Until(() => false, 0.5);
			Assert.Equal((0, 5), (order.items.Count, user.prestige));
		}

		[Fact]
		public void ClassicMatchEndsByTheDefeatTimerAndReplayStartsTheMapAgain()
		{
			var ui = OpenSkirmishPage();
			Choose(Field(ui, "GameType"), "Classic");
			Choose(Field(ui, "DefeatTime"), "1 min");
			ui.skirmishPage.transform.Find("Start").GetComponent<Button>().onClick.Invoke();
			Assert.True(Until(() => MonoBehaviourSingleton<GameLogic>.instance && MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded), "the map did not start");
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			logic.gameSpeed = 4;
			var results = MonoBehaviourSingleton<ResultsMenuUI>.instance;
			Assert.True(Until(() => results.isActive, 120), "the match did not end");
			// The computer took a zeppelin; the user's team held none for the minute, so it lost.
			Assert.Equal(MetaGame.GameState.Defeat, MetaGame.instance.gameState);
			Assert.Equal("Defeat!", results.title.text);
			var shown = results.slots.Where(s => s.activeSelf).Select(s => s.transform.Find("Name").GetComponent<Text>().text + " " + s.transform.Find("Doctrine").GetComponent<Text>().text);
			Assert.Equal(new[] { "Human Infantry", "ComputerNormal Infantry" }, shown);

			// REPLAY plays the same map again against the same computer, with a new seed.
			int seed = Multiplayer.instance.lobbySettings.seed;
			results.replayButton.GetComponent<Button>().onClick.Invoke();
			Assert.True(Until(() => MonoBehaviourSingleton<GameLogic>.instance && MonoBehaviourSingleton<GameLogic>.instance != logic && MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded), "the map did not start again");
			Assert.Equal(Missions.MP01, MetaGame.instance.currentMission);
			Assert.NotEqual(seed, Multiplayer.instance.lobbySettings.seed);
			Assert.IsType<ClassicSkirmishAI>(MonoBehaviourSingleton<GameLogic>.instance.players[1].SkirmishAI);
		}
	}
}
