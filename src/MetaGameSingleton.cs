using UnityEngine;

/// <summary>
/// A singleton of the meta game (menus, profile, settings), which lives on across scene loads.
/// The first live instance is kept: a copy that wakes later, as when its scene loads again,
/// destroys its own object without running OnAwake.
/// </summary>
public class MetaGameSingleton<T> : MonoBehaviourSingleton<T> where T : MetaGameSingleton<T>
{
	protected override void Awake()
	{
		T current = instance;
		if (current != null && current != this)
		{
			Destroy(gameObject);
			return;
		}
		base.Awake();
	}
}
