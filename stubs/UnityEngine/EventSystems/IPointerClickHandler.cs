// Stand-in for the Unity engine: IPointerClickHandler, UI event handler interface.
namespace UnityEngine.EventSystems
{
	public interface IPointerClickHandler : IEventSystemHandler
	{
		void OnPointerClick(PointerEventData eventData);
	}
}
