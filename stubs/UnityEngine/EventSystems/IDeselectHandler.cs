// Stand-in for the Unity engine: IDeselectHandler, UI event handler interface.
namespace UnityEngine.EventSystems
{
	public interface IDeselectHandler : IEventSystemHandler
	{
		void OnDeselect(BaseEventData eventData);
	}
}
