using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The campaign screen: one button per mission of the current campaign, named after the mission; the panel
/// fades in and out as the other menu panels do.
/// A mission opens once the one before it in the campaign has earned a star or a silver star;
/// choosing one makes it the current mission and opens the mission menu.
/// </summary>
public class CampaignMenuUI : MonoBehaviourSingleton<CampaignMenuUI>
{
	[Serializable]
	public class CampaignPanel
	{
		public GameObject panel;
		public Image selectedHero;
		public Text stars;
	}

	public CampaignPanel campaignPanel = new CampaignPanel();

	internal bool isActive;

	internal void SetAtive(bool state)
	{
		if (state)
			MetaGameSingleton<CommonUI>.instance.currentPanel = campaignPanel.panel;
		if (isActive == state)
			return;
		isActive = state;
		Animator animator = campaignPanel.panel ? campaignPanel.panel.GetComponent<Animator>() : null;
		if (animator)
			animator.Play(state ? "FadeIn" : "FadeOut");
		if (state)
			UpdateCampaignPanel();
	}

	internal void UpdateCampaignPanel()
	{
		PlayerProfile profile = MetaGameSingleton<PlayerProfile>.instance;
		Campaign campaign = MetaGameSingleton<MetaGame>.instance.currentCampagin;
		bool previousDone = true;
		foreach (Missions mission in Enum.GetValues(typeof(Missions)))
		{
			Transform button = campaignPanel.panel ? FindDeep(campaignPanel.panel.transform, mission.ToString()) : null;
			// The map shows the current campaign's missions only.
			if (button)
				button.gameObject.SetActive(MetaGame.GetMissionCampaign(mission) == campaign);
			if (MetaGame.GetMissionCampaign(mission) != campaign)
				continue;
			if (button)
			{
				Selectable selectable = button.GetComponent<Selectable>();
				if (selectable)
					selectable.interactable = previousDone;
			}
			int index = (int)mission;
			MissionProgress progress = index >= 0 && index < profile.missionProgress.Length ? profile.missionProgress[index] : null;
			previousDone = progress != null && (progress.star > 0 || progress.silverStar > 0);
		}
		if (campaignPanel.stars)
			campaignPanel.stars.text = profile.GetAvaliableStars() + "/" + profile.GetMaxStars();
	}

	/// <summary>
	/// A name that is no mission is ignored.
	/// </summary>
	internal void SelectMission(string missionName)
	{
		Missions mission;
		if (!Enum.TryParse(missionName, out mission))
			return;
		MetaGameSingleton<MetaGame>.instance.currentMission = mission;
		SetAtive(false);
		MonoBehaviourSingleton<MissionMenuUI>.instance.SelectMission(missionName);
	}

	/// <summary>
	/// Leaves the campaign screen for the main menu.
	/// </summary>
	public void Back()
	{
		SetAtive(false);
		if (MetaGameSingleton<CommonUI>.instance.currentPanel == campaignPanel.panel)
			MetaGameSingleton<CommonUI>.instance.currentPanel = null;
		MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenu);
	}

	internal void ClientUpdate()
	{
		if (isActive && (Input.GetKeyDown(KeyCode.Escape) || MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up()))
		{
			Back();
			MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		}
	}

	static Transform FindDeep(Transform root, string name)
	{
		foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
			if (child.name == name)
				return child;
		return null;
	}
}
