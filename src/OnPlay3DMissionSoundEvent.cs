using UnityEngine;

internal class OnPlay3DMissionSoundEvent : ServerEvent
{
	private readonly string soundName;

	internal OnPlay3DMissionSoundEvent(string soundName)
	{
		this.soundName = soundName;
	}

	internal override void Dispatch()
	{
		// The named sound is an AudioSource placed in the level under that name.
		var go = GameObject.Find(soundName);
		var source = go ? go.GetComponent<AudioSource>() : null;
		if (source)
			source.Play();
		else
			Debug.LogWarning("OnPlay3DMissionSoundEvent: no sound named " + soundName);
	}
}
