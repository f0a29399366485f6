// Stand-in for the Unity engine: UnityAction<T0> delegate (UnityEngine.Events).
namespace UnityEngine.Events
{
	public delegate void UnityAction<T0>(T0 arg0);
}
