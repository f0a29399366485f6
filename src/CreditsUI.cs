/*
 * Shows and hides the credits panel through its FadeIn and FadeOut animations, and returns to the
 * main menu when the panel closes.
 */
using UnityEngine;

public class CreditsUI : MonoBehaviourSingleton<CreditsUI>
{
	public GameObject panel;
	public Animator animator;

	internal bool isActive = false;

	internal void ClientStart()
	{
	}

	internal void SetActive(bool state)
	{
		isActive = state;
		if (!isActive)
		{
            MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
            panel.GetComponent<Animator>().Play("FadeOut");
		}
		else
		{
			// Registering the panel as CommonUI's current panel comes before FadeIn, and Rebind
			// restarts the animator so the credits play from the beginning.
			MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
            panel.GetComponent<Animator>().Play("FadeIn");
			animator.Rebind();
		}
	}

	public void Close()
	{
		SetActive(false);
		MonoBehaviourSingleton<MainMenuUI>.instance.SelectSinglePlayer(false);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	internal void ClientUpdate()
	{

	}
}
