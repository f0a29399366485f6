// Stand-in for the Unity engine: IPointerUpHandler, UI event handler interface.
namespace UnityEngine.EventSystems
{
	public interface IPointerUpHandler : IEventSystemHandler
	{
		void OnPointerUp(PointerEventData eventData);
	}
}
