using System;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class SkirmishDebugRow : MonoBehaviour, IPointerClickHandler {
    public Action<SkirmishDebugRow> onSelected;
    public Text[] labels;
    public Image backgroundImage;
    public bool interactable = false;
    private Color originalColor;

    /// <summary>
    /// Controller function to set the data of the row with an object array.
    /// The labels array will get filled with the string representation of all non-null objects in the order of the given array.
    /// </summary>
    /// <param name="records">The records parameter has to be in the same order as the description labels.</param>
    public void SetData(object[] records) {
        // Records past the end of labels are reported once and the rest are dropped; a null record
        // leaves the label's previous text in place.
        for(int i = 0; i < records.Length; i++) {
            if(records[i] == null) {      //  If the object is null, no labeltext will be set.
                continue;
            }
            string content = records[i].ToString();
            if(labels.Length <= i) {
                Debug.LogError("There were not enough labels to display record " + content);
                break;
            }
            labels[i].text = content;
        }
    }

    /// <summary>
    /// Marks this row as selected by coloring it with the given color.
    /// </summary>
    /// <param name="selectionColor">The color to highlight the row with.</param>
    public void Select(Color selectionColor) {
        if(backgroundImage == null) {
            return;
        }
        // The current colour is saved before recolouring, so Deselect restores whatever colour the
        // row had at the time of selection, including the alternating or player colour.
        originalColor = backgroundImage.color;
        SetBackgroundColor(selectionColor);
    }

    /// <summary>
    /// Deselects the row, i.e. changes the background image to its original color.
    /// </summary>
    public void Deselect() {
        if(backgroundImage == null) {
            return;
        }
        // If Select was never called, originalColor is still its default value, so Deselect would
        // show that colour instead.
        SetBackgroundColor(originalColor);
    }

    /// <summary>
    /// Sets the color of this row. Can be used to highlight the row or reset it to its original color.
    /// </summary>
    /// <param name="newColor">The new background color for this row.</param>
    public void SetBackgroundColor(Color newColor) {
        if(backgroundImage != null) {
            backgroundImage.color = newColor;
        }        
    }

    public void SetLabelColor(Color newColor) {
        foreach(Text row in labels) {
            row.color = newColor;
        }        
    }

    /// <summary>
    /// Implementation of the IPointerClickHandler interface. 
    /// This method will be executed when the row is clicked.
    /// It will then invoke the OnRowSelected action.
    /// </summary>
    /// <param name="eventData">The Pointer Event object.</param>
    public void OnPointerClick(PointerEventData eventData) {
        // onSelected is invoked without a null check, so an interactable row must have a listener
        // assigned.
        if(interactable) {
          onSelected(this);  //Invoke event listeners of the list.
        }        
    }
}
