using UnityEngine;

/// <summary>
/// A scene singleton also reached outside play mode (level editing tools): Instance looks the
/// component up with FindObjectOfType whenever none is cached or the cached one was destroyed.
/// RuntimeInstance is the same object, but only while the game is playing.
/// </summary>
public class MonoBehaviourSingletonEditMode<T> : MonoBehaviour where T : MonoBehaviourSingletonEditMode<T>
{
	private static T s_instance;

	public static T Instance
	{
		get
		{
			if (s_instance == null)
				s_instance = FindObjectOfType<T>();
			return s_instance;
		}
	}

	public static T RuntimeInstance
	{
		get { return Application.isPlaying ? Instance : null; }
	}
}
