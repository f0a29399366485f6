using UnityEngine;

/// <summary>
/// The multiplayer and skirmish screen. Init opens it on a page (map choice, lobby or quick match)
/// for a kind of game (skirmish, LAN or internet); while open it is the current panel, and Back
/// closes it and returns to the main menu.
/// </summary>
public class MultiplayerUI : MonoBehaviourSingleton<MultiplayerUI>
{
	public GameObject panel;

	internal bool isActive;
	internal MPUIState state;
	internal MPUIType uiType;

	internal void Init(MPUIState state, MPUIType uiType, bool withoutFade)
	{
		this.state = state;
		this.uiType = uiType;
		isActive = true;
		if (panel)
		{
			panel.SetActive(true);
			Animator animator = panel.GetComponent<Animator>();
			if (animator && !withoutFade)
				animator.Play("FadeIn");
		}
		MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
		UpdateControllerState();
	}

	internal void UpdateControllerState()
	{
		MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
	}

	public void Back()
	{
		if (!isActive)
			return;
		isActive = false;
		if (panel)
			panel.SetActive(false);
		MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape) || MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up())
			Back();
	}
}
