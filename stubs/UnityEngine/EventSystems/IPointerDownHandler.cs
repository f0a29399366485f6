// Stand-in for the Unity engine: IPointerDownHandler, UI event handler interface.
namespace UnityEngine.EventSystems
{
	public interface IPointerDownHandler : IEventSystemHandler
	{
		void OnPointerDown(PointerEventData eventData);
	}
}
