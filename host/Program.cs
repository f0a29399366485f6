// The start: does Unity's part and no more. Registers the scene builders, loads the first scene and steps
// frames in real time (the game's server keeps time by the wall clock) until the game quits or a frame limit.
// Options: --mission NAME (a Missions name, loaded through MetaGame as the menu's choice does), --frames N, --debug-menu (the
// MetaGame scene's debugMainMenuEnabled switch on, as a development build is set up). Typed commands: see Commands.
using System;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;
using Engine = UnityEngine.StandIn.Player;

static class Program
{
	static int Main(string[] args)
	{
		int frames = -1;
		Missions? mission = null;
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "--frames" && i + 1 < args.Length && int.TryParse(args[++i], out int n)) frames = n;
			else if (args[i] == "--debug-menu") Scenes.debugMenu = true;
			else if (args[i] == "--mission" && i + 1 < args.Length && Enum.TryParse(args[++i], out Missions m) && Enum.IsDefined(typeof(Missions), m)) mission = m;
			else { Console.Error.WriteLine("usage: host [--mission NAME] [--frames N] [--debug-menu]   (NAME: a Missions name, e.g. GE01)"); return 2; }
		}

		Kit.Install();
		Scenes.Register();
		var watch = mission.HasValue ? new MissionWatch(mission.Value) : null;
		Engine.LoadScene(MetaGame.titleScene);
		Commands.Start();

		var clock = Stopwatch.StartNew();
		double last = 0;
		for (int frame = 0; frames < 0 || frame < frames; frame++)
		{
			double now = clock.Elapsed.TotalSeconds;
			if (now - last < 1 / 60.0) { System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1 / 60.0 - (now - last))); now = clock.Elapsed.TotalSeconds; }
			Commands.Frame();
			Engine.Step((float)(now - last));
			last = now;
			if (watch == null) ShowMenu();
			if (Engine.QuitRequested || (watch != null && watch.Frame())) break;
		}
		if (!Engine.QuitRequested) Engine.Quit();
		return 0;
	}

	// Reading the view: once the main menu has labelled its entries, and whenever they change, the labels of its shown buttons.
	static string shownMenu = "";
	static void ShowMenu()
	{
		var menu = Object.FindObjectOfType<MainMenuUI>();
		if (menu == null) return;
		var labels = new System.Collections.Generic.List<string>();
		foreach (var b in menu.GetComponentsInChildren<MenuButtonUI>())
		{
			var text = b.GetComponentInChildren<UnityEngine.UI.Text>();
			if (text != null && text.text != "") labels.Add(text.text);
		}
		string shown = string.Join(" | ", labels);
		if (shown == "" || shown == shownMenu) return;
		shownMenu = shown;
		Console.WriteLine("[host] main menu: " + shown);
	}
}
