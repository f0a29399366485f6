/// <summary>
/// Plays the menu theme on two pairs of sources, channels 0 with 1 and channels 2 with 3, which
/// hand off to each other. When the playing pair passes half of channel 0's clip length, the other
/// pair is scheduled on the audio clock to start as the first ends, jumping to cutLength. In each
/// pair the second source is a layer that fades with the game state. While MusicLogic reports being
/// in game, all four sources fade out, then stop and are disabled. Leaving the game resets the
/// state and restarts the cycle a few frames later.
/// </summary>
public class MenuMusicLogic : MetaGameSingleton<MenuMusicLogic>
{
	public float fadeInTime = 1f;
	public float fadeOutTime = -1f;
	/// <summary>
	/// Sample position both sources of a pair jump to when a hand-off starts them; the very first
	/// playback starts from the beginning instead.
	/// </summary>
	public int cutLength = 1344000;
	private bool initialized;
	private UnityEngine.AudioSource[] channels = new UnityEngine.AudioSource[4];
	private const float playDelay = 1f;
	/// <summary>
	/// Number of Initialize calls skipped before the first PlayMusic; ReturnFromGame sets it back
	/// to 3.
	/// </summary>
	private int readyCountdown = 3;
	private float mainThemeLength;
	private int currentSegment = 0;
	private float fadeInRatio = 1f;
	private float fadeOutRatio = -1f;
	public float currentTime = 0f;
	private double scheduledTime = 0;
	private const double scheduleTolerance = 1;
	private bool prevInGame;
	private void Start()
	{
		MenuMusicChannel[] menuChannels = GetComponentsInChildren<MenuMusicChannel>();
		for (int i = 0; i < menuChannels.Length; i++)
		{
			// Sources are indexed by each child's channelMode, which PlayMusic's start and start +
			// 1 depend on.
			channels[(int)menuChannels[i].channelMode] = menuChannels[i].gameObject.GetComponent<UnityEngine.AudioSource>();
			channels[(int)menuChannels[i].channelMode].volume = 1f;
			channels[(int)menuChannels[i].channelMode].loop = false;
		}
		mainThemeLength = channels[0].clip.length;
		currentSegment = 0;
		fadeInRatio = 1f / fadeInTime;
		fadeOutRatio = 1f / fadeOutTime;
	}
	private void ReturnFromGame()
	{
		initialized = false;
		readyCountdown = 3;
		currentSegment = 0;
		for (int i = 0; i < 4; i++)
		{
			channels[i].enabled = true;
		}
		channels[0].volume = 1f;
		channels[2].volume = 1f;
		channels[1].volume = 0f;
		channels[3].volume = 0f;
	}
	private void Initialize()
	{
		if (!initialized)
		{
			if (readyCountdown > 0)
			{
				readyCountdown--;
				return;
			}
			PlayMusic(1f, currentSegment, false);
			initialized = true;
		}
	}
	private void Update()
	{
		if (MetaGameSingleton<MusicLogic>.instance)
		{
			if (MetaGameSingleton<MusicLogic>.instance.InGame)
			{
				UpdateInGame();
			}
			else
			{
				if (prevInGame)
					ReturnFromGame();
				UpdateMenu();
			}
			prevInGame = MetaGameSingleton<MusicLogic>.instance.InGame;
		}
	}
	private void UpdateMenu()
	{
		Initialize();
		if (!initialized)
			return;
		currentTime = channels[currentSegment].time;
		// A source that is playing but still at time zero more than scheduleTolerance seconds
		// after its scheduled start counts as stalled. The cycle then restarts from segment 0 on
		// the next Initialize, because the countdown is already spent.
		if (channels[currentSegment].isPlaying && currentTime == 0f)
		{
			double dspTime = UnityEngine.AudioSettings.dspTime;
			if (dspTime - scheduledTime > scheduleTolerance)
			{
				initialized = false;
				currentSegment = 0;
				return;
			}
		}
		if (currentTime > mainThemeLength * 0.5f)
		{
			// Toggles between 0 and 2. Example: with a 120 s theme, at 60.1 s the other pair is
			// scheduled 59.9 s ahead, so it begins as the current pair ends.
			currentSegment = (currentSegment + 2) % 4;
			PlayMusic(mainThemeLength - currentTime, currentSegment, true);
		}
		UpdateAction();
	}
	private void PlayMusic(float startDelay, int start, bool cut)
	{
		double dspTime = UnityEngine.AudioSettings.dspTime;
		scheduledTime = dspTime + startDelay;
		for (int i = 0; i < 2; i++)
		{
			channels[start + i].PlayScheduled(scheduledTime);
		}
		if (cut)
		{
			for (int i = 0; i < 2; i++)
			{
				channels[start + i].timeSamples = cutLength;
			}
		}
	}
	private bool FadeToAmbient()
	{
		MetaGame.GameState gameState = MetaGameSingleton<MetaGame>.instance.gameState;
		return (gameState == MetaGame.GameState.CampaignMenu || gameState == MetaGame.GameState.Briefing || gameState == MetaGame.GameState.CreateGame || gameState == MetaGame.GameState.ConnectToServer || gameState == MetaGame.GameState.GamePlay);
	}
	private void UpdateAction()
	{
		float fadeRatio = FadeToAmbient() ? fadeOutRatio : fadeInRatio;
		float actionVolume = channels[1].volume;
		// Both action layers follow channel 1's current volume, so they stay equal. With the
		// default times each step is plus or minus one unit per second.
		channels[1].volume = UnityEngine.Mathf.Clamp(actionVolume + fadeRatio * UnityEngine.Time.deltaTime, 0f, 1f);
		channels[3].volume = UnityEngine.Mathf.Clamp(actionVolume + fadeRatio * UnityEngine.Time.deltaTime, 0f, 1f);
	}
	private void UpdateInGame()
	{
		if (channels[0].enabled)
		{
			float ambientVolume = UnityEngine.Mathf.Clamp(channels[0].volume + fadeOutRatio * UnityEngine.Time.deltaTime, 0f, 1f);
			float actionVolume = UnityEngine.Mathf.Clamp(channels[1].volume + fadeOutRatio * UnityEngine.Time.deltaTime, 0f, 1f);
			if (ambientVolume > 0f)
			{
				channels[0].volume = ambientVolume;
				channels[2].volume = ambientVolume;
				channels[1].volume = actionVolume;
				channels[3].volume = actionVolume;
			}
			else
			{
				// Once ambient reaches zero the sources are stopped and disabled, and the enabled
				// check above keeps this from repeating until ReturnFromGame.
				for (int i = 0; i < 4; i++)
				{
					channels[i].Stop();
					channels[i].enabled = false;
				}
			}
		}
	}
}
