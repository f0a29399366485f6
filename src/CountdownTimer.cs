/*
 * Runs a match-start countdown by advancing its own enumerator from Update, and only while a
 * GameLogic instance exists. BeginCountDown stores the panel and creates the routine. The routine
 * waits until InGameUI stops blocking updates, then shows the panel. Each frame it rewrites a
 * "00:SS" label from the frames left before GameLogic.endCountDownFrame. When that frame is
 * reached it starts the fade-out, sets GameLogic.countDownProecessEnded and removes this
 * component.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class CountdownTimer : MonoBehaviour
{
	internal bool canStartCountDownMessageSent = false;
	internal bool isActive = false;

	GameObject countDownPanel;
	float	countdownTime;

	void Update()
	{
		if( null == MonoBehaviourSingleton<GameLogic>.instance) return;

		// The enumerator is stepped by hand here, so setting countDownRoutine to null is what
		// halts it.
		if (countDownRoutine != null)
			countDownRoutine.MoveNext();
	}

	IEnumerator countDownRoutine;

	/// <summary>
	/// Resetting CanStartFadeOut first keeps the panel from fading out at once when it is reused
	/// after an earlier countdown.
	/// </summary>
	public void BeginCountDown(GameObject countDownPanel)
	{
        countDownPanel.GetComponent<Animator>().SetBool("CanStartFadeOut", false);

		this.countDownPanel = countDownPanel;

		countDownRoutine = CountDownRoutine();
	}

	internal void StopCountDownRoutine()
	{
        if (countDownRoutine != null) StopCoroutine(countDownRoutine);
		countDownRoutine = null;
	}
    
	IEnumerator CountDownRoutine()
	{
		// If either singleton is missing, the routine ends before the panel is shown, and
		// EndCountdown never runs, so countDownProecessEnded is left unset.
		if (false == MonoBehaviourSingleton<IngameIntroUI>.instance || MultiplayerPrototype.instance == null) yield break;

		// Wait until the game isn't disabled
        while ( MetaGameSingleton<InGameUI>.instance.isUpdateDisabled) yield return null;

		// Start countdown.
		BeginCountdown();

		// The loop also exits when MultiplayerPrototype is destroyed, and EndCountdown still runs
		// in that case.
		while (MonoBehaviourSingleton<GameLogic>.instance.frameCount < MonoBehaviourSingleton<GameLogic>.instance.endCountDownFrame && MultiplayerPrototype.instance)
		{
			CountdownProgressRefresh();
			yield return null;
		}

		EndCountdown();
	}

	/// <summary>
	/// Returns true when the player list is null; otherwise it returns true only if every player's
	/// connectionState is Disconnected.
	/// </summary>
	bool IsAllReady()
	{
		if (Multiplayer.instance.networkHumanPlayers == null) return true;

		var ret = true;
		foreach (var player in Multiplayer.instance.networkHumanPlayers)
		{
			if (player.connectionState != NetworkHumanPlayer.ConnectionState.Disconnected)
			{
				ret = false;
			}
		}
		return ret;
	}

	internal void BeginCountdown()
	{
		isActive = true;
		countDownPanel.SetActive(true);
	}

	void CountdownProgressRefresh()
	{
		var frameSpan = MonoBehaviourSingleton<GameLogic>.instance.endCountDownFrame - MonoBehaviourSingleton<GameLogic>.instance.frameCount;
		// Frames are scaled by 0.05 and clamped to [0, secondsInStartTime]. For example, 99 frames
		// left gives 4.95, which the int cast on the label turns into "00:04".
		var tickSpan = frameSpan * 0.05f;
		countdownTime = Mathf.Clamp(tickSpan, 0f, MultiplayerPrototype.instance.secondsInStartTime);

		var text = countDownPanel.GetComponentInChildren<Text>();
        var beginMatch = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("MatchBeginsIn");
		text.text = beginMatch + "\n" + string.Format("00:{0:D2}", (int)countdownTime);
	}

	void EndCountdown()
	{
		isActive = false;
        
        countDownPanel.GetComponent<Animator>().SetBool("CanStartFadeOut", true);
        MonoBehaviourSingleton<GameLogic>.instance.countDownProecessEnded = true;

		// Only this component is destroyed; the GameObject and the panel stay.
		if( gameObject ) Destroy(gameObject.GetComponent<CountdownTimer>());
	}
}
