/*
 * Shows the mission intro card at match start. ClientStart fills the localized title and optional
 * date from the current mission and disables cursor updates. The "Start" animation runs once: at
 * once when no other player is connected, otherwise from the first ClientUpdate at game-logic
 * frame 6. ClientUpdate re-enables InGameUI updates when the animator leaves that state, and hides
 * the card once the current state has played through.
 */
using UnityEngine;
using UnityEngine.UI;

public class IngameIntroUI : MonoBehaviourSingleton<IngameIntroUI> {
	public GameObject panel;
	public Text title;
	public Text date;

	public Animator panelAnimator;

	bool animationStarted;

	internal bool isActive;

	int startingAnimState;

	Image backgroundImage;
	/// <summary>
	/// backgroundImage is only assigned in ClientStart.
	/// </summary>
	public float GetAlphaState () {
		return backgroundImage.color.a;
	}

	internal void ClientStart(){

		animationStarted = false;
		backgroundImage = this.GetComponent<Image> ();
		title.text = Localization.instance.GetLocalizedText (MetaGameSingleton<MetaGame>.instance.currentMission.ToString () + "_InGameTitle");
		string dateText = MetaGameSingleton<MetaGame>.instance.currentMission.ToString () + "_InGameDate";
		if (Localization.instance.ContainsKey (dateText)) {
			date.text = Localization.instance.GetLocalizedText (dateText);
		}
		else{
			date.text = "";
		}

		isActive = true;
		MetaGameSingleton<InGameUI>.instance.DisableCursorUpdate ();

		// Don't start the animation until we know if there is another player
		if (!Multiplayer.instance.IsAnotherPlayerConnected) {
			StartAnimation ();
		}
	}

	void StartAnimation() {
		if (animationStarted) {
			return;
		}
		animationStarted = true;

		gameObject.SetActive(true);

		panelAnimator.Play("Start");
		// Update(0f) applies the Play call now, so the state info read next is Start and its hash
		// can be recorded.
		panelAnimator.Update(0f);

		AnimatorStateInfo animState = panelAnimator.GetCurrentAnimatorStateInfo(0);
		startingAnimState = animState.fullPathHash;
	}

	internal void ClientUpdate(){

		if (!isActive) {
			return;
		}

		// Wait until another player is known
		if (Multiplayer.instance.IsAnotherPlayerConnected && MonoBehaviourSingleton<GameLogic>.instance.frameCount < 6) {
			return;
		}

		StartAnimation ();

		AnimatorStateInfo animState = panelAnimator.GetCurrentAnimatorStateInfo(0);

		// Leaving the recorded Start state is what gives control back to InGameUI updates.
		if( animState.fullPathHash != startingAnimState ){
			MetaGameSingleton<InGameUI>.instance.isUpdateDisabled = false;
		}

		// A normalizedTime above 1 means the current state has run one full length.
		if (animState.normalizedTime > 1.0f) {
			gameObject.SetActive(false);
			isActive = false;
		}
	}
}
