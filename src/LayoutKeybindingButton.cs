using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A control of the key layout screen bound to one keyboard command: a click starts rebinding it,
/// hovering shows the command's buttons in the examples panel, and UpdateVisualisation shows its
/// current key and whether it is the command being rebound.
/// </summary>
public class LayoutKeybindingButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
	protected LayoutsUI layoutsUI;
	protected GameObject self;
	Text keyText;
	GameObject highlight;

	internal KeyboardCommand KeyboardCommand { get; private set; }

	internal void Init(KeyboardCommand keyboardCommand, LayoutsUI layoutsUI, GameObject self)
	{
		KeyboardCommand = keyboardCommand;
		this.layoutsUI = layoutsUI;
		this.self = self;
		Transform key = transform.Find("Key");
		keyText = key ? key.GetComponent<Text>() : null;
		Transform highlightTransform = transform.Find("Highlight");
		highlight = highlightTransform ? highlightTransform.gameObject : null;
		UpdateVisualisation();
	}

	internal void UpdateVisualisation()
	{
		if (!layoutsUI)
			return;
		bool selected = layoutsUI.ListeningForInput && layoutsUI.SelectedKeyboardCommand == KeyboardCommand && KeyboardCommand != KeyboardCommand.None;
		if (keyText && KeyboardCommand != KeyboardCommand.None)
		{
			try
			{
				keyText.text = KeyboardLayoutSchemes.GetLocalizationForKeyCommand(KeyboardCommand);
			}
			catch (KeyNotFoundException)
			{
				keyText.text = KeyboardLayoutSchemes.GetHotKey(KeyboardCommand).ToString();
			}
		}
		Toggle toggle = GetComponentInChildren<Toggle>();
		if (toggle)
			toggle.SetIsOnWithoutNotify(selected);
		if (highlight)
			highlight.SetActive(selected);
	}

	public virtual void OnPointerClick(PointerEventData eventData)
	{
		if (layoutsUI)
			layoutsUI.OnClickKey(self);
	}

	public virtual void OnPointerEnter(PointerEventData eventData)
	{
		if (layoutsUI)
			layoutsUI.UpdateExamples(KeyboardCommand);
	}

	public virtual void OnPointerExit(PointerEventData eventData)
	{
		if (layoutsUI)
			layoutsUI.UpdateExamples(layoutsUI.SelectedKeyboardCommand);
	}
}
