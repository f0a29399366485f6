// Stand-in for the Unity engine: IPointerExitHandler, UI event handler interface.
namespace UnityEngine.EventSystems
{
	public interface IPointerExitHandler : IEventSystemHandler
	{
		void OnPointerExit(PointerEventData eventData);
	}
}
