/// <summary>
/// Layers level music on three sources started together: ambient on channel 0, tension on 1 and
/// action on 2. Each frame the tension and action layers fade in or out, driven by combat calls and
/// enemy detection, and channel 3 carries stingers through a SoundContainer. SetupLevelMusic and
/// DropLevelMusic only flip inGame, and Update turns that flag into EnterGame, per-frame fading, or
/// a fade that ends with every channel disabled. In single-player games ended clips are rescheduled
/// after a pause of whole clip lengths, with stingers spread across the pause. Fades use unscaled
/// time, and the sources ignore listener pause.
/// </summary>
public class MusicLogic : MetaGameSingleton<MusicLogic>
{
	public float stateDuration = 3f;
	public float fadeInRatio = 1f;
	public float fadeOutRatio = -0.25f;
	public float fadeToMenuRatio = -1f;
	public float pauseMinTime = 300f;
	public float stingerToMusicRatio = 0.25f;
	private bool initialized;
	private float pauseDuration;
	private float stingerInterval;
	private SoundContainer stingerContainer;
	private UnityEngine.AudioSource[] channels = new UnityEngine.AudioSource[4];
	private bool isPlaying;
	private const float playDelay = 1f;
	private int readyCountdown;
	private float tensionCountdown;
	private float actionCountdown;
	private bool inGame;
	private bool silentInGame;
	private bool prevInGame;
	public int stingerCount;
	public int stingerCounter;
	public float stingerCountdown;
	private float clipLength = 1f;
	private bool tension;
	private void Start()
	{
		MusicChannel[] musicChannels = GetComponentsInChildren<MusicChannel>();
		for (int i = 0; i < musicChannels.Length; i++)
		{
			channels[(int)musicChannels[i].channelMode] = musicChannels[i].gameObject.GetComponent<UnityEngine.AudioSource>();
			channels[(int)musicChannels[i].channelMode].loop = false;
			channels[(int)musicChannels[i].channelMode].ignoreListenerPause = true;
		}
		stingerContainer = channels[3].gameObject.GetComponent<SoundContainer>();
		stingerContainer.SetupAsAddon(channels[3]);
		stingerContainer.soundSource.ignoreListenerPause = true;
		channels[3].volume = 1f;
	}
	private void Reset()
	{
		initialized = false;
		readyCountdown = 0;
		isPlaying = false;
		tensionCountdown = 0f;
		actionCountdown = 0f;
		stingerCounter = 0;
		stingerCountdown = 0f;
		channels[0].volume = 1f;
		for (int i = 1; i < 3; i++)
		{
			channels[i].volume = 0f;
		}
	}
	private void Setup()
	{
		for (int i = 0; i < 4; i++)
		{
			// clipLength keeps the largest length seen, starting from 1 and carrying over from
			// earlier calls.
			clipLength = UnityEngine.Mathf.Max(clipLength, (channels[i].clip != null) ? channels[i].clip.length : 0f);
		}
		// Example with the defaults and a 120 s clip: 3 clips give a 360 s pause and stingers are
		// spaced 30 s apart, so there are 12 intervals. The decrement leaves 11 stingers, at 30 s
		// through 330 s, before the music restarts at 360 s.
		float pauseClipCount = UnityEngine.Mathf.Ceil(pauseMinTime / clipLength);
		pauseDuration = pauseClipCount * clipLength;
		float stingerSpacing = clipLength * stingerToMusicRatio;
		stingerCount = UnityEngine.Mathf.Max(UnityEngine.Mathf.RoundToInt(pauseDuration / stingerSpacing), 1);
		stingerInterval = pauseDuration / stingerCount;
		stingerCount--;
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
			Setup();
			PlayMusic(1f);
			initialized = true;
		}
	}
	/// <summary>
	/// Also true when only silentInGame is set, and MenuMusicLogic reads this to fade the menu
	/// music even though no level music plays here.
	/// </summary>
	internal bool InGame => inGame || silentInGame;
	internal bool SilentInGame
	{
		set
		{
			silentInGame = value;
		}
	}
	private void Update()
	{
		if (inGame)
		{
			if (!prevInGame)
				EnterGame();
			UpdateInGame();
		}
		else
		{
			UpdateExitGame();
		}
		prevInGame = inGame;
	}
	private void UpdateInGame()
	{
		Initialize();
		if (initialized && MonoBehaviourSingleton<GameLogic>.instance)
		{
			UpdateSegments();
			if (actionCountdown > 0f)
				actionCountdown -= UnityEngine.Time.unscaledDeltaTime;
			tension = false;
			// Combat keeps tension on; otherwise tension is on while the local team detects any of
			// the other teams.
			if (actionCountdown > 0f)
			{
				tension = true;
			}
			else
			{
				int localTeam = (int)MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
				for (int i = 0; i < 4; i++)
				{
					if (i != localTeam && MonoBehaviourSingleton<GameLogic>.instance.proximitySystem != null && MonoBehaviourSingleton<GameLogic>.instance.proximitySystem.teamDetectionMatrix[localTeam, i])
					{
						tension = true;
						break;
					}
				}
			}
			if (tension)
			{
				// Tension then holds for stateDuration seconds after the last frame it was seen.
				tensionCountdown = stateDuration;
			}
			else if (tensionCountdown > 0f)
			{
				tensionCountdown -= UnityEngine.Time.unscaledDeltaTime;
			}
			float actionFadeRate = (actionCountdown > 0f) ? fadeInRatio : fadeOutRatio;
			float actionVolume = channels[2].volume;
			float tensionFadeRate = (tensionCountdown > 0f) ? fadeInRatio : fadeOutRatio;
			float tensionVolume = channels[1].volume;
			// Example with the defaults: the action layer reaches full volume 1 s after
			// ActivateCombat. Once the 3 s countdown ends, it takes 4 s to fade from full to
			// silent at -0.25 per second.
			channels[2].volume = UnityEngine.Mathf.Clamp(actionVolume + actionFadeRate * UnityEngine.Time.unscaledDeltaTime, 0f, 1f);
			channels[1].volume = UnityEngine.Mathf.Clamp(tensionVolume + tensionFadeRate * UnityEngine.Time.unscaledDeltaTime, 0f, 1f);
		}
	}
	internal void ActivateCombat()
	{
		// Repeated calls keep resetting the countdown, so the action layer stays up for
		// stateDuration after the last call.
		actionCountdown = stateDuration;
	}
	private void UpdateSegments()
	{
		if (Multiplayer.instance.IsMultiplayerGame)
			return;
		if (isPlaying)
		{
			// The clips have ended, so the next play is scheduled after the whole pause and the
			// stinger countdown is armed for that pause.
			if (!IsMusicPlaying())
			{
				PlayMusic(pauseDuration);
				stingerCountdown = stingerInterval;
				stingerCounter = stingerCount;
				isPlaying = false;
			}
		}
		else if (IsMusicPlaying())
		{
			isPlaying = true;
		}
		else if (stingerCounter > 0)
		{
			stingerCountdown -= UnityEngine.Time.unscaledDeltaTime;
			if (stingerCountdown <= 0f)
			{
				stingerCountdown = stingerInterval;
				stingerCounter--;
				// During tension the interval still elapses and counts down, but its stinger is
				// not played.
				if (!tension)
				{
					stingerContainer.Play();
				}
			}
		}
	}
	private void PlayMusic(float startDelay)
	{
		stingerContainer.Stop();
		double startTime = UnityEngine.AudioSettings.dspTime + startDelay;
		// All three layers share one DSP start time, so they stay aligned while only their volumes
		// change.
		for (int i = 0; i < 3; i++)
		{
			channels[i].Stop();
			channels[i].PlayScheduled(startTime);
		}
	}
	private bool IsMusicPlaying()
	{
		// Requiring time above zero keeps a source that is still waiting on its scheduled start
		// from counting as playing.
		return channels[0].isPlaying && channels[0].time > 0f;
	}
	private void EnterGame()
	{
		// Reset zeroes readyCountdown, so the next Initialize runs Setup again and schedules the
		// music 1 s ahead.
		Reset();
		Setup();
		for (int i = 0; i < 4; i++)
		{
			channels[i].enabled = true;
		}
	}
	internal void SetupLevelMusic(UnityEngine.AudioClip ambient, UnityEngine.AudioClip tension, UnityEngine.AudioClip action)
	{
		channels[0].clip = ambient;
		channels[1].clip = tension;
		channels[2].clip = action;
		inGame = true;
	}
	internal void DropLevelMusic()
	{
		inGame = false;
	}
	private void UpdateExitGame()
	{
		float actionVolume = UnityEngine.Mathf.Clamp(channels[2].volume + fadeToMenuRatio * UnityEngine.Time.unscaledDeltaTime, 0f, 1f);
		float tensionVolume = UnityEngine.Mathf.Clamp(channels[1].volume + fadeToMenuRatio * UnityEngine.Time.unscaledDeltaTime, 0f, 1f);
		float ambientVolume = UnityEngine.Mathf.Clamp(channels[0].volume + fadeToMenuRatio * UnityEngine.Time.unscaledDeltaTime, 0f, 1f);
		// Channel 3 is not faded; all four channels are disabled once ambient would reach zero,
		// about 1 s from full at the default rate.
		if (ambientVolume > 0f)
		{
			channels[2].volume = actionVolume;
			channels[1].volume = tensionVolume;
			channels[0].volume = ambientVolume;
		}
		else
		{
			for (int i = 0; i < 4; i++)
			{
				channels[i].enabled = false;
			}
		}
	}
}
