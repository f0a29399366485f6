using System.Collections.Generic;
using UnityEngine;

namespace Kite.UI
{
    /// <summary>
    /// A button that stays on or off. The objects in activate are shown while it is on. Inside a
    /// TabControl it is a tab: Toggle selects it and the control turns the other tabs off.
    /// </summary>
    public class ToggleButton : MonoBehaviour
    {
        public List<GameObject> activate = new List<GameObject>();
        public TabControl tabControl;

        public bool isOn { get; private set; }

        public void Toggle()
        {
            if (tabControl != null) tabControl.Select(this);
            else SetOn(!isOn);
        }

        internal void SetOn(bool on)
        {
            isOn = on;
            foreach (GameObject go in activate)
                if (go != null) go.SetActive(on);
        }
    }
}
