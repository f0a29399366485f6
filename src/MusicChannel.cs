using UnityEngine;

/// <summary>
/// Marks an AudioSource of the in-game music; MusicLogic places it by channelMode.
/// </summary>
public class MusicChannel : MonoBehaviour
{
	public enum ChannelMode
	{
		Ambient,
		Tension,
		Action,
		Stinger,
	}

	public MusicChannel.ChannelMode channelMode;
}
