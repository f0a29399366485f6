/*
 * A list-row keybinding button that forwards any click other than right or middle to the layouts
 * screen's OnClickKey with its base-class self reference, and ignores pointer hover.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class LayoutKeybindingListItem : LayoutKeybindingButton
{
    public override void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right
            || eventData.button == PointerEventData.InputButton.Middle)
        {
            return;
        }
        layoutsUI.OnClickKey(self);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
    }
}
