/*
 * Sets MusicLogic.SilentInGame when enabled and clears it on destroy, skipping both when no
 * MusicLogic instance exists.
 */
using UnityEngine;

public class EmptyLevelMusicContainer : MonoBehaviour
{
	private void OnEnable()
	{
		if (MetaGameSingleton<MusicLogic>.instance)
		{
			MetaGameSingleton<MusicLogic>.instance.SilentInGame = true;
		}
	}

	private void OnDestroy()
	{
		if (MetaGameSingleton<MusicLogic>.instance)
		{
			MetaGameSingleton<MusicLogic>.instance.SilentInGame = false;
		}
	}
}
