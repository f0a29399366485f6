/*
 * Drives the mission briefing screen by playing each objective's movie and voice line in turn.
 * OnAwake finds the child UI objects by name. Update waits until MetaGame exists to run
 * ClientStart once, which builds up to six objectives from localization keys. Update then mirrors
 * load progress into the loading bar and the start buttons. It starts the next objective whenever
 * playAnim is set, the voice timer is exactly zero and the video has stopped. Only ClientUpdate
 * counts that timer down, so the sequence advances only while ClientUpdate runs every frame.
 * PlayAnim, Replay, Back and Play are the button handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.SceneManagement;

public class BriefingUI : MonoBehaviourSingleton<BriefingUI>
{
    private const float speed = 0.3f;
    /// <summary>
    /// Sizes the buttons array and caps the objective count; keys are built as "0" plus a digit, so
    /// they run from 01 to 06.
    /// </summary>
    private const int maxObj = 6;

    public AudioSource source;

    internal bool gameStarted;
    internal GameObject panel;

    private GameObject loadProgress;
    private GameObject start;
    private GameObject replay;
    private GameObject back;
    private GameObject startController;
    private GameObject replayController;
    private GameObject backController;
    private GameObject loading;
    private GameObject topBar;
    private GameObject background;

    /// <summary>
    /// Filled in OnAwake, in hierarchy order, from children whose name contains "Button". Init and
    /// UpdateButtons dereference all six slots, so every slot must be filled.
    /// </summary>
    private GameObject[] buttons = new GameObject[maxObj];

    private RenderTexture renderTexture;
    private VideoPlayer videoPlayer;

    /// <summary>
    /// Index into objectives of the next objective Update should start; it is incremented just
    /// after each start, so it ends at objectives.Count.
    /// </summary>
    private int currentObjective;
    private bool playAnim;
    private bool initialized;
	/// <summary>
	/// Seconds left of the current voice clip. Update starts the next objective only when this is
	/// exactly 0, which ClientUpdate's clamp makes reachable.
	/// </summary>
	private float briefingVoiceTimer = 0.0f;

    private List<Objective> objectives = new List<Objective>();

    /// <summary>
    /// One entry per localization key found by Init. fileName is the movie path inside the pack's
    /// asset bundle, and soundFileName is the bare key reused for the voice lookup.
    /// </summary>
    private class Objective
    {
        internal string text;
        internal string fileName;
		internal string soundFileName;
    }

    /// <summary>
    /// Matches children by exact name, inactive ones included; the first matching branch wins.
    /// Names such as "StartMission" are therefore taken before the Contains("Button") test can
    /// claim them.
    /// </summary>
    protected override void OnAwake()
    {
        int index = 0;
        foreach (RectTransform trans in gameObject.transform.GetComponentsInChildren<RectTransform>(true))
        {
            if (trans.name == "Panel")
            {
                panel = trans.gameObject;
            }
            else if (trans.name == "StartMission")
            {
                start = trans.gameObject;
            }
            else if (trans.name == "Replay")
            {
                replay = trans.gameObject;
            }
            else if (trans.name == "Back")
            {
                back = trans.gameObject;
            }
            else if (trans.name == "StartMissionController")
            {
                startController = trans.gameObject;
            }
            else if (trans.name == "ReplayController")
            {
                replayController = trans.gameObject;
            }
            else if (trans.name == "BackController")
            {
                backController = trans.gameObject;
            }
            else if (trans.name == "Loading")
            {
                loading = trans.gameObject;
            }
            else if (trans.name == "Bar")
            {
                loadProgress = trans.gameObject;
            }
            else if (trans.name == "Topbar")
            {
                topBar = trans.gameObject;
            }
            else if (trans.name.Contains("Button"))
            {
                buttons[index++] = trans.gameObject;
            }
            else if (trans.name == "Background")
            {
                background = trans.gameObject;
            }
        }

        // The 1920x1080 target is blitted black so the RawImage shows black instead of undefined
        // content until the first video frame arrives.
        renderTexture = new RenderTexture(1920, 1080, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        Graphics.Blit(Texture2D.blackTexture, renderTexture);
        // "Movie" must be a direct child of Panel and carry both a VideoPlayer and a RawImage.
        videoPlayer = panel.transform.Find("Movie").GetComponent<VideoPlayer>();
        videoPlayer.targetTexture = renderTexture;
        videoPlayer.gameObject.GetComponent<RawImage>().texture = renderTexture;
    }

    private void Start()
    {
        // Loads MetaGame additively only when it is missing; Update holds all setup until its
        // singleton exists.
        if (!GameObject.Find("MetaGame"))
            SceneManager.LoadSceneAsync("MetaGame", LoadSceneMode.Additive);
    }

    private void OnDisable()
    {
        // Releases the texture created in OnAwake; nulling it stops a second disable from
        // destroying it again.
        if (renderTexture)
        {
            DestroyImmediate(renderTexture);
            renderTexture = null;
        }
    }

    /// <summary>
    /// Called once from Update. It shows the panel, fills the objectives through Init and arms
    /// playback with playAnim.
    /// </summary>
    private void ClientStart()
    {
        panel.SetActive(true);
        panel.GetComponent<Animator>().enabled = true;
        panel.GetComponent<Animator>().Play("SetVisible");

        Localization.instance.UpdateLanguage(gameObject);
        Init();

        playAnim = true;

        if (Controller.instance)
            Controller.instance.InitButtons(gameObject);

        // The same label goes to the mouse and controller start buttons: mission text when no
        // challenge is active, challenge text otherwise.
        string localizedText = string.Empty;
        if (MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.None)
            localizedText = Localization.instance.GetLocalizedText("Start Mission");
        else
            localizedText = Localization.instance.GetLocalizedText("StartChallenge");
        start.GetComponentInChildren<Text>().text = localizedText;
        startController.GetComponentInChildren<Text>().text = localizedText;
    }

    internal void Init()
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].transform.Find("NumberText").GetComponent<Text>().text = (i + 1).ToString();
        }

        // Registers this panel as the message box's parent while one is open, otherwise as
        // CommonUI's current panel.
        if (MessageBoxUI.instance.isActive)
            MessageBoxUI.instance.parent = gameObject;
        else
            MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;

        // Clearing first keeps a repeated Init from duplicating objectives.
        objectives.Clear();
        string mission = MetaGameSingleton<MetaGame>.instance.currentMission.ToString();
        for (int i = 0; i < maxObj; i++)
        {
            // With mission name X and i = 2 the key is X_BriefingObj03. objectives is packed, so
            // its indices match button positions only while the keys run without gaps from 01.
            string trans = mission + "_BriefingObj0" + (i + 1);
            if (Localization.instance.ContainsKey(trans))
            {
                Objective objective = new Objective();
                objective.text = Localization.instance.GetLocalizedText(trans);

                // The movie path depends on the campaign pack; Update loads it from the bundle for
                // the same pack.
                if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon1)
                    objective.fileName = "Assets/Addon1/Movies/Briefing/" + trans + ".mp4";
                else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon2)
                    objective.fileName = "Assets/Addon2/Movies/Briefing/" + trans + ".mp4";
                else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon3)
                    objective.fileName = "Assets/Addon3/Movies/Briefing/" + trans + ".mp4";
                else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4)
                    objective.fileName = "Assets/Addon4/Movies/Briefing/" + trans + ".mp4";
                else
                    objective.fileName = "Assets/Movies/Briefing/" + trans + ".mp4";

                objective.soundFileName = trans;
                objectives.Add(objective);

                buttons[i].transform.Find("Text").GetComponent<Text>().text = objective.text;
                buttons[i].SetActive(true);
            }
            else
                buttons[i].SetActive(false);
        }

        // Tries a background named after the lower-cased pack, falling back to the base-game
        // sprite when that resource is absent.
        Sprite sprite = Resources.Load<Sprite>("UI/Briefing/background_briefing_" + MetaGameSingleton<MetaGame>.instance.campaignPack.ToString().ToLower());
        if (sprite == null)
            sprite = Resources.Load<Sprite>("UI/Briefing/background_briefing_basegame");
        background.GetComponent<Image>().sprite = sprite;

        // The title key is the campaign's name followed by "Campaign".
        topBar.transform.Find("Text").GetComponent<Text>().text = Localization.instance.GetLocalizedText(MetaGameSingleton<MetaGame>.instance.currentCampagin + "Campaign");

        playAnim = true;
    }

    /// <summary>
    /// Jumps to objective index. Stopping the video and zeroing the timer lets the next Update
    /// start that objective at once.
    /// </summary>
    public void PlayAnim(int index)
    {
        currentObjective = index;

        if (videoPlayer.isPlaying)
            videoPlayer.Stop();

        playAnim = true;

        briefingVoiceTimer = 0.0f; // Reset timer for new video

        UpdateButtons();
    }
	
	/// <summary>
	/// Loads the voice for the current objective in the menu voice language. briefingVoiceTimer is
	/// set to the clip's length so Update waits for the line to finish. A missing or zero-length
	/// clip gives a 1-second wait instead.
	/// </summary>
	private void PlayBriefingVoice()
	{
		string rawFilename = objectives[currentObjective].soundFileName;
		string bundleFileName = "Briefing/" + rawFilename;
		AudioClip briefingVoice;
		briefingVoice = VoiceLibrary.LoadAudioClip(LanguageSettings.menuVoiceLanguage, bundleFileName, VoiceLibrary.VoiceSubset.Briefing, MetaGameSingleton<MetaGame>.instance.campaignPack);
		if (briefingVoice)
		{
			source.clip = briefingVoice;
			source.Play();
			source.loop = false;
			
			briefingVoiceTimer = briefingVoice.length; // briefing lasts for the duration of the clip (approx)
			if (briefingVoiceTimer == 0.0f)
				briefingVoiceTimer = 1.0f;
		}
		else
		{
			briefingVoiceTimer = 1.0f; // Enough to let movie run, if the clip failed to load in
			Debug.LogWarning(">>>> Briefing voice " + rawFilename + " not found at " + bundleFileName + " in " + LanguageSettings.menuVoiceLanguage);
		}
	}

    internal void StopAnim()
    {
        if (videoPlayer.isPlaying)
            videoPlayer.Stop();
    }

    /// <summary>
    /// Stops the running voice and video and restarts the sequence from objective 0.
    /// </summary>
    public void Replay()
    {
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        source.Stop(); // Stop any sound in progress
		briefingVoiceTimer = 0.0f;
        StopAnim();
        PlayAnim(0);
    }

    /// <summary>
    /// Returns MetaGame to the campaign menu and stops the video.
    /// </summary>
    public void Back()
    {
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.CampaignMenu);
        MetaGameSingleton<MetaGame>.instance.showGeneraMenu = true;

        StopAnim();
    }

    /// <summary>
    /// Turns on only the toggle whose position equals currentObjective. Update calls this just
    /// before incrementing, so it highlights the objective just started.
    /// </summary>
    private void UpdateButtons()
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].GetComponent<Toggle>().isOn = (currentObjective == i);
        }
    }

    /// <summary>
    /// Hides all six navigation buttons. The first press in the Briefing scene, with progress still
    /// 0, starts loading; later, Update shows the start buttons again once progress reaches 0.9. A
    /// second press then finds progress above 0 and switches to gameplay.
    /// </summary>
    public void Play()
    {
        MetaGameSingleton<CommonUI>.instance.ReportStartGame();
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();

        start.SetActive(false);
        replay.SetActive(false);
        back.SetActive(false);
        startController.SetActive(false);
        replayController.SetActive(false);
        backController.SetActive(false);

        if (SceneManager.GetActiveScene().name == "Briefing" && MetaGameSingleton<MetaGame>.instance.loadProgress == 0f)
        {
            MetaGameSingleton<MetaGame>.instance.StartLoading();
        }
        else
        {
            MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.GamePlay);
            gameStarted = true;
            StopAnim();
        }
    }

    internal void UpdateControllerState()
    {
        // Reinitializes controller navigation on this briefing screen's buttons.
        Controller.instance.InitButtons(BriefingUI.instance.gameObject);
    }

    private void Update()
    {
        if (!initialized)
        {
            if (MetaGameSingleton<MetaGame>.instance)
            {
                ClientStart();

                initialized = true;
            }
            else
                return;
        }

        // Everything below runs only while MetaGame is in the Briefing state.
        if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.Briefing)
            return;

        // With progress 0.5 the bar is 200 of 400 units wide and start stays hidden. At 0 or at
        // 0.9 and above, with server start enabled, the else branch shows start once and hides the
        // bar.
        if ((MetaGameSingleton<MetaGame>.instance.loadProgress > 0f && MetaGameSingleton<MetaGame>.instance.loadProgress < 0.9f) || MetaGameSingleton<MetaGame>.instance.isServerStartDisabled)
        {
            loading.SetActive(true);
            loadProgress.SetActive(true);
            loadProgress.gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(MetaGameSingleton<MetaGame>.instance.loadProgress * 400f, 50f);
            start.SetActive(false);
            startController.SetActive(false);
        }
        else if (!start.activeSelf)
        {
            loading.SetActive(false);
            loadProgress.SetActive(false);
            start.SetActive(true);
            startController.SetActive(true);
            if (Controller.instance)
                Controller.instance.InitButtons(gameObject);
        }

		// An objective starts only after the previous voice timer has run out and while unplayed
		// objectives remain.
		if (playAnim && (briefingVoiceTimer == 0.0f) && currentObjective < objectives.Count)
        {
            Objective objective = objectives[currentObjective];
            VideoClip clip = null;
            if (!videoPlayer.isPlaying) // If hasn't already started playing (wait at end of last sound)
            {
	            // The voice starts before the video and sets the timer that holds back the next
	            // objective.
	            PlayBriefingVoice();            
                if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon1)
                    clip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Addon1Movies, objective.fileName);
                else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon2)
                    clip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Addon2Movies, objective.fileName);
                else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon3)
                    clip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Addon3Movies, objective.fileName);
                else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4)
                    clip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Addon4Movies, objective.fileName);
                else
                    clip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Movies, objective.fileName);

                // If the clip fails to load, the voice still plays and the index still advances.
                if (clip)
                {
                    videoPlayer.clip = clip;
                    // Assign the audio source to VideoPlayer
                    videoPlayer.SetTargetAudioSource(0, source);
                    videoPlayer.Play();
                }
				
				UpdateButtons();
                // Moves on after starting; the next objective begins once the timer reaches 0 and
                // this video has stopped.
                currentObjective++;
            }
        }
    }
	
	/// <summary>
	/// With 0.01 s left and a 0.016 s frame, the timer would reach -0.006; it is clamped to 0 so
	/// Update's equality test can pass.
	/// </summary>
	internal void ClientUpdate()
	{
		// Handle voice timing
		if (briefingVoiceTimer > 0.0f)
		{
			briefingVoiceTimer -= Time.deltaTime;
			if (briefingVoiceTimer < 0.0f)
			{
				briefingVoiceTimer = 0.0f;
			}
		}
	}
	
}
