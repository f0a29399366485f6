// Stand-in for the Unity engine: PointerEventData, the pointer state passed to pointer handlers.
namespace UnityEngine.EventSystems
{
	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
		public InputButton button;
		public Vector2 position;
		public Vector2 delta;
		public bool dragging;
	}
}
