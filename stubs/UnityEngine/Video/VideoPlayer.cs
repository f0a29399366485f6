// Stand-in for the Unity engine: VideoPlayer; shows nothing, plays silently and is playing until the clip's length has passed. With no clip (missing art) it is prepared at once and plays nothing.
namespace UnityEngine.Video
{
	public sealed class VideoPlayer : Behaviour
	{
		public delegate void EventHandler(VideoPlayer source);
		public event EventHandler loopPointReached;
		public event EventHandler prepareCompleted;
		public VideoClip clip { get; set; }
		public string url { get; set; }
		public bool isLooping { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float playbackSpeed { get; set; } = 1f;
		public RenderTexture targetTexture { get; set; }
		public VideoRenderMode renderMode { get; set; } = VideoRenderMode.RenderTexture;
		public bool isPrepared { get; private set; }
		readonly System.Collections.Generic.Dictionary<ushort, AudioSource> audioTargets = new System.Collections.Generic.Dictionary<ushort, AudioSource>();
		bool playing;
		float startTime;

		float Elapsed => (Time.unscaledTime - startTime) * playbackSpeed;
		public bool isPlaying
		{
			get
			{
				if (!playing || clip == null) return false;
				if (isLooping || Elapsed < clip.length) return true;
				playing = false;
				// Raised only when isPlaying is read after the end, and never while looping; Unity
				// raises it on its own at every loop point.
				loopPointReached?.Invoke(this);
				return false;
			}
		}
		public double time => playing && clip != null ? (isLooping && clip.length > 0 ? Elapsed % clip.length : System.Math.Min(Elapsed, clip.length)) : 0.0;

		public void Prepare() { if (isPrepared) return; isPrepared = true; prepareCompleted?.Invoke(this); }
		/// <summary>
		/// The url is ignored here: with no clip, nothing plays.
		/// </summary>
		public void Play() { Prepare(); playing = clip != null; startTime = Time.unscaledTime; }
		public void Stop() { playing = false; isPrepared = false; }
		public void Pause() { playing = false; }
		public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { audioTargets[trackIndex] = source; }
	}
}
