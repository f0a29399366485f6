/*
 * Runs the title sequence as a small state machine. Start loads three intro movies from the Movies
 * bundle and calls Step, which plays the next movie. Step also switches to loading profile and
 * settings after the last movie, or at once if VideosPlayed is already set. Update advances when a
 * movie ends or, after the first launch, on any key. It then waits for Settings and PlayerProfile
 * to report initialized before loading the MetaGame scene additively.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

public class TitleUI : MonoBehaviourSingleton<TitleUI>
{
    private enum State
    {
        DisplayingWarning,
        PlayingVideos,
        WaitingForEngage,
        InitializingStorage,
        LoadingProfileAndSettings,
        LoadingMetaGame
    }

    /// <summary>
    /// Intro movies, played in this order from Assets/Movies/TitleMenu.
    /// </summary>
    private readonly string[] mediaNames =
    {
        "QUATETRO.mp4", "KITE.mp4", "SU4.mp4"
    };

    [Header("Prefabs to instantiate before loading MetaGame")]
    public GameObject profilePrefab;
    public GameObject settingsPrefab;

    [Header("Platform independent UI")]
    public GameObject canvas;

    public GameObject imageObject;
    public GameObject animObject;

    [Header("Xbox title screen UI")]
    public GameObject playPrompt;

    public Text playPromptText;
    public Text switchProfileText;
    public GameObject signInDialog;
    public Text signInDialogText;

    private State state;
    /// <summary>
    /// -1 means nothing has played; Step increments before use, so the first movie is index 0.
    /// </summary>
    private int currentMovieID = -1;
    private VideoClip[] movies;
    private VideoPlayer videoPlayer;
    private AudioSource audioSource;
    private bool areVideosSkippable;
    public static bool TitleUIEnded { get; set; }
    /// <summary>
    /// Static, so it survives a return to the title and skips the movies on later visits.
    /// </summary>
    private static bool VideosPlayed { get; set; }
    public static bool WasEngagedWithController { get; private set; }

    static TitleUI()
    {
        VideosPlayed = false;
        TitleUIEnded = true;
    }

    private void Start()
    {
        Debug.Log("Version: " + GameParams.finalVersionText);

        Cursor.visible = false;

        TitleUIEnded = false;
        MetaGame.isQuittingToTitle = false;

        SetVideoSkippable();

        videoPlayer = canvas.transform.Find("MovieUI").GetComponent<VideoPlayer>();
        // Clears the movie target to black before the first frame.
        Graphics.Blit(Texture2D.blackTexture, videoPlayer.targetTexture);

        audioSource = canvas.transform.Find("MovieUI").GetComponent<AudioSource>();

        movies = new VideoClip[mediaNames.Length];

        for (int i = 0; i < mediaNames.Length; i++)
        {
            movies[i] = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Movies, "Assets/Movies/TitleMenu/" + mediaNames[i]);
        }

        // Start state machine
        Step();
    }

    /// <summary>
    /// Movies can be skipped only if the "FirstRun" key already exists. The first launch writes it,
    /// so only that launch forces the full intro.
    /// </summary>
    private void SetVideoSkippable()
    {
        areVideosSkippable = PlayerPrefs.HasKey("FirstRun");

        if (!areVideosSkippable)
        {
            PlayerPrefs.SetInt("FirstRun", 1);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// From -1 Step plays movie 0. After movie 2 the ID becomes 3, equal to the movie count, so
    /// loading begins. The guard then makes later calls do nothing.
    /// </summary>
    private void Step()
    {
        if (currentMovieID >= mediaNames.Length)
        {
            return;
        }

        StopSound();
        currentMovieID++;

        // Setting VideosPlayed here makes every later title visit skip straight to loading.
        if (currentMovieID == mediaNames.Length || VideosPlayed)
        {
            VideosPlayed = true;
            LoadProfileAndSettings();
        }
        else
        {
            PlayVideo();
        }
    }

    private void StopSound()
    {
        if (currentMovieID >= 0)
        {
            videoPlayer.Stop();
            audioSource.Stop();
        }
    }

    private void LoadProfileAndSettings()
    {
        ShowLoadingUI();

        Instantiate(profilePrefab);
        Instantiate(settingsPrefab);

        state = State.LoadingProfileAndSettings;
    }

    private void LoadMetaGame()
    {
        SceneManager.LoadSceneAsync("MetaGame", LoadSceneMode.Additive);

        state = State.LoadingMetaGame;
    }

    private void PlayVideo()
    {
        videoPlayer.clip = movies[currentMovieID];

        // Assign the audio source to VideoPlayer
        videoPlayer.SetTargetAudioSource(0, audioSource);
        videoPlayer.Play();

        state = State.PlayingVideos;
    }

    private void Update()
    {
        switch (state)
        {
            case State.DisplayingWarning:
                state = State.PlayingVideos;
                break;
            case State.PlayingVideos:
                // A prepared player that is no longer playing means the movie has finished. On a
                // skip, this records whether a joystick button caused it.
                if ((currentMovieID < mediaNames.Length && videoPlayer.isPrepared && !videoPlayer.isPlaying) || (areVideosSkippable && Input.anyKeyDown))
                {
                    WasEngagedWithController = GetAnyJoystickButtonDown();
                    Step();
                }
                break;
            case State.WaitingForEngage:
                state = State.LoadingProfileAndSettings;
                break;
            case State.InitializingStorage:
                state = State.LoadingProfileAndSettings;
                break;
            case State.LoadingProfileAndSettings:
                // MetaGame loads only after both singletons report initialized.
                if (MetaGameSingleton<Settings>.instance.initialized && MetaGameSingleton<PlayerProfile>.instance.initialized)
                {
                    LoadMetaGame();
                }
                break;
            case State.LoadingMetaGame:
                break;
            default:
                // Reached only for a value outside the declared states.
                throw new ArgumentOutOfRangeException();
        }
    }

    // See http://answers.unity3d.com/questions/17766/detecting-button-press-on-xbox-360-controller.html
    private static bool GetAnyJoystickButtonDown()
    {
        // Tests the 20 codes from JoystickButton0 through JoystickButton19 inclusive.
        for (var buttonKeyCode = KeyCode.JoystickButton0; buttonKeyCode <= KeyCode.JoystickButton19; buttonKeyCode++)
        {
            if (Input.GetKeyDown(buttonKeyCode))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Swaps the movie for the loading image and animation, and hides the Xbox prompts.
    /// </summary>
    private void ShowLoadingUI()
    {
        imageObject.SetActive(true);
        animObject.SetActive(true);
        playPrompt.SetActive(false);
        signInDialog.SetActive(false);
        videoPlayer.gameObject.SetActive(false);
    }
}
