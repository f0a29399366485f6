/*
 * Shows the diary page for the current mission and reads its four text blocks aloud one after
 * another. SetActive fills the date, the blocks and the sketch from localization keys built from
 * the mission id, and queues each block key as a voice clip name. ClientUpdate counts down a timer
 * and starts the next queued clip once it reaches zero. Next closes the diary and opens the
 * campaign or mission menu.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DiaryMenuUI : MonoBehaviourSingleton<DiaryMenuUI>
{
	Queue<string> voiceQueue = new Queue<string>();

	public GameObject panel;
	public Text date;
	public Text block1;
	public Text block2;
	public Text block3;
	public Text block4;
	public Image mood;
	public AudioSource source;

	internal bool isActive = false;

	float diaryVoiceTimer = 0f;

	internal void ClientStart()
	{

	}

	internal void SetActive(bool state)
	{
		isActive = state;
		if (!isActive)
		{
			panel.GetComponent<Animator>().Play("FadeOut");
		}
		else
		{
			// Resetting the timer and queue drops any narration left from an earlier showing
			// before new keys are queued.
			diaryVoiceTimer = 0f;
			voiceQueue.Clear();

			MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
			MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);
			panel.GetComponent<Animator>().Play("FadeIn");

			var loc = MonoBehaviourSingleton<Localization>.instance;

            var missionId = MetaGameSingleton<MetaGame>.instance.currentMission.ToString();
			date.text = loc.GetLocalizedText(missionId + "_InGameDate");

			string id;

			id = missionId + "_Block01_Desc";
			block1.text = loc.GetLocalizedText(id);
			voiceQueue.Enqueue(id);

			var stars = MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar();
			// When showDiary is set, lastEarnedStar is used instead of GetEarnedStar. A value of 0
			// selects "one_star", 1 selects "two_stars", and any other value selects
			// "three_stars". For example, GE01 with 1 star gives "GE01_Block02_two_stars_Desc".
			if (MetaGameSingleton<MetaGame>.instance.showDiary) stars = MetaGameSingleton<PlayerProfile>.instance.lastEarnedStar;
			if (stars == 0)
			{
				id = missionId + "_Block02_one_star_Desc";
			}
			else if (stars == 1)
			{
				id = missionId + "_Block02_two_stars_Desc";
			}
			else
			{
				id = missionId + "_Block02_three_stars_Desc";
			}
			block2.text = loc.GetLocalizedText(id);
			voiceQueue.Enqueue(id);

			// missionProgress is indexed by the mission enum's integer value.
			var progress = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission];
			var bestGeneral = progress.bestGeneral;
			if (MetaGameSingleton<MetaGame>.instance.showDiary) bestGeneral = MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral();
			id = missionId + "_Block03_" + bestGeneral + "_Desc";
			block3.text = loc.GetLocalizedText(id);
			voiceQueue.Enqueue(id);

			id = missionId + "_Block04_Desc";
			block4.text = loc.GetLocalizedText(id);
			voiceQueue.Enqueue(id);

			mood.sprite = Resources.Load<Sprite>("UI/MainMenuUI/DiaryMenu/" + missionId + "_sketch");
        }
	}

	void PlayDiaryVoice()
	{
		var clipName = voiceQueue.Dequeue();
		var language = LanguageSettings.menuVoiceLanguage;
		var path = @"Diary/" + clipName;
		var clip = VoiceLibrary.LoadAudioClip(language, path, VoiceLibrary.VoiceSubset.Diary, MetaGameSingleton<MetaGame>.instance.campaignPack);

		// When a clip is missing the timer stays at 0, so the next ClientUpdate dequeues the
		// following block and this one is skipped.
		if (!clip)
		{
			Debug.LogWarning(">>>> Diary voice " + clipName + " not found at " + path + " in " + language);
			return;
		}

		source.clip = clip;
		source.Play();
		source.loop = false;
		// Adds a 2-second pause after each clip. For example, a 3-second clip holds the queue for
		// 5 seconds.
		diaryVoiceTimer = clip.length + 2f;
	}

	public void Next()
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		source.Stop();

		if (MetaGameSingleton<MetaGame>.instance.showDiary)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.mainMenuPanel.menu.SetActive(true);
			MetaGameSingleton<MetaGame>.instance.showDiary = false;
			MonoBehaviourSingleton<MainMenuUI>.instance.UpdateControllerState();
			// For GE01, after the diary shown by showDiary, the campaign menu is opened and backed
			// out of, single-player selection is cleared, and the running video stops. The method
			// then returns without the menu choice below.
			if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.GE01)
			{
				SetActive(false);
				MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
				MonoBehaviourSingleton<CampaignMenuUI>.instance.Back();
				MonoBehaviourSingleton<MainMenuUI>.instance.SelectSinglePlayer(false);
				MonoBehaviourSingleton<MainMenuUI>.instance.StopRunningVideo();
				return;
			}
		}

		SetActive(false);

		// If the campaign menu is not open it is opened; otherwise the mission menu is opened.
		if (!MonoBehaviourSingleton<CampaignMenuUI>.instance.isActive)
		{
			MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
		}
		else
		{
			MonoBehaviourSingleton<MissionMenuUI>.instance.SetActive(true);
		}
	}

	internal void ClientUpdate()
	{
		if (diaryVoiceTimer > 0)
		{
			diaryVoiceTimer -= Time.deltaTime;
			// The timer is clamped to exactly 0 because the branch below starts the next clip only
			// on equality.
			if (diaryVoiceTimer < 0)
			{
				diaryVoiceTimer = 0;
			}
		}
		else if (diaryVoiceTimer == 0 && voiceQueue.Count > 0)
		{
			PlayDiaryVoice();
		}
	}
}
