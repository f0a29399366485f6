/*
 * Marks an object with one of four menu music channel modes.
 */
using UnityEngine;

public class MenuMusicChannel : MonoBehaviour
{
	public enum ChannelMode
	{
		Ambient_1,
		Action_1,
		Ambient_2,
		Action_2,
		COUNT
	}

	public MenuMusicChannel.ChannelMode channelMode;
}
