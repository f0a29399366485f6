/*
 * Drives a mission briefing menu: opening it loads the current mission's saved progress from the
 * player profile, and SelectMission then fills the panel with the localized title, description,
 * date, image, stars, best score and challenge medal. Two tabs, mission and challenges, are
 * switched by buttons or the controller shoulder buttons, and each switch also sets the current
 * challenge type on the meta game. ClientUpdate, called every frame from outside, shows or hides
 * the stick and D-pad hints by controller mode, scrolls the description and toggles easy or normal
 * difficulty. Next, Diary and Back do nothing unless this panel is the common UI's current panel.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class MissionMenuUI : MonoBehaviourSingleton<MissionMenuUI> {
	[System.Serializable]
	public struct MissionPanel {
		public GameObject panel;
		public Text title;
		public Image starBackground1;
		public Image starBackground2;
		public Text score;
		public GameObject[] stars;
		public Animator[] starAnimators;


		public GameObject mission, challenges;
		public Image missionSelected, challengesSelected;
		public Image missionImage;
		public Text subTitle;
		public Text desc;
		public Scrollbar scrollbar;
		public Image PS4Stick, PS4DPad;
		public Text date;
		public Button backButton;
		public Button diaryutton;
		public Button continueButton;

		public Button diaryButtonController;
		public Button continueButtonController;
		public Sprite[] medalIcons;
		public Sprite[] medalIconsFinished;
	}
	public MissionPanel mission;
	public Challenge challenge;

	[System.Serializable]
	public struct Challenge {
		public Image active, finished, inactive;
		public Image medal;
		public Text name;
		public Text desc;
	}

	public ListBoxUI listBox;

	/// <summary>
	/// Guards SetActive so the opening setup runs only when the panel actually changes from
	/// inactive to active.
	/// </summary>
	internal bool isActive = false;

	/// <summary>
	/// Set when a horizontal D-pad press toggles difficulty and cleared when the axis returns to
	/// zero, so holding the pad toggles once rather than every frame.
	/// </summary>
	bool lockDPad = false;

	/// <summary>
	/// Progress entry for the current mission, fetched by SetActive(true) and then read or changed
	/// by SelectMission, UpdateListBox and ToggleEasyMode.
	/// </summary>
	MissionProgress missionProgress;

	internal void ClientStart()
	{
		SelectMissionButton();
		mission.desc.transform.parent.gameObject.SetActive(true);
	}

	/// <summary>
	/// Opening records this panel as the common UI's current panel, which Next, Diary and Back
	/// check. On a real change to active, it loads the progress entry indexed by the current
	/// mission and shows the diary button (keyboard or controller variant) only once a star or
	/// silver star is earned. It then relabels the difficulty list box and selects the tab that
	/// matches the current challenge.
	/// </summary>
	internal void SetActive(bool state)
	{
		if (state)
			MetaGameSingleton<CommonUI>.instance.currentPanel = mission.panel;
		{
			mission.PS4Stick.gameObject.SetActive(true);
		}

		if (isActive == state) return;
		isActive = state;

		if (state)
		{
			missionProgress = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission];
			if (missionProgress.star == 0 && missionProgress.silverStar == 0)
			{
				mission.diaryutton.gameObject.SetActive(false);
				mission.diaryButtonController.gameObject.SetActive(false);
			}
			else
			{
				mission.diaryutton.gameObject.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
				mission.diaryButtonController.gameObject.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
			}

			string s = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Game Difficulty").ToUpper();
			listBox.transform.Find("Name").gameObject.GetComponent<Text>().text = s;
			UpdateListBox();

			if (MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.Normal)
			{
				SelectMissionButton();
			}
			else
			{
				SelectChallengesButton();
			}

			// Setting the scrollbar value to 1 is deferred to the next frame by InitNextFrame.
			StartCoroutine(InitNextFrame());

		}
	}

	IEnumerator InitNextFrame()
	{
		yield return 0;
		mission.scrollbar.value = 1;
	}

	void SelectChallenge(ChallengeType challenge)
	{
		MetaGameSingleton<MetaGame>.instance.currentChallenge = challenge;
		UpdateMissionPanel();
	}

	/// <summary>
	/// Shows the mission tab and its continue button, picking the keyboard or controller variant by
	/// controller mode.
	/// </summary>
	void SelectMissionButton()
	{

		mission.mission.SetActive(true);
		mission.challenges.SetActive(false);
		mission.missionSelected.enabled = true;
		mission.challengesSelected.enabled = false;
		mission.continueButton.gameObject.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
		mission.continueButtonController.gameObject.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
	}

	public void OnMissionButton()
	{
		SelectChallenge(ChallengeType.Normal);
		SelectMissionButton();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	/// <summary>
	/// Shows the challenges tab; the continue buttons are hidden when challenge mode is locked and
	/// otherwise left as they were.
	/// </summary>
	void SelectChallengesButton()
	{

		mission.mission.SetActive(false);
		mission.challenges.SetActive(true);
		mission.missionSelected.enabled = false;
		mission.challengesSelected.enabled = true;
		if (!MetaGameSingleton<PlayerProfile>.instance.IsChallengeModeUnlocked())
		{
			mission.continueButton.gameObject.SetActive(false);
			mission.continueButtonController.gameObject.SetActive(false);
		}
	}

	public void OnChallengesButton()
	{
		// Change to Challenge
		SelectChallenge(ChallengeType.First);
		SelectChallengesButton();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	/// <summary>
	/// Calls SetActive(true) first so missionProgress is loaded before its best score and challenge
	/// flag are read; missionName prefixes the sprite path and every localization key used here.
	/// </summary>
	internal void SelectMission(string missionName)
	{
		SetActive(true);

		MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);

		mission.missionImage.sprite = Resources.Load<Sprite>("UI/MainMenuUI/MissionMenu/" + missionName + "_Mission");

		int earnedStar = MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar();
		int silverStar = MetaGameSingleton<PlayerProfile>.instance.GetNormalStar();

		// With earnedStar 4 and five star slots, the second background shows and slots 0 to 3 are
		// active while slot 4 is hidden.
		mission.starBackground2.enabled = earnedStar > 3;
		for (int i = 0, iMax = mission.stars.Length; i < iMax; ++i)
		{
			mission.stars[i].SetActive(i < earnedStar);

			// The silver overlay is hidden on the first silverStar slots and shown on the rest.
			if (i < silverStar)
				mission.stars[i].transform.Find("Star").transform.Find("ImageSilver").gameObject.SetActive(false);
			else
				mission.stars[i].transform.Find("Star").transform.Find("ImageSilver").gameObject.SetActive(true);
		}

		mission.title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missionName + "_InGameTitle");

		string subTitleKey = missionName + "_subname";
		// With a subname key the subtitle reads "Title : Subname"; otherwise it is the title
		// alone.
		if (MonoBehaviourSingleton<Localization>.instance.ContainsKey(subTitleKey))
		{
			string subText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(subTitleKey);
			mission.subTitle.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missionName + "_InGameTitle") + " : " + subText;
		}
		else
		{
			mission.subTitle.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missionName + "_InGameTitle");
		}

		// A best score of 0 is shown as blank.
		mission.score.text = missionProgress.bestScore == 0 ? string.Empty : missionProgress.bestScore.ToString();
		mission.desc.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missionName + "_Desc");
		mission.date.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missionName + "_InGameDate");

		// Challenge init here
		bool finishChallenge = missionProgress.challenge1;
		// More than two earned stars make the row active or finished according to challenge1; two
		// or fewer show it inactive. For example, earnedStar 3 with challenge1 false enables only
		// the active image.
		challenge.active.enabled = earnedStar > 2 && !finishChallenge;
		challenge.finished.enabled = earnedStar > 2 && finishChallenge;
		challenge.inactive.enabled = earnedStar <= 2;
		// The medal comes from the finished or the normal sprite array, indexed by the current
		// campaign.
		challenge.medal.sprite = finishChallenge ? mission.medalIconsFinished[(int)MetaGameSingleton<MetaGame>.instance.currentCampagin] : mission.medalIcons[(int)MetaGameSingleton<MetaGame>.instance.currentCampagin];
		challenge.name.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missionName + "_Desc_Challenge1_Name");
		challenge.desc.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missionName + "_Desc_Challenge1_Desc");
	}

	void UpdateMissionPanel()
	{
	}

	/// <summary>
	/// Hides the controller hints before opening the general panel.
	/// </summary>
	public void Next()
	{
		if (MetaGameSingleton<CommonUI>.instance.currentPanel != mission.panel) return;
		{
			mission.PS4Stick.gameObject.SetActive(false);
			mission.PS4DPad.enabled = false;
		}
		MonoBehaviourSingleton<GeneralPanelUI>.instance.OpenGeneralPanel();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	public void Diary()
	{
		if (MetaGameSingleton<CommonUI>.instance.currentPanel != mission.panel) return;
		MonoBehaviourSingleton<DiaryMenuUI>.instance.SetActive(true);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	/// <summary>
	/// Resets the challenge to Normal, fades out and deactivates the panel so that the next opening
	/// reruns its setup, then returns to the campaign menu.
	/// </summary>
	public void Back()
	{
		if (MetaGameSingleton<CommonUI>.instance.currentPanel != mission.panel) return;
		SelectChallenge(ChallengeType.Normal);
		mission.panel.GetComponent<Animator>().Play("FadeOut");
		SetActive(false);
		MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	void UpdateListBox()
	{
		if (missionProgress.easyModeSelected)
		{
			listBox.listBox.text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Easy").ToUpper();
		}
		else
		{
			listBox.listBox.text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Normal").ToUpper();
		}
	}

	/// <summary>
	/// Flips the easy flag on the stored progress entry, saves the profile and refreshes the list
	/// box label.
	/// </summary>
	public void ToggleEasyMode()
	{
		missionProgress.easyModeSelected = !missionProgress.easyModeSelected;
		MetaGameSingleton<PlayerProfile>.instance.Save();
		UpdateListBox();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}
	internal void ClientUpdate()
	{
		mission.PS4Stick.enabled = MonoBehaviourSingleton<Controller>.instance.isControllerMode;
		mission.PS4DPad.enabled = MonoBehaviourSingleton<Controller>.instance.isControllerMode;

		// Either shoulder button (joystick buttons 4 and 5) switches to whichever tab is not
		// currently shown.
		if (Input.GetKeyDown(KeyCode.Joystick1Button4) || Input.GetKeyDown(KeyCode.Joystick1Button5))
		{
			if (mission.mission.activeSelf)
			{
				OnChallengesButton();
			}
			else
			{
				OnMissionButton();
			}
		}

		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			// The stick and the D-pad each add a tenth of their axis value per frame, so full
			// deflection on both moves the scrollbar by 0.2 per frame; Unity's Scrollbar keeps the
			// value within 0 to 1.
			mission.scrollbar.value += Input.GetAxis("VerticalLS") * 0.1f;
			mission.scrollbar.value += Input.GetAxis("DPadY") * 0.1f;
		}

		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			float h = Input.GetAxis("DPadX");
			if (lockDPad)
			{
				if (h == 0) lockDPad = false;
			}
			else
			{
				// Both directions toggle, since there are only two difficulty settings.
				if (h > 0)
				{
					ToggleEasyMode();
					lockDPad = true;
				}
				else if (h < 0)
				{
					ToggleEasyMode();
					lockDPad = true;
				}
			}
		}
		else
		{
			// Without a controller, each press of either arrow key toggles once.
			if (Input.GetKeyDown(KeyCode.RightArrow))
			{
				ToggleEasyMode();
			}
			if (Input.GetKeyDown(KeyCode.LeftArrow))
			{
				ToggleEasyMode();
			}
		}
	}
}
