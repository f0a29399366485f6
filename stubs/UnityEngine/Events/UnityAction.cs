// Stand-in for the Unity engine: UnityAction delegate (UnityEngine.Events).
namespace UnityEngine.Events
{
	public delegate void UnityAction();
}
