/*
 * Holds one looping sound's target volume and pitch, and asks the SoundPool singleton for a source
 * on each update where it should play. The pool assigns soundSource, and UpdateSound applies the
 * stored values to it, restarting the clip whenever the source is idle.
 */
using UnityEngine;

public class PooledSoundLoop : MonoBehaviour, PooledSoundOwner
{
	public UnityEngine.GameObject prototypeContainer;
	[UnityEngine.Space]
	public SoundPool.SoundClass soundClass = SoundPool.SoundClass.LightImpact;
	[UnityEngine.Range(0.5f, 2f)]
	public float priorityShift = 1f;
	internal UnityEngine.AudioSource prototype;
	private UnityEngine.AudioClip clip;
	internal float volume = 1f;
	internal float pitch = 1f;
	internal UnityEngine.AudioSource soundSource;
	internal float currentPriority;
	internal void InitializePooledLoop(UnityEngine.AudioClip clip)
	{
		this.prototype = ((!(prototypeContainer == null)) ? prototypeContainer.GetComponent<UnityEngine.AudioSource>() : null);
		if (clip)
		{
			this.clip = clip;
		}
		else
		{
			// With no clip given the prototype's clip is used, so prototypeContainer must then
			// hold an AudioSource.
			this.clip = prototype.clip;
		}
	}
	internal float GetBaseVolume()
	{
		return prototype ? prototype.volume : 1f;
	}
	internal void UpdatePooledLoop(UnityEngine.Transform at, bool play, float volume, float pitch, bool updatePitch)
	{
		// Volume drops to zero when not playing, so a source that is still assigned goes silent as
		// well as being stopped.
		this.volume = (play ? volume : 0f);
		if (updatePitch)
		{
			this.pitch = pitch;
		}
		if (play)
		{
			MonoBehaviourSingleton<SoundPool>.instance.RequestLoop(this, soundClass);
		}
		else if (soundSource && soundSource.isPlaying)
		{
			soundSource.Stop();
		}
	}
	internal void UpdateSound()
	{
		if (soundSource)
		{
			if (!soundSource.isPlaying)
			{
				soundSource.clip = clip;
				soundSource.enabled = true;
				soundSource.Play();
			}
			soundSource.volume = volume;
			soundSource.pitch = pitch;
		}
	}
	public void RevokeSound()
	{
		if (soundSource != null)
		{
			soundSource.Stop();
			soundSource = null;
		}
	}
}
