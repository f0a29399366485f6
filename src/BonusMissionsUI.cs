/*
 * Init marks the screen active, shows the panel and fades it in unless withoutFade is set. It
 * enables each mission button only when that mission's scene is in the asset bundles, then makes
 * the panel current and hands focus to the pad. ClientUpdate turns Escape or pad button 1 into
 * Back. SelectMission and Back both end in Close, which clears isActive, so later clicks and key
 * presses do nothing until Init runs again.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The bonus missions screen: a button per GameParams.bonusMissions entry, named after the
/// mission. Choosing one makes it the current mission and opens the mission menu; Back returns
/// to the main menu.
/// </summary>
public class BonusMissionsUI : MonoBehaviourSingleton<BonusMissionsUI>
{
	public GameObject panel;

	/// <summary>
	/// Gates SelectMission and Back, so a second click after Close is ignored.
	/// </summary>
	internal bool isActive;

	internal void Init(bool withoutFade)
	{
		isActive = true;
		if (panel)
		{
			panel.SetActive(true);
			Animator animator = panel.GetComponent<Animator>();
			if (animator && !withoutFade)
				animator.Play("FadeIn");
			foreach (Missions mission in GameParams.bonusMissions)
			{
				Transform button = panel.transform.Find(mission.ToString());
				// A mission with no child of that name is skipped, and so is a child without a
				// Button.
				Button b = button ? button.GetComponent<Button>() : null;
				if (b)
					b.interactable = AssetBundleManager.IsSceneAvailableInAssetBundles(mission.ToString());
			}
		}
		// Without a panel, the screen's own object becomes the current panel.
		MetaGameSingleton<CommonUI>.instance.currentPanel = panel ? panel : gameObject;
		UpdateControllerState();
	}

	internal void UpdateControllerState()
	{
		MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
	}

	public void SelectMission(int index)
	{
		// An index outside bonusMissions is ignored, e.g. 3 when there are 3 missions.
		if (!isActive || index < 0 || index >= GameParams.bonusMissions.Length)
			return;
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		MetaGameSingleton<MetaGame>.instance.currentMission = GameParams.bonusMissions[index];
		Close();
		MonoBehaviourSingleton<MissionMenuUI>.instance.SetActive(true);
	}

	public void Back()
	{
		if (!isActive)
			return;
		Close();
		MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
		MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainMenuButtons();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape) || MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up())
			Back();
	}

	void Close()
	{
		isActive = false;
		if (panel)
			panel.SetActive(false);
	}
}
