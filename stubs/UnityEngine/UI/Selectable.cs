// Stand-in for the Unity engine: Selectable, the base of interactive UI widgets; keeps navigation and state.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		public enum Transition { None, ColorTint, SpriteSwap, Animation }
		/// <summary>
		/// A live list; Unity's property returns a new array copy.
		/// </summary>
		public static readonly List<Selectable> allSelectablesArray = new List<Selectable>();
		bool interactableField = true;
		public bool interactable { get => interactableField; set { interactableField = value; if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); } }
		public Navigation navigation { get; set; } = Navigation.defaultNavigation;
		public Transition transition { get; set; } = Transition.ColorTint;
		public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
		public SpriteState spriteState { get; set; }
		public Graphic targetGraphic { get; set; }
		public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
		protected bool isPointerInside, isPointerDown, hasSelection;

		public virtual bool IsInteractable() { return interactableField; }
		public virtual void Select()
		{
			if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
			EventSystem.current.SetSelectedGameObject(gameObject);
		}

		/// <summary>
		/// Any button selects here, even with navigation mode None; Unity reacts only to the left
		/// button and skips selection when navigation is None.
		/// </summary>
		public virtual void OnPointerDown(PointerEventData eventData) { isPointerDown = true; if (IsInteractable()) Select(); }
		public virtual void OnPointerUp(PointerEventData eventData) { isPointerDown = false; }
		public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; }
		public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; }
		public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; }
		public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; }
		protected override void OnEnable() { allSelectablesArray.Add(this); }
		protected override void OnDisable() { allSelectablesArray.Remove(this); isPointerDown = isPointerInside = false; }
	}
}
