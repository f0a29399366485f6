// With --mission: once MetaGame has entered its first state, starts the mission through MetaGame's own loading, presses a key on
// the loading screen as the player would, and prints the mission's objectives as they change and how it ends (the run then
// ends once no typed command is left).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Engine = UnityEngine.StandIn.Player;

sealed class MissionWatch
{
	readonly Missions mission;
	bool started, ended;
	int popupFrames;
	readonly Dictionary<object, string> seen = new Dictionary<object, string>();

	public MissionWatch(Missions mission) { this.mission = mission; }

	// Called after each frame; true once the mission has ended.
	public bool Frame()
	{
		var meta = MetaGameSingleton<MetaGame>.instance;
		if (!meta) return false;
		if (!started)
		{
			if (Kit.Get(meta, "gameState").ToString() == "None") return false;
			started = true;
			// An addon's missions start only if the profile can play that addon, as the main menu gates them.
			int pack = (int)typeof(MetaGame).GetMethod("GetMissionCampaignPack", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { mission });
			var profile = MetaGameSingleton<PlayerProfile>.instance;
			Kit.Call(profile, "UpdateAddonAvailability");
			var addon = Kit.Call(profile, "GetAddonState", pack).ToString();
			if (addon != "Playable")
			{
				Console.WriteLine("[host] mission " + mission + " is in " + (CampaignPack)pack + ", which this profile cannot play (" + addon + "): not started");
				return true;
			}
			Console.WriteLine("[host] starting mission " + mission);
			Kit.Call(meta, "LoadMission", mission);
			return false;
		}
		if (MonoBehaviourSingleton<LoadingUI>.instance && Time.frameCount % 2 == 0) Engine.PressKey(KeyCode.Space);
		else Engine.ReleaseKey(KeyCode.Space);

		// A tutorial popup pauses the game until the player presses its Continue button: pressed a few frames after it shows.
		var tutorial = MonoBehaviourSingleton<TutorialSystemUI>.instance;
		if (tutorial && (bool)Kit.Get(tutorial, "isPopupActive") && (GameObject)Kit.Get(MetaGameSingleton<CommonUI>.instance, "currentPanel") == tutorial.tutorialPopup.gameObject)
		{
			if (popupFrames++ == 10) { Console.WriteLine("[host] tutorial popup " + tutorial.tutorialPopupText.text + ": pressing Continue"); tutorial.tutorialPopup.transform.Find("Continue").GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); }
		}
		else popupFrames = 0;
		var m = MonoBehaviourSingleton<Mission>.instance;
		if (m)
			// (The server thread adds and removes objectives as the frames run: a copy is read.)
			foreach (ObjectiveLogic logic in m.objectives.ToArray())
			{
				var o = logic?.objective;
				if (o == null) continue;
				string now = Kit.Get(o, "state") + ": " + Kit.Get(o, "text");
				if (!seen.TryGetValue(o, out string was) || was != now) { seen[o] = now; Console.WriteLine("[objective] " + now); }
			}
		var state = Kit.Get(meta, "gameState").ToString();
		if (!ended && (state == "Victory" || state == "Defeat"))
		{
			ended = true;
			Console.WriteLine("[host] mission " + mission + " ended: " + state);
		}
		// Once it has ended, the run goes on while typed commands are left (the results screen, its Continue).
		return ended && Commands.Done;
	}
}
