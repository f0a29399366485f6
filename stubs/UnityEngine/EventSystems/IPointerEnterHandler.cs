// Stand-in for the Unity engine: IPointerEnterHandler, UI event handler interface.
namespace UnityEngine.EventSystems
{
	public interface IPointerEnterHandler : IEventSystemHandler
	{
		void OnPointerEnter(PointerEventData eventData);
	}
}
