/// <summary>
/// Plays randomly chosen clips through AudioSources borrowed from the SoundPool singleton. Setup
/// stores the sound settings and builds a 5-key rolloff curve. SetupShared copies those settings
/// from a parent, so both instances route Play through the parent's single pooled source. That
/// source is requested and configured on the first Play and kept until RevokeSound drops it.
/// PooledSoundContainer plays serialized sounds on a fresh pooled source on each call, taking
/// volume and distances from a given source.
/// </summary>
public class PooledSound : PooledSoundOwner
{
	private float volume;
	private float minDist;
	private float maxDist;
	private float priorityShift;
	private bool nonRepeating;
	private UnityEngine.AnimationCurve rolloffCurve;
	private UnityEngine.AnimationCurve filterCurve;
	private UnityEngine.Transform attachTo;
	private SoundPool.SoundClass soundClass;
	private PooledSound parentContainer;
	internal UnityEngine.AudioSource soundSource;
	private SoundRandomizer randomizer = new SoundRandomizer();
	internal float minPitch = 1f;
	internal float maxPitch = 1f;
	private float basePitch = 1f;
	internal void Setup(UnityEngine.Transform attachTo, UnityEngine.AudioClip[] sounds, SoundPool.SoundClass soundClass, float volume, float minDist, float maxDist, float priorityShift, UnityEngine.AnimationCurve filter)
	{
		this.soundClass = soundClass;
		this.volume = volume;
		this.minDist = minDist;
		this.maxDist = maxDist;
		this.priorityShift = priorityShift;
		this.rolloffCurve = RolloffCorrection.GenerateCurve(minDist, maxDist, 5);
		this.filterCurve = filter;
		this.attachTo = attachTo;
		SetClips(sounds);
	}
	internal void SetupShared(PooledSound source, UnityEngine.AudioClip[] sounds)
	{
		this.parentContainer = source;
		this.soundClass = parentContainer.soundClass;
		this.volume = parentContainer.volume;
		this.minDist = parentContainer.minDist;
		this.maxDist = parentContainer.maxDist;
		this.priorityShift = parentContainer.priorityShift;
		this.rolloffCurve = RolloffCorrection.GenerateCurve(minDist, maxDist, 5);
		this.filterCurve = parentContainer.filterCurve;
		this.attachTo = parentContainer.attachTo;
		SetClips(sounds);
	}
	internal void SetClips(UnityEngine.AudioClip[] sounds)
	{
		randomizer.SetClips(sounds, nonRepeating);
	}
	internal void AttachTo(UnityEngine.Transform attachment)
	{
		this.attachTo = attachment;
		if (soundSource)
		{
			soundSource.transform.position = attachTo.position;
		}
	}
	internal void Play(bool stopBeforePlay)
	{
		if (randomizer.IsValid())
		{
			// Shared instances use the parent's source, so siblings play in turn on one source.
			PooledSound pooledSound = (!(parentContainer == null)) ? parentContainer : this;
			if (pooledSound.soundSource == null)
			{
				pooledSound.soundSource = MonoBehaviourSingleton<SoundPool>.instance.RequestAudioSource(soundClass, attachTo, volume, minDist, maxDist, priorityShift, pooledSound, null);
				if (pooledSound.soundSource)
				{
					pooledSound.soundSource.volume = volume;
					pooledSound.soundSource.minDistance = minDist;
					pooledSound.soundSource.maxDistance = maxDist;
					pooledSound.soundSource.SetCustomCurve(UnityEngine.AudioSourceCurveType.CustomRolloff, rolloffCurve);
					pooledSound.soundSource.rolloffMode = UnityEngine.AudioRolloffMode.Custom;
					// The low-pass filter is set only when a filter curve was given and the source
					// carries the component.
					if (filterCurve != null)
					{
						UnityEngine.AudioLowPassFilter lowPassFilter = pooledSound.soundSource.GetComponent<UnityEngine.AudioLowPassFilter>();
						if (lowPassFilter)
						{
							lowPassFilter.enabled = true;
							lowPassFilter.customCutoffCurve = filterCurve;
						}
					}
				}
			}
			if (pooledSound.soundSource)
			{
				if (stopBeforePlay && pooledSound.soundSource.isPlaying)
				{
					pooledSound.soundSource.Stop();
				}
				pooledSound.soundSource.enabled = true;
				pooledSound.soundSource.clip = randomizer.GetNextClip();
				// Example: basePitch 1 and a range of 0.9 to 1.1 give a pitch between 0.9 and 1.1;
				// with the defaults the pitch is 1.
				pooledSound.soundSource.pitch = basePitch * UnityEngine.Random.Range(minPitch, maxPitch);
				pooledSound.soundSource.Play();
			}
		}
	}
	internal void Stop()
	{
		// Acts on this instance's own source reference, and only while it is playing.
		if (soundSource && soundSource.isPlaying)
		{
			soundSource.Stop();
			soundSource.enabled = false;
		}
	}
	public void RevokeSound()
	{
		if (soundSource != null)
		{
			// Dropping the reference makes the next Play request a new source from the pool.
			soundSource.Stop();
			soundSource = null;
		}
	}
}
public class PooledSoundContainer : SoundContainer
{
	[UnityEngine.Space]
	public SoundPool.SoundClass soundClass = SoundPool.SoundClass.LightImpact;
	[UnityEngine.Range(0.5f, 2f)]
	public float priorityShift = 1f;
	internal void PlayPooled(UnityEngine.Transform at, UnityEngine.AudioSource source)
	{
		// The randomizer is rebuilt from the serialized sounds on every call, so edits to sounds
		// apply on the next play.
		randomizer.SetupAddonClips(sounds, nonRepeating);
		if (!randomizer.IsValid())
			return;
		float minDistance = source.minDistance;
		float maxDistance = source.maxDistance;
		// No owner is passed and the returned source is not kept, so each call plays on whatever
		// source the pool hands out.
		UnityEngine.AudioSource audioSource = MonoBehaviourSingleton<SoundPool>.instance.RequestAudioSource(soundClass, at, source.volume, minDistance, maxDistance, priorityShift, null, source);
		if (audioSource)
		{
			audioSource.enabled = true;
			audioSource.clip = randomizer.GetNextClip();
			audioSource.pitch = basePitch * UnityEngine.Random.Range(minPitch, maxPitch);
			audioSource.Play();
		}
	}
}
