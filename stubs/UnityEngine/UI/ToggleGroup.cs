// Stand-in for the Unity engine: ToggleGroup; when one toggle turns on, the others turn off.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ToggleGroup : UIBehaviour
	{
		readonly List<Toggle> toggles = new List<Toggle>();
		public bool allowSwitchOff { get; set; }

		public void RegisterToggle(Toggle toggle) { if (!toggles.Contains(toggle)) toggles.Add(toggle); }
		public void UnregisterToggle(Toggle toggle) { toggles.Remove(toggle); }
		/// <summary>
		/// This stub does not check that the toggle belongs to the group; Unity throws
		/// ArgumentException for one outside it.
		/// </summary>
		public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
		{
			foreach (var t in toggles.ToArray())
			{
				if (t == toggle) continue;
				if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
			}
		}
		public bool AnyTogglesOn() { return toggles.Any(t => t.isOn); }
		public void SetAllTogglesOff(bool sendCallback = true)
		{
			bool old = allowSwitchOff;
			allowSwitchOff = true;
			foreach (var t in toggles.ToArray()) if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
			allowSwitchOff = old;
		}
	}
}
