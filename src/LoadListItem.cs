using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of a list box built at run time. Switching its toggle on, or pressing the pad's submit
/// button while it has the focus, sends OnSelect(index) to the owning panel; the label is
/// highlighted while the row has the focus.
/// </summary>
public class LoadListItem : MonoBehaviour
{
	public Text label;
	public Color normalColor = new Color32(140, 140, 140, 255);
	public Color selectedColor = Color.white;

	int index;
	GameObject owner;
	Toggle toggle;

	internal void Init(int index, string name, GameObject owner)
	{
		this.index = index;
		this.owner = owner;
		if (!label)
			label = GetComponentInChildren<Text>(true);
		if (label)
			label.text = name;
		toggle = GetComponent<Toggle>();
		if (toggle)
			toggle.onValueChanged.AddListener(isOn =>
			{
				if (isOn)
					Select();
			});
	}

	internal void ClientUpdate()
	{
		CommonUI commonUI = MetaGameSingleton<CommonUI>.instance;
		bool focused = commonUI && commonUI.eventSystem != null && commonUI.eventSystem.currentSelectedGameObject == gameObject;
		if (label)
			label.color = focused || (toggle && toggle.isOn) ? selectedColor : normalColor;
		if (focused && Input.GetKeyDown(KeyCode.Joystick1Button0))
			Select();
	}

	void Select()
	{
		if (owner)
			owner.SendMessage("OnSelect", index);
	}
}
