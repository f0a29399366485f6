/*
 * Passes its three clips to MusicLogic once, after skipping three Update frames, and drops the
 * level music on destroy.
 */
using UnityEngine;

public class LevelMusicContainer : MonoBehaviour
{
	public AudioClip ambient;

	public AudioClip tension;

	public AudioClip action;

	private bool initialized;

	/// <summary>
	/// Frames skipped before setup; initialized is set even without MusicLogic, so setup is not
	/// retried.
	/// </summary>
	private int readyCountdown = 3;

	private void Update()
	{
		if (this.initialized)
		{
			return;
		}
		if (this.readyCountdown > 0)
		{
			this.readyCountdown--;
			return;
		}
		if (MetaGameSingleton<MusicLogic>.instance)
		{
			MetaGameSingleton<MusicLogic>.instance.SetupLevelMusic(this.ambient, this.tension, this.action);
		}
		this.initialized = true;
	}

	private void OnDestroy()
	{
		if (MetaGameSingleton<MusicLogic>.instance)
		{
			MetaGameSingleton<MusicLogic>.instance.DropLevelMusic();
		}
	}
}
