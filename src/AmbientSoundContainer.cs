/*
 * Replays its AudioSource after random delays of minSoundDelay to maxSoundDelay seconds. Start
 * arms the timer, Update counts it down, and each expiry plays the sound and arms it again. Unless
 * onSpot is set, each play first moves the object to a random bearing around the audio listener,
 * at least minDistance away, aligned to the ground.
 */
using Kite;
using System;
using UnityEngine;

public class AmbientSoundContainer : SoundContainer
{
	public bool onSpot;

	public float minDistance = 50f;

	public float minSoundDelay = 5f;

	public float maxSoundDelay = 30f;

	private AudioSource audioSource;

	private float nextSound = -1f;

	private void Start()
	{
		this.audioSource = base.GetComponent<AudioSource>();
		SetupAsAddon(this.audioSource);
		this.PrepareNextTime();
	}

	private void Update()
	{
		// Only a positive timer counts down, so the initial -1 keeps Update idle until Start arms
		// it.
		if (this.nextSound > 0f)
		{
			this.nextSound -= Time.deltaTime;
			if (this.nextSound <= 0f)
			{
				this.PlayRandomSound();
				this.PrepareNextTime();
			}
		}
	}

	private void PrepareNextTime()
	{
		this.nextSound = UnityEngine.Random.Range(this.minSoundDelay, this.maxSoundDelay);
	}

	private void PlayRandomSound()
	{
		if (!this.audioSource)
		{
			return;
		}
		if (!this.onSpot)
		{
			Kite.Angle angle = Kite.Angle.FromDegrees(UnityEngine.Random.Range(-180f, 180f));
			float num = this.minDistance + Utils.Sqr(UnityEngine.Random.Range(0f, 0.1f)) * (this.audioSource.maxDistance - this.minDistance);
			Kite.Vec2 vec = (Kite.Vec2)MonoBehaviourSingleton<CameraControl>.instance.audioListener.position;
			vec += angle.ToDir() * num;
			base.transform.position = TerrainManager.AlignToGround(vec, 0f);
		}
		this.Stop();
		this.Play();
	}
}
