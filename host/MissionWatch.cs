// With --mission: once MetaGame has entered its first state, starts the mission through MetaGame's own loading, presses a key on
// the loading screen as the player would, and prints the mission's objectives as they change and how it ends.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Engine = UnityEngine.StandIn.Player;

sealed class MissionWatch
{
	readonly Missions mission;
	bool started;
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
			Console.WriteLine("[host] starting mission " + mission);
			Kit.Call(meta, "LoadMission", mission);
			return false;
		}
		if (MonoBehaviourSingleton<LoadingUI>.instance && Time.frameCount % 2 == 0) Engine.PressKey(KeyCode.Space);
		else Engine.ReleaseKey(KeyCode.Space);

		var m = MonoBehaviourSingleton<Mission>.instance;
		if (Time.frameCount % 120 == 0 && Environment.GetEnvironmentVariable("HM2DBG") != null) { var ui = MetaGameSingleton<InGameUI>.instance; var h = MonoBehaviourSingleton<MissionHelper>.instance; Console.WriteLine($"[dbg] f={Time.frameCount} t={Time.time} panel={Kit.Get(MetaGameSingleton<CommonUI>.instance,"currentPanel")} popup={Kit.Get(MonoBehaviourSingleton<TutorialSystemUI>.instance,"isPopupActive")} pre={Kit.Get(ui,"preDelay")} chat={Kit.Get(ui,"missionChatterTimer")} q={(h? Kit.Get(h,"missionChatter") : null)} sec={(m? Kit.Get(m,"missionTimerSec"):null)} dis={Kit.Get(ui,"isUpdateDisabled")} loading={(bool)MonoBehaviourSingleton<LoadingUI>.instance} init={Kit.Get(ui,"initialized")} en={ui.enabled} act={ui.gameObject.activeInHierarchy}/{ui.gameObject.activeSelf}/{ui.transform.parent}"); }
		if (m)
			foreach (ObjectiveLogic logic in m.objectives)
			{
				var o = logic?.objective;
				if (o == null) continue;
				string now = Kit.Get(o, "state") + ": " + Kit.Get(o, "text");
				if (!seen.TryGetValue(o, out string was) || was != now) { seen[o] = now; Console.WriteLine("[objective] " + now); }
			}
		var state = Kit.Get(meta, "gameState").ToString();
		if (state == "Victory" || state == "Defeat")
		{
			Console.WriteLine("[host] mission " + mission + " ended: " + state);
			return true;
		}
		return false;
	}
}
