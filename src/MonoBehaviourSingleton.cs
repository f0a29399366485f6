using UnityEngine;

/// <summary>
/// One component of type T in the scene, reached as MonoBehaviourSingleton&lt;T&gt;.instance. The
/// object registers itself in Awake; before that, or after it is destroyed, instance looks it up
/// with FindObjectOfType. Subclasses put their start-up in OnAwake.
/// </summary>
public class MonoBehaviourSingleton<T> : MonoBehaviour where T : MonoBehaviourSingleton<T>
{
	private static T s_instance;

	public static T instance
	{
		get
		{
			if (s_instance == null)
				s_instance = FindObjectOfType<T>();
			return s_instance;
		}
	}

	protected virtual void Awake()
	{
		s_instance = (T)this;
		OnAwake();
	}

	protected virtual void OnAwake()
	{
	}

	protected void OnDestroy()
	{
		if (ReferenceEquals(s_instance, this))
			s_instance = null;
	}
}
