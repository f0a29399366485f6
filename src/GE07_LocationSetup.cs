/*
 * Stores the mission as GE07 when the mission starts and sets the briefing camera to fixed values.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using LOC = GE07LocalizedStrings;

public class GE07_LocationSetup : Mission.LocationSetup
{
	private GE07 m;
	public override void OnMissionStart()
	{
		m = MonoBehaviourSingleton<Mission>.instance as GE07;
		GameLogic.instance.SetBriefingCamera(290f, 20f, 0.63f, 0.65f, -500f);
	}
}
