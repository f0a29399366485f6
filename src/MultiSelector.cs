using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A titled list of named on/off records shown as toggles made from togglePrefab; used by the
/// skirmish debug filter to pick players and group types.
/// </summary>
public class MultiSelector : MonoBehaviour
{
	public Text titleText;
	public Toggle togglePrefab;
	public Transform toggleParent;

	readonly List<string> names = new List<string>();
	readonly Dictionary<string, bool> records = new Dictionary<string, bool>();
	readonly List<Toggle> toggles = new List<Toggle>();

	public void Reset()
	{
		foreach (Toggle toggle in toggles)
			if (toggle)
				Destroy(toggle.gameObject);
		toggles.Clear();
		names.Clear();
		records.Clear();
		if (titleText)
			titleText.text = string.Empty;
	}

	public void Initialize(string title, Dictionary<string, bool> records)
	{
		Reset();
		if (titleText)
			titleText.text = title;
		foreach (KeyValuePair<string, bool> record in records)
		{
			string recordName = record.Key;
			names.Add(recordName);
			this.records[recordName] = record.Value;
			if (!togglePrefab)
				continue;
			Toggle toggle = Instantiate(togglePrefab, toggleParent ? toggleParent : transform);
			toggle.gameObject.SetActive(true);
			Text label = toggle.GetComponentInChildren<Text>(true);
			if (label)
				label.text = recordName;
			toggle.SetIsOnWithoutNotify(record.Value);
			toggle.onValueChanged.AddListener(isOn => this.records[recordName] = isOn);
			toggles.Add(toggle);
		}
	}

	/// <summary>
	/// The names switched on, in the order they were given.
	/// </summary>
	public List<string> GetSelectedRecords()
	{
		return names.FindAll(n => records[n]);
	}
}
