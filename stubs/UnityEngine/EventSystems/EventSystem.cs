// Stand-in for the Unity engine: EventSystem, keeps the selected object; the current one is the last enabled.
namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
		public static EventSystem current { get; set; }
		GameObject selected;

		public GameObject currentSelectedGameObject => selected;
		public bool alreadySelecting { get; private set; }

		public void SetSelectedGameObject(GameObject selected) { SetSelectedGameObject(selected, new BaseEventData(this)); }

		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
		{
			if (alreadySelecting || selected == this.selected) return;
			alreadySelecting = true;
			var old = this.selected;
			if (old != null) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(pointer);
			this.selected = selected;
			if (selected != null) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(pointer);
			alreadySelecting = false;
		}

		// No pointer device is attached, so the pointer is never over a UI object.

		protected override void OnEnable() { current = this; }
		protected override void OnDisable() { if (current == this) current = null; }
	}
}
