// Stand-in for the Unity engine: EventTrigger, a component that forwards UI events to inspector-set callbacks (none set here).
namespace UnityEngine.EventSystems
{
	public class EventTrigger : MonoBehaviour
	{
	}
}
