/*
 * Runs a two-step menu: first it lists the missions the player has finished that have extra
 * content, then it lists that mission's extras, and picking an extra plays its video, voice clip
 * and description. The state field decides whether OnSelect, Back and ClientUpdate act on the
 * mission list or the extras list. OnSelect gets an index into the button lists, and that index
 * also indexes missions or extras, so each clear and rebuild keeps the buttons and their data
 * lists in step. Picking a mission sets currentSelectedMissionItem before SetState builds the
 * extras list from it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.UI;
using UnityEngine.Video;
using System.Linq;

/// <summary>
/// Opening the panel through SetActive(true) rebuilds the mission list. Selecting a mission
/// switches state and builds the extras list. Back undoes one step at a time.
/// </summary>
public class MissionExtrasUI : MonoBehaviourSingleton<MissionExtrasUI>
{
	/// <summary>
	/// One AudioSource is shared by the extra voice clip and the video's audio track. Both OnSelect
	/// and Back stop it first.
	/// </summary>
	public AudioSource source;

	public GameObject panel;
	public GameObject listItemPrefab;
	public GameObject extraListBoxGrid;
	public Scrollbar extraScrollbar;
	public Text extraScrollbarTitle;

	public GameObject missionListBox;
	public GameObject missionListBoxGrid;
	public Scrollbar missionScrollbar;
	public Text missionScrollbarTitle;

	public Text text;
	public Scrollbar textScrollbar;

	public Image image;

	internal bool isActive;

	/// <summary>
	/// One entry per extra slot found in the localization table. Its fields are filled in
	/// InitExtraListBox.
	/// </summary>
	class Extra
	{
		internal string text;
		internal string fileName;
		internal string soundFileName;
		internal string desc;
	}

	List<Extra> extras = new List<Extra>();

	List<Toggle> extraButtons = new List<Toggle>();
	List<Toggle> missionButtons = new List<Toggle>();

	int currentSelectedMissionItem = -1;
	int currentSelectedExtraItem = -1;

	/// <summary>
	/// Runs parallel to missionButtons: entry k is the mission behind button k. Both lists are
	/// cleared and refilled together.
	/// </summary>
	List<Missions> missions = new List<Missions>();

	public enum MEState
	{
		SelectMission,
		SelectExtra
	}

	MEState state;

	/// <summary>
	/// Holds the most recently created toggle from either list, so each new button's navigation is
	/// linked to the button made just before it.
	/// </summary>
	Toggle lastCreated;

	RawImage movieImage;
	VideoPlayer videoPlayer;

	protected override void OnAwake()
	{
		// The movie image and the video player are on the same "Movie" child of the panel.
		movieImage = panel.transform.Find("Movie").GetComponent<RawImage>();
		videoPlayer = panel.transform.Find("Movie").GetComponent<VideoPlayer>();
		// Fills the video's render texture with black, so nothing stale is shown before the first
		// clip plays.
		Graphics.Blit(Texture2D.blackTexture, videoPlayer.targetTexture);
	}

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
			MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
			panel.GetComponent<Animator>().Play("FadeIn");

			// Clears the mission selection before the list is rebuilt, because the new list may
			// have different indices.
			currentSelectedMissionItem = -1;

			InitMissionListBox();
			SetState(MEState.SelectMission);

			missionScrollbarTitle.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("MissionExtras").ToUpper();
		}
	}

	/// <summary>
	/// GetComponentsInChildren with true also picks up inactive buttons. Destroy takes effect at
	/// the end of the frame, so the old objects stay in the grid until then. Clearing missions with
	/// the buttons keeps the index alignment that OnSelect relies on.
	/// </summary>
	void ClearMissionListBox()
	{
		missionButtons = missionListBoxGrid.GetComponentsInChildren<Toggle>(true).ToList();
		foreach (Toggle button in missionButtons)
		{
			Destroy(button.gameObject);
		}
		missionButtons.Clear();

		missions.Clear();
	}

	/// <summary>
	/// Returns true as soon as one mission value from 0 to 21 meets three conditions: it has
	/// extras, they haven't been visited, and it was completed with at least one general. This
	/// drives the "new content" notice.
	/// </summary>
	internal bool HasAnyExtraContent()
	{
		for (int i = 0; i <= 21; i++)
		{
			if (HasExtraContent((Missions)i) && !MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].extraContentWasVisited)
			{
				for (int i2 = 0, l = MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].isCompletedWithGeneral.Length; i2 < l; i2++)
				{
					if (MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].isCompletedWithGeneral[i2])
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// A mission counts as having extras only if its first slot name key exists. For example, a
	/// mission whose name is X needs "X_Extra01_Name".
	/// </summary>
	internal bool HasExtraContent(Missions mission)
	{
		string s = mission.ToString() + "_Extra01_Name";
		return MonoBehaviourSingleton<Localization>.instance.ContainsKey(s);
	}

	/// <summary>
	/// Uses the same mission filter as HasAnyExtraContent, but ignores the visited flag, so visited
	/// missions stay listed.
	/// </summary>
	internal void InitMissionListBox()
	{
		ClearMissionListBox();

		// Counts only the missions that get a button, so button index k matches missions[k] even
		// when some missions are skipped.
		int index = 0;
		for (int i = 0; i <= 21; i++)
		{
			if (!HasExtraContent((Missions)i)) continue;

			bool hasFinishedMission = false;
			for (int j = 0; j < MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].isCompletedWithGeneral.Length; j++)
			{
				if (MetaGameSingleton<PlayerProfile>.instance.missionProgress[i].isCompletedWithGeneral[j])
				{
					hasFinishedMission = true;
					break;
				}
			}
			if (!hasFinishedMission) continue;

			string missionName = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(((Missions)i).ToString() + "_Title");
			missionName = missionName.ToUpper();

			CreateMissionButton(index++, missionName, (Missions)i);
		}

		StartCoroutine(InitMissionNextFrame());
	}

	void ClearExtraListBox()
	{
		extraButtons = extraListBoxGrid.GetComponentsInChildren<Toggle>(true).ToList();
		foreach (Toggle button in extraButtons)
		{
			Destroy(button.gameObject);
		}
		extraButtons.Clear();

		extras.Clear();
	}

	/// <summary>
	/// Checks up to ten slots in order and skips any slot that has no name key. It needs
	/// currentSelectedMissionItem to be a valid index into missions.
	/// </summary>
	internal void InitExtraListBox()
	{
		ClearExtraListBox();

		string missionName = missions[currentSelectedMissionItem].ToString();

		for (int i = 0; i < 10; i++)
		{
			string extraPrefix = missionName + "_Extra0" + (i + 1);
			string tbNameKey = extraPrefix + "_Name";
			string tbDescLongKey = extraPrefix + "_Desc";

			if (MonoBehaviourSingleton<Localization>.instance.ContainsKey(tbNameKey))
			{
				Extra extra = new Extra();
				// The slot number is appended to the localized name. For example, slot i = 0 with
				// the name "Intro" becomes "Intro1".
				extra.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(tbNameKey) + (i + 1).ToString();
				extra.desc = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(tbDescLongKey);
				// The description key also serves as the voice clip name. PlayExtraVoice loads it
				// under "Extras/".
				extra.soundFileName = tbDescLongKey;

				extra.fileName = "Assets/Movies/Extras/" + extraPrefix + ".mp4";

				// Buttons receive the position in extras, which holds only found slots in order,
				// so the button index matches the list position even with a gap in the keys, and
				// OnSelect indexes extras by the button index.
				CreateExtraButton(extras.Count, extra.text.ToUpper());
				extras.Add(extra);
			}
		}

		StartCoroutine(InitExtraNextFrame());
	}

	/// <summary>
	/// Waits two frames so the newly created items are laid out, then sets the scrollbar value to
	/// 1. These three coroutines differ only in which scrollbar they set.
	/// </summary>
	IEnumerator InitMissionNextFrame()
	{
		yield return 0;
		yield return 0;
		missionScrollbar.value = 1;
	}

	IEnumerator InitExtraNextFrame()
	{
		yield return 0;
		yield return 0;
		extraScrollbar.value = 1;
	}

	IEnumerator InitTextNextFrame()
	{
		yield return 0;
		yield return 0;
		textScrollbar.value = 1;
	}

	/// <summary>
	/// Loads the voice for the selected extra in the menu voice language. If no clip is found, it
	/// only logs a warning, and the video can still play.
	/// </summary>
	void PlayExtraVoice()
	{
		string filenameWithoutExtension = extras[currentSelectedExtraItem].soundFileName;
		string language = LanguageSettings.menuVoiceLanguage;
		string fullPath = "Extras/" + filenameWithoutExtension;

		AudioClip clip = VoiceLibrary.LoadAudioClip(language, fullPath, VoiceLibrary.VoiceSubset.Extras, MetaGameSingleton<MetaGame>.instance.campaignPack);

		if (clip == null)
		{
			Debug.LogWarning(">>>> Extra voice " + filenameWithoutExtension + " not found at " + fullPath + " in " + language);
		}
		else
		{
			source.clip = clip;
			source.Play();
			source.loop = false;
		}
	}

	void CreateExtraButton(int index, string name)
	{
		GameObject obj = Instantiate(listItemPrefab);

		obj.transform.SetParent(extraListBoxGrid.transform);
		// Passes this panel's GameObject along with the button's index and label.
		obj.GetComponent<LoadListItem>().Init(index, name, gameObject);

		Toggle toggle = obj.GetComponent<Toggle>();
		extraButtons.Add(toggle);

		MenuButtonUI.SetNavigation(lastCreated, toggle);
		lastCreated = toggle;

		// The "new" star is hidden on every extra button. Only mission buttons show it.
		obj.gameObject.transform.Find("warningstar").gameObject.SetActive(false);
	}

	void CreateMissionButton(int index, string name, Missions mission)
	{
		GameObject obj = Instantiate(listItemPrefab);

		obj.transform.SetParent(missionListBoxGrid.transform);
		obj.GetComponent<LoadListItem>().Init(index, name, gameObject);

		Toggle toggle = obj.GetComponent<Toggle>();
		missionButtons.Add(toggle);

		MenuButtonUI.SetNavigation(lastCreated, toggle);
		lastCreated = toggle;

		missions.Add(mission);

		// Shows the star while the player hasn't visited this mission's extras yet. OnSelect
		// clears it.
		obj.gameObject.transform.Find("warningstar").gameObject.SetActive(!MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)mission].extraContentWasVisited);
	}

	/// <summary>
	/// Every state change hides the movie and clears the description. The movie comes back only
	/// after an extra is picked and its video is prepared. In controller mode, the first button of
	/// the now-visible list is selected. When the list is empty, nothing is selected.
	/// </summary>
	void SetState(MEState state)
	{
		this.state = state;
		movieImage.enabled = false;
		text.enabled = state == MEState.SelectExtra;
		text.text = "";
		
		missionListBox.SetActive(state == MEState.SelectMission);

		if (state == MEState.SelectExtra)
		{
			InitExtraListBox();
		}

		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			if (state == MEState.SelectMission)
			{
				if (missionButtons.Count > 0)
				{
					missionButtons[0].Select();
				}
			}
			else
			{
				if (extraButtons.Count > 0)
				{
					extraButtons[0].Select();
				}
			}
		}
	}

	/// <summary>
	/// Polls once per frame until the video player is prepared, then waits two more frames before
	/// showing the movie image.
	/// </summary>
	IEnumerator EnableImage()
	{
		while (!videoPlayer.isPrepared)
		{
			yield return 0;
		}
		yield return 0;
		yield return 0;
		movieImage.enabled = true;
	}

	public void Back()
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		source.Stop();

		// From the mission list, Back closes the whole panel and returns to single-player. From
		// the extras list, it only returns to the mission list and stops any video.
		switch (state)
		{
			case MEState.SelectMission:
				SetActive(false);
				MonoBehaviourSingleton<MainMenuUI>.instance.SelectSinglePlayer(false);
				MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
				break;
			case MEState.SelectExtra:
				// SetState with SelectMission doesn't rebuild extras. The extras list is then
				// cleared here.
				SetState(MEState.SelectMission);
				ClearExtraListBox();
				extraScrollbarTitle.text = "";
				if (videoPlayer.isPlaying)
				{
					videoPlayer.Stop();
				}
				break;
		}
	}

	internal void OnSelect(int index)
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		source.Stop();

		switch (state)
		{
			case MEState.SelectMission:
				currentSelectedMissionItem = index;
				
				// Makes the toggles act as a single-choice group: only the clicked index is turned
				// on.
				for (int i = 0, l = missionButtons.Count; i < l; i++)
				{
					Toggle toggle = missionButtons[i];
					toggle.isOn = i == index;
				}

				// Out-of-range indices still turn every toggle off, but they never open the extras
				// list.
				if (currentSelectedMissionItem >= 0 && currentSelectedMissionItem < missionButtons.Count)
				{
					SetState(MEState.SelectExtra);
					string missionName = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(missions[currentSelectedMissionItem].ToString() + "_Title");
					missionName = missionName.ToUpper();
					extraScrollbarTitle.text = missionName;

					// Saves the visit so the star stays hidden and HasAnyExtraContent no longer
					// counts this mission.
					MetaGameSingleton<PlayerProfile>.instance.SetExtraContentVisited(missions[currentSelectedMissionItem]);
					missionButtons[index].gameObject.transform.Find("warningstar").gameObject.SetActive(false);
				}
				break;

			case MEState.SelectExtra:
				// Started before the new clip is assigned. It then waits for that clip to become
				// prepared.
				StartCoroutine(EnableImage());
				currentSelectedExtraItem = index;
				text.text = extras[currentSelectedExtraItem].desc;
				StartCoroutine(InitTextNextFrame());

				Extra extra = extras[index];
				
				PlayExtraVoice();

				if (videoPlayer.isPlaying)
				{
					videoPlayer.Stop();
				}

				VideoClip clip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Movies, extra.fileName);
				if (clip != null)
				{
					videoPlayer.clip = clip;
					videoPlayer.isLooping = true;
					// Sends the video's first audio track to the shared source, which was just
					// given the voice clip.
					videoPlayer.SetTargetAudioSource((ushort)0, source);
					videoPlayer.Play();
				}
				
				for (int i = 0, l = extraButtons.Count; i < l; i++)
				{
					Toggle toggle = extraButtons[i];
					toggle.isOn = i == index;
				}
				break;
		}
	}

	internal void UpdateControllerState()
	{
		MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
	}

	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}

		// Each frame, only the active buttons of the current list get their update.
		switch (state)
		{
			case MEState.SelectMission:
				foreach (Toggle button in missionButtons)
				{
					if (button.gameObject.activeSelf)
					{
						button.GetComponent<LoadListItem>().ClientUpdate();
					}
				}
				// Scrollbar.value stays within 0..1, so large wheel input can't push it past
				// either end.
				missionScrollbar.value += Input.GetAxis("Mouse ScrollWheel");
				break;
			case MEState.SelectExtra:
				foreach (Toggle button in extraButtons)
				{
					if (button.gameObject.activeSelf)
					{
						button.GetComponent<LoadListItem>().ClientUpdate();
					}
				}
				// In the extras state, the mouse wheel and the right stick scroll the description
				// text, not the extras list. The stick axis is scaled by 0.1 and subtracted.
				textScrollbar.value += Input.GetAxis("Mouse ScrollWheel");

				textScrollbar.value -= Input.GetAxis("VerticalRS") * 0.1f;
				break;
		}
	}
}
