using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Kite.UI
{
    /// <summary>A row of ToggleButton tabs of which one is on: activeTab. onTabChanged fires after a switch.</summary>
    public class TabControl : MonoBehaviour
    {
        public List<ToggleButton> tabs = new List<ToggleButton>();
        public UnityEvent onTabChanged = new UnityEvent();

        public ToggleButton activeTab { get; private set; }

        public void Select(ToggleButton tab)
        {
            if (tab == activeTab) return;
            foreach (ToggleButton t in tabs)
                if (t != null && t != tab) t.SetOn(false);
            activeTab = tab;
            if (tab != null) tab.SetOn(true);
            onTabChanged.Invoke();
        }
    }
}
