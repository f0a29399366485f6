using UnityEngine;
using UnityEngine.UI;
using System;

/// <summary>
/// Tooltip displaying info for a given position in a given text format.
/// Will calculate its size according to the specified paddings.
/// </summary>
public class SkirmishDebugTooltip : MonoBehaviour {
    public Text tooltipLabel;
    public Vector2 backgroundPadding;
    public RectTransform rect;

    /// <summary>
    /// Enable is not one of Unity's message names, so Unity never calls it here; rect must be
    /// assigned in the inspector.
    /// </summary>
    private void Enable() {
        rect = GetComponent<RectTransform>();        
    }

    /// <summary>
    /// Resizing every frame makes the background follow text changes made after the label finishes
    /// its layout.
    /// </summary>
    void Update() {
        // Update the size of the background, depending on the size of the text and the desired padding
        rect.sizeDelta = new Vector2(tooltipLabel.rectTransform.sizeDelta.x + backgroundPadding.x, tooltipLabel.rectTransform.sizeDelta.y + backgroundPadding.y);        
    }

    /// <summary>
    /// Overload of the ShowTooltip method. Assigns the position to the corner right of the given Rect.
    /// </summary>
    /// <param name="text">The text to display in the Tooltip.</param>
    /// <param name="targetRect">UI element the tooltip belongs to.</param>
    public void ShowTooltip(string text, RectTransform targetRect) {
        // The anchored position of the target is used as the tooltip position, so both are
        // expected to share the same reference space.
        Vector2 position = new Vector2(targetRect.anchoredPosition.x + targetRect.rect.size.x, targetRect.anchoredPosition.y);
        ShowTooltip(text, position);
    }

    /// <summary>
    /// Shows the Tooltip at the given position, displaying the given text in its current formatting.
    /// </summary>
    /// <param name="text">The text to display in the Tooltip.</param>
    /// <param name="position">The position specifying the lower left corner of the Tooltip.</param>
    public void ShowTooltip(string text, Vector2 position) {
        // Empty text leaves the tooltip unchanged, even if it is hidden.
        if(String.IsNullOrEmpty(text)) {
            return;
        }
        rect.position = position;           // Changes the position of the tooltip to the desired one.
        gameObject.SetActive(true);         // Shows the Tooltip if it was still hidden.
        tooltipLabel.text = text;           // Sets the text in the tooltip to the desired one.
    }

    /// <summary>
    /// Method for hiding the Tooltip after displaying information.
    /// </summary>
    public void HideTooltip() {
        this.gameObject.SetActive(false);
    }
}
