/*
 * Runs two kinds of in-game tutorial UI: timed hint panels and paused video popups. Hardcore hints
 * show at once on the white background. Other hints are queued when hints are enabled, and
 * ClientUpdate shows them one at a time on the black background, closing each when its time runs
 * out. A popup pauses the game, shows localized text and loops a movie into a shared render
 * texture; ContinueButton resumes play, frees the texture, reports TutorialPopupContinue and fades
 * out. While a tutorial is current, other code can ask whether selection or commands are
 * restricted, and progress is reported as TutorialEvent commands on the CommandQueue.
 */
using UnityEngine.Video;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TutorialSystemUI : MonoBehaviourSingleton<TutorialSystemUI>
{
    public GameObject panel;
    public GameObject button;
    public GameObject blackBackground;
    public Text blackText;
    public GameObject whiteBackground;
    public Text whiteText;

    public Animator tutorialPopup;
    public VideoPlayer videoPlayer;
    public Text tutorialPopupText;
    public GameObject replayButton;

    [NonSerialized]
    internal bool isActive;
    [NonSerialized]
    internal string param;
    [NonSerialized]
    internal TutorialType currentTutorial;
    [NonSerialized]
    internal bool eventSent;

    bool hardcore;
    /// <summary>
    /// Absolute Time.time at which a non-hardcore hint expires.
    /// </summary>
    float timer;
    string fileName;
	
    [NonSerialized]
	internal bool isCameraLocked;
    [NonSerialized]
    internal bool isGameInputLocked;
    [NonSerialized]
    internal bool isPopupActive;

    /// <summary>
    /// Created the first time a movie plays and reused for later popups; released on disable and
    /// when a popup is continued.
    /// </summary>
    RenderTexture renderTexture;

    /// <summary>
    /// A queued non-hardcore hint; time is its display duration, added to Time.time only when it is
    /// dequeued.
    /// </summary>
    internal class StoredTutorial
    {
        internal TutorialType type;
        internal string param;
        internal float time;

        internal StoredTutorial(TutorialType type, string param, float time)
        {
            this.type = type;
            this.param = param;
            this.time = time;
        }
    }

    Queue<StoredTutorial> storedTutorials = new Queue<StoredTutorial>();
    
    void Start()
	{
		// Clears any panels and releases the camera and input locks before the first tutorial
		// arrives.
		HideAll();
	}

    void OnDisable()
    {
        ClearRenderTexture();
    }

    void ClearRenderTexture()
    {
        if (renderTexture)
        {
            DestroyImmediate(renderTexture);
            renderTexture = null;
        }
    }

    internal void HideAll()
	{
        OnStopTutorialEvent();
        isCameraLocked = false;
        isGameInputLocked = false;
    }

    // Local events

    internal void OnStartTutorialPopupEvent(string text, string fileName)
	{
        // With hints disabled, popups still appear in mission GE01 and are skipped everywhere
        // else.
        if (!GameplaySettings.tutorialHintsEnabled && MetaGameSingleton<MetaGame>.instance.currentMission != Missions.GE01) return;

        isPopupActive = true;
        // The game stays paused until ContinueButton calls ResumeGame.
        MetaGameSingleton<MetaGame>.instance.PauseGame(false);

        tutorialPopupText.text = GetLocalizedText(text);
        MetaGameSingleton<CommonUI>.instance.SliceTexts(tutorialPopupText);

        tutorialPopup.Play("FadeIn");
        MetaGameSingleton<CommonUI>.instance.currentPanel = tutorialPopup.gameObject;
        // Stored before PlayMovie, which builds the movie path from it; ReplayButton replays the
        // same clip.
        this.fileName = fileName;

        PlayMovie();

        MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);

        // During auto tests or when the in-game canvas is hidden, the popup is dismissed after one
        // second; the realtime wait ignores Time.timeScale.
        if(MetaGameSingleton<MetaGame>.instance.autoTestState != AutoTestState.Off || MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled || !MetaGameSingleton<InGameUI>.instance.canvas.enabled)
        {
            StartCoroutine(PressContinueAfterDelay(1.0f));
        }
    }

    void PlayMovie()
    {
        VideoClip video = null;
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            // The folder depends on input mode: for fileName "Intro" on PC the path is
            // Assets/Movies/Tutorial/PC/Intro.mp4. If no clip loads, the player is left untouched.
            video = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Movies, "Assets/Movies/Tutorial/XBOX/" + fileName + ".mp4");
        }
        else
        {
            video = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Movies, "Assets/Movies/Tutorial/PC/" + fileName + ".mp4");
        }

        if (video)
        {
            if(!renderTexture)
            {
                renderTexture = new RenderTexture(960, 540, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            }

            // Clearing to black keeps the previous movie's last frame from flashing before the new
            // clip's first frame.
            Graphics.Blit(Texture2D.blackTexture, renderTexture);                          // Reset the rendertexture
            videoPlayer.targetTexture = renderTexture;
            videoPlayer.gameObject.GetComponent<RawImage>().texture = renderTexture;

            videoPlayer.clip = video;
            // Stopping first makes Play start the new clip from its beginning.
            videoPlayer.Stop();
            videoPlayer.isLooping = true;
            videoPlayer.SetTargetAudioSource(0, MetaGameSingleton<InGameUI>.instance.audioSource);
            videoPlayer.Play();
        }
    }

    internal void OnStartTutorialEvent(TutorialType type, bool hardcore, string param, float time) 
	{
        // Hardcore tutorials replace the current one immediately; others are queued only when
        // hints are enabled and dropped otherwise.
        if(hardcore)
        {
            StartTutorialEvent(type, hardcore, param, time);
        }
        else if(GameplaySettings.tutorialHintsEnabled)
        {
            storedTutorials.Enqueue(new StoredTutorial(type, param, time));
        }
    }

    string GetLocalizedText(string text)
    {
        // Picks a key suffix by fallback. For key "Intro" in controller mode with no "Intro_XBOX"
        // but an existing "Intro_PS4", the PS4 text is used; when neither exists, "_PC" is
        // appended even if that key is missing.
        string postfix = string.Empty;

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            postfix = "_XBOX";
        }
        else
        {
            postfix = "_PC";
        }

        if (MonoBehaviourSingleton<Localization>.instance.ContainsKey(text + postfix))
        {
            text += postfix;
        }
        else if(MonoBehaviourSingleton<Localization>.instance.ContainsKey(text + "_PS4"))
        {
            text += "_PS4";
        }
        else
        {
            text += "_PC";
        }

        return MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text);
    }

    void StartTutorialEvent(TutorialType type, bool hardcore, string param, float time)
    {
        eventSent = false;
        SetActive(true);
        button.SetActive(true);
        currentTutorial = type;
        this.param = param;
        this.hardcore = hardcore;
        // With Time.time 100 and time 8, ClientUpdate closes the hint once Time.time passes 108.
        timer = Time.time + time;

        // SetActive(true) has just set isActive, so this line hides the panel only for
        // TipNavalSelect.
        panel.SetActive((isActive || hardcore) && type != TutorialType.TipNavalSelect);
        whiteBackground.SetActive(hardcore);
        blackBackground.SetActive(!hardcore);

        string s = GetLocalizedText(type.ToString());

        if(hardcore)
        {
            whiteText.text = s;
            MetaGameSingleton<CommonUI>.instance.SliceTexts(whiteText);
        }
        else
        {
            blackText.text = s;
            MetaGameSingleton<CommonUI>.instance.SliceTexts(blackText);
        }
    }

    internal void OnStopTutorialEvent() 
	{
        Debug.Log("OnStopTutorialEvent: " + currentTutorial.ToString());
		currentTutorial = TutorialType.None;
		whiteBackground.SetActive(false);
		blackBackground.SetActive(false);
		// Stopping clears the tutorial and its backgrounds, but the panel stays as isActive left
		// it.
		panel.SetActive(isActive);
		button.SetActive(false);
		hardcore = false;
	}

    public void ToggleEvent()
	{
        SetActive(false);
    }

    /// <summary>
    /// Deactivating clears currentTutorial, which lets ClientUpdate dequeue the next stored hint.
    /// </summary>
    void SetActive(bool active)
    {
        isActive = active;
        if (!active)
        {
            currentTutorial = TutorialType.None;
        }
        panel.SetActive(isActive);
    }

	internal void UpdateNavalSelectionTutorial()
	{
		// Runs only during TipNavalSelect, and only until one selection has been reported.
		if (eventSent || currentTutorial != TutorialType.TipNavalSelect)
			return;

        bool selectedDestroyer = false;
        bool selectedCruiser = false;
        bool selectedCarrier = false;

        // The flags let each ship type report at most once per call, so one selection can report
        // all three types; eventSent then blocks later calls.
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (!selectedDestroyer && unit.prototype.watercraftType == WatercraftType.Destroyer)
			{
                selectedDestroyer = true;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand( UnitCommandType.TutorialEvent, (int)TutorialType.TutorialSelectedDestroyer );
            }
            else if (!selectedCruiser && unit.prototype.watercraftType == WatercraftType.Cruiser)
            {
                selectedCruiser = true;
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TutorialEvent, (int)TutorialType.TutorialSelectedCruiser);
            }
            else if (!selectedCarrier && unit.prototype.watercraftType == WatercraftType.AircraftCarrier)
            {
                selectedCarrier = true;
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TutorialEvent, (int)TutorialType.TutorialSelectedAircraftCarrier);
            }
        }

        if(selectedDestroyer || selectedCruiser || selectedCarrier)
        {
            eventSent = true;
        }
	}

    internal bool IsUnitSelectionTutorial()
    {
        return currentTutorial == TutorialType.SelectSoldierMidcore || 
            currentTutorial == TutorialType.TipSelectUnitHardcore || 
            currentTutorial == TutorialType.TipSelectRepairHardcore;
    }

    internal bool IsUnitMultiSelectionTutorial()
    {
        return              currentTutorial == TutorialType.MultiSelectMidcore ||
                            currentTutorial == TutorialType.TipMultiSelectHardcore;
    }

    internal bool IsUnloadDisabled()
    {
        return MetaGameSingleton<MetaGame>.instance.currentMission == Missions.GE01;
    }

    bool IsMoveCommandRestricted()
    {
        return currentTutorial == TutorialType.TipMoveUnitHardcore;
    }

    internal bool IsCommandRestricted(UnitCommandType command)
    {
		// During TipMoveUnitHardcore, a movement command aimed outside a circle around the
		// location in param is refused and reported. The circle's radius is half the location
		// rect's width, and squared distances are compared: a width of 20 gives 100, so a target
		// 12 away (144) is refused.
		if (!eventSent && IsMoveCommandRestricted() && UnitCommand.IsMovementType(command))
        {
			Location location = MonoBehaviourSingleton<GameLogic>.instance.locations[param];
			// While dragging, the drag's start point counts as the move target instead of the
			// current cursor position.
			Vector3 movePos = MonoBehaviourSingleton<GameInput>.instance.dragStarted ? MonoBehaviourSingleton<GameInput>.instance.terrainStartPos : MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
			float dist = (location.position - movePos).sqrMagnitude;
			if (dist > Utils.Sqr(location.rect.width / 2f))
            {
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TutorialEvent, (int)TutorialType.TutorialIncorrectMoveCommand);
                return true;
            }
        }
        return false;
    }

    // External events
    public void ReplayButton()
    {
        // Stopping first makes Play restart the clip from its beginning.
        if (videoPlayer.isPlaying)
        {
            videoPlayer.Stop();
        }

        videoPlayer.Play();
    }

    public void ContinueButton()
    {
        MetaGameSingleton<MetaGame>.instance.ResumeGame();
        ClearRenderTexture();

        if (videoPlayer.isPlaying)
        {
            videoPlayer.Stop();
        }

        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TutorialEvent, (int)TutorialType.TutorialPopupContinue);
        MetaGameSingleton<CommonUI>.instance.currentPanel = null;

        tutorialPopup.Play("FadeOut");

        StartCoroutine(ContinueCoroutine());
    }

    IEnumerator ContinueCoroutine()
    {
        // isPopupActive clears one frame later, so input handled in the same frame still sees the
        // popup as open.
        yield return 0;
        isPopupActive = false;
    }

    IEnumerator PressContinueAfterDelay(float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        ContinueButton();
    }

    internal void SendEvent(TutorialType type, bool stopSendEvent = true)
	{
		// Reports only for the tutorial that is current; passing false for stopSendEvent leaves
		// eventSent unset so the step can report again.
		if (currentTutorial == type)
        {
            Debug.Log("OnStartTutorialEvent: " + type.ToString());
            MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TutorialEvent, (int)type);
            if (stopSendEvent)
            {
                eventSent = true;
            }
        }
	}
	
    internal void ClientUpdate()
    {
        // Hardcore tutorials never time out, and they hold back the queue until
        // OnStopTutorialEvent clears them.
        if (hardcore) return;

        float time = Time.time;
        if (currentTutorial != TutorialType.None && timer < time)
        {
            SetActive(false);
        }

        // Because SetActive(false) above clears currentTutorial, an expired hint can be followed
        // by the next queued one in the same call.
        if (currentTutorial == TutorialType.None && storedTutorials.Count > 0)
        {
            StoredTutorial st = storedTutorials.Dequeue();
            StartTutorialEvent(st.type, false, st.param, st.time);
        }
    }
}
