// Stand-in for the Unity engine: ISelectHandler, UI event handler interface.
namespace UnityEngine.EventSystems
{
	public interface ISelectHandler : IEventSystemHandler
	{
		void OnSelect(BaseEventData eventData);
	}
}
