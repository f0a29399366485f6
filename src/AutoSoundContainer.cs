/*
 * Plays its attached AudioSource once at Start, and does nothing without one.
 */
using UnityEngine;

public class AutoSoundContainer : SoundContainer
{
	private void Start()
	{
		AudioSource component = base.GetComponent<AudioSource>();
		if (component)
		{
			SetupAsAddon(component);
			this.Play();
		}
	}
}
