// Stand-in for the Unity engine: AudioSource; keeps its settings and plays silently, isPlaying until the clip's length has passed.
namespace UnityEngine
{
	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public int priority { get; set; } = 128;
		public float spatialBlend { get; set; }
		public float spread { get; set; }
		public float minDistance { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public AudioRolloffMode rolloffMode { get; set; }
		public bool ignoreListenerPause { get; set; }
		public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
		readonly System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve> curves = new System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve>();

		bool playing, paused;
		float startTime, pausedAt;
		float Now => Time.unscaledTime;
		float Elapsed => ((paused ? pausedAt : Now) - startTime) * Mathf.Abs(pitch);

		public bool isPlaying => playing && !paused && clip != null && (loop || Elapsed < clip.length);
		public float time
		{
			get { if (!playing || clip == null || clip.length <= 0f) return 0f; float e = Elapsed; return loop ? e % clip.length : Mathf.Min(e, clip.length); }
			set { startTime = (paused ? pausedAt : Now) - value / Mathf.Max(Mathf.Abs(pitch), 0.0001f); }
		}
		public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set { if (clip != null) time = (float)value / clip.frequency; } }

		public void Play() { PlayDelayed(0f); }
		public void Play(ulong delay) { PlayDelayed(delay / 44100f); }
		public void PlayDelayed(float delay) { playing = true; paused = false; startTime = Now + delay; }
		public void PlayScheduled(double time) { PlayDelayed(Mathf.Max(0f, (float)(time - Now))); }
		/// <summary>
		/// PlayOneShot does nothing in this stub and leaves clip and isPlaying unchanged. Unity
		/// plays the given clip once through this source.
		/// </summary>
		public void PlayOneShot(AudioClip clip) { }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }
		public void Stop() { playing = false; paused = false; }
		public void Pause() { if (playing && !paused) { paused = true; pausedAt = Now; } }
		public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { curves[type] = curve; }
		public AnimationCurve GetCustomCurve(AudioSourceCurveType type) { return curves.TryGetValue(type, out var c) ? c : null; }
	}
}
