/*
 * Plays randomly chosen clips, taken from SoundRecord entries or a passed array, through one
 * AudioSource that is enabled only while sounding. Setup creates a child GameObject with a 3D
 * source and custom rolloff, while SetupAsAddon reuses an existing source. Each play registers the
 * container in a static slot list. ClientUpdate walks that list, disabling each finished source
 * and freeing its slot, so it must be called regularly for this to happen.
 */
using System.Collections.Generic;

[System.Serializable]
public class SoundRecord
{
	public UnityEngine.AudioClip sound;
	public float weight = 1f;
	public float counter { get => weight; set => weight = value; }
	public SoundRecord(UnityEngine.AudioClip sound)
	{
		this.sound = sound;
	}
}

public class SoundContainer : UnityEngine.MonoBehaviour
{
	[UnityEngine.Range(0.1f, 3f)]
	public float minPitch = 1f;
	[UnityEngine.Range(0.1f, 3f)]
	public float maxPitch = 1f;
	[UnityEngine.Tooltip("Sounds with least playback counter should be played")]
	public bool nonRepeating;
	public SoundRecord[] sounds;
	private UnityEngine.GameObject soundContainer;
	internal UnityEngine.AudioSource soundSource;
	protected SoundRandomizer randomizer = new SoundRandomizer();
	internal float basePitch = 1f;
	internal const int rolloffCurveNodeCount = 5;
	private int monitorIndex = -1;
	private static List<SoundContainer> soundsToMonitor = new List<SoundContainer>();
	internal void Setup(UnityEngine.AudioClip[] sounds, UnityEngine.Audio.AudioMixerGroup mixerGroup, float volume, float minDist, float maxDist)
	{
		soundContainer = new UnityEngine.GameObject("SoundContainer");
		soundContainer.transform.parent = base.gameObject.transform;
		soundContainer.transform.localPosition = UnityEngine.Vector3.zero;
		// The object stays inactive while the source and clips are configured, then is reactivated
		// with the source disabled until a play enables it.
		soundContainer.SetActive(false);
		soundSource = soundContainer.AddComponent<UnityEngine.AudioSource>();
		soundSource.playOnAwake = false;
		soundSource.loop = false;
		soundSource.priority = 128;
		soundSource.outputAudioMixerGroup = mixerGroup;
		soundSource.clip = null;
		soundSource.volume = volume;
		soundSource.spatialBlend = 1f;
		soundSource.minDistance = minDist;
		soundSource.maxDistance = maxDist;
		soundSource.SetCustomCurve(UnityEngine.AudioSourceCurveType.CustomRolloff, RolloffCorrection.GenerateCurve(minDist, maxDist, rolloffCurveNodeCount));
		soundSource.rolloffMode = UnityEngine.AudioRolloffMode.Custom;
		SetClips(sounds);
		soundContainer.SetActive(true);
		soundSource.enabled = false;
	}
	internal void SetupAsAddon(UnityEngine.AudioSource soundSource)
	{
		this.soundSource = soundSource;
		// Clips come from the serialized sounds, not from a passed array, and the given source
		// stays disabled until the first play.
		randomizer.SetupAddonClips(sounds, nonRepeating);
		if (soundSource)
		{
			soundSource.enabled = false;
		}
	}
	internal void SetClips(UnityEngine.AudioClip[] sounds)
	{
		randomizer.SetClips(sounds, nonRepeating);
	}
	internal bool IsPlaying()
	{
		return soundSource && soundSource.isPlaying;
	}
	internal virtual void Play()
	{
		if (PreparePlay())
		{
			soundSource.Play();
		}
	}
	internal void PlayDelayed(float delay)
	{
		if (PreparePlay())
		{
			soundSource.PlayDelayed(delay);
		}
	}
	private bool PreparePlay()
	{
		if (soundSource && randomizer.IsValid())
		{
			// Each play claims a monitor slot. An earlier slot still held by this container is
			// resigned first.
			if (monitorIndex >= 0 && soundsToMonitor[monitorIndex] == this)
			{
				// The occupant check matters because Stop and MonitorUpdate free the slot without
				// resetting monitorIndex, and another container may have taken that slot since.
				ResignMonitoring(monitorIndex);
			}
			monitorIndex = RequestMonitoring(this);
			soundSource.clip = randomizer.GetNextClip();
			// Pitch is basePitch times a random value between minPitch and maxPitch; for example,
			// basePitch 1 with a range of 0.8 to 1.2 gives 0.8 to 1.2.
			soundSource.pitch = basePitch * UnityEngine.Random.Range(minPitch, maxPitch);
			soundSource.enabled = true;
			return true;
		}
		return false;
	}
	internal void Stop()
	{
		// A source that is not playing is left as is; one that finished on its own is handled by
		// MonitorUpdate.
		if (soundSource && soundSource.isPlaying)
		{
			soundSource.Stop();
			soundSource.enabled = false;
			ResignMonitoring(monitorIndex);
		}
	}
	internal void Pause()
	{
		if (soundSource)
		{
			soundSource.Pause();
		}
	}
	internal virtual void AttachTo(UnityEngine.Transform attachment)
	{
		if (soundContainer)
		{
			soundContainer.transform.parent = attachment;
			soundContainer.transform.localPosition = UnityEngine.Vector3.zero;
			soundContainer.transform.localRotation = UnityEngine.Quaternion.identity;
		}
	}
	private void MonitorUpdate()
	{
		if (soundSource && soundSource.enabled && !soundSource.isPlaying)
		{
			soundSource.enabled = false;
			ResignMonitoring(monitorIndex);
		}
	}
	private static int RequestMonitoring(SoundContainer sound)
	{
		Profiler.BeginSample("SoundContainer.RequestMonitoring");
		profileRequestMonitoring.Begin();
		// The first null slot is reused. Slots are only ever nulled, never removed, so the list
		// grows to the peak number of containers monitored at once.
		int index = soundsToMonitor.FindIndex(s => s == null);
		if (index < 0)
		{
			index = soundsToMonitor.Count;
			soundsToMonitor.Add(sound);
		}
		else
		{
			soundsToMonitor[index] = sound;
		}
		profileRequestMonitoring.End();
		Profiler.EndSample();
		return index;
	}
	private static void ResignMonitoring(int idx)
	{
		if (idx >= 0)
		{
			soundsToMonitor[idx] = null;
		}
	}
	internal static void ClientUpdate()
	{
		profileClientUpdate.Begin();
		for (int i = soundsToMonitor.Count - 1; i >= 0; i--)
		{
			// The check also skips containers Unity has destroyed, since their implicit bool
			// conversion is false.
			if (soundsToMonitor[i])
			{
				soundsToMonitor[i].MonitorUpdate();
			}
		}
		profileClientUpdate.End();
	}
	private static Profiler.Section profileRequestMonitoring = new Profiler.Section("SoundContainer.RequestMonitoring", Profiler.Frame.Client);
	private static Profiler.Section profileClientUpdate = new Profiler.Section("SoundContainer.ClientUpdate", Profiler.Frame.Client);
}
