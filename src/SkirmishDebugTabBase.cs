using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

/// <summary>
/// Base for all debug tabs: keeps rows keyed by a string id, and Update refreshes them every frame
/// while the tab is enabled.
/// </summary>
public class SkirmishDebugTabBase : MonoBehaviour {

    [System.Serializable]
    public class BackgroundColoring {
        public bool alternatingRowBackground = true;
        public Color evenRowColor = Color.gray;
        public Color unevenRowColor = Color.white;
        public Color selectionColor = Color.yellow;
    }
    
    public SkirmishDebugRow rowProto;    
    public BackgroundColoring rowColoring;
    
    /// <summary>
    /// Specifies the class. Set the type in the inspector.
    /// </summary>
    public SkirmishDebugUI.Tabs type;
    protected SkirmishAI team1SkirmishAI;
    protected SkirmishAI team2SkirmishAI;
    protected Dictionary<string, SkirmishDebugRow> rows = new Dictionary<string, SkirmishDebugRow>();
    
    /// <summary>
    /// Property shorthand for the selected players of the skirmish debug UI.
    /// </summary>
    protected List<Player> SelectedPlayers {
        get { return MonoBehaviourSingleton<SkirmishDebugUI>.instance.SelectedPlayers; }
    }    

    /// <summary>
    /// OnEnable the SkirmishDebug.ActiveTab will be set to this instance
    /// and the prototype gameobject will be disabled.
    /// </summary>
    private void OnEnable() {
        // Enabling a tab makes it the active one in the debug UI.
        MonoBehaviourSingleton<SkirmishDebugUI>.instance.ActiveTab = this;

        if(rowProto != null) { 
            // The prototype stays in the hierarchy as a template; disabling it keeps it from
            // showing as an empty row.
            rowProto.gameObject.SetActive(false);        //Disable prototype
        }
    }
    
    void Update() {
        Refresh();
    }

    /// <summary>
    /// Set the SkirmishAI references and initializes the table content by refreshing it.
    /// </summary>
    /// <param name="team1SkirmishAI"></param>
    /// <param name="team2SkirmishAI"></param>
    public virtual void Initialize(SkirmishAI team1SkirmishAI, SkirmishAI team2SkirmishAI) {
        this.team1SkirmishAI = team1SkirmishAI;
        this.team2SkirmishAI = team2SkirmishAI;
        Refresh();
    }

    /// <summary>
    /// Resets the skirmish debug tab. Led back to its initial state. Removes all rows.
    /// </summary>
    public virtual void Reset() {
        // The values are copied to a list before the loop so the dictionary is not read while rows
        // are destroyed.
        foreach(var row in rows.Values.ToList()) {
            Destroy(row.gameObject);
        }
        rows.Clear();
    }

    /// <summary>
    /// Will update the data of each row with new values.
    /// New values will be read from the skirmishAIs.
    /// </summary>
    public virtual void Refresh(bool resetBefore = false) {
        if(resetBefore) {
            Reset();
        }
    }

    /// <summary>
    /// Adds a row to the skirmish debug table. 
    /// The rowID has to be a unique string. 
    /// The record objects must correspond to the labels and fill the according labels.
    /// </summary>
    /// <param name="rowID">Unique string that determines the row to update.</param>
    /// <param name="records">Arbitrary objects that will be converted to their string representation and displayed in the row.</param>
    /// <param name="rowProto">Optional parameter for a slightly adjusted row prototype.</param>
    /// <returns>The row created or updated by the method.</returns>
    protected virtual SkirmishDebugRow AddUpdateRow(string rowID, object[] records, SkirmishDebugRow rowProto = null) {
        SkirmishDebugRow svRow;
        if(rows.ContainsKey(rowID)) {
            svRow = rows[rowID];
        } else {
            if(rowProto == null) {
                rowProto = this.rowProto;       // If the caller did not specify a new row prototype use the normal one
            }
            GameObject row = Instantiate(rowProto.gameObject);
            // Clones are parented next to the prototype, so they join the same layout container;
            // the scale is copied because reparenting can change it.
            row.transform.SetParent(rowProto.transform.parent);
            row.transform.localScale = rowProto.transform.localScale;
            row.SetActive(true);

            svRow = row.GetComponent<SkirmishDebugRow>();
            rows.Add(rowID, svRow);

            if(rowColoring.alternatingRowBackground) {  // Color the rows in an alternating manner to improve readability
                // The colour comes from the row count after adding, so the first row gets
                // unevenRowColor and the second gets evenRowColor; removing rows can break the
                // alternating pattern.
                svRow.SetBackgroundColor(rows.Count % 2 != 0 ? rowColoring.unevenRowColor : rowColoring.evenRowColor);
            }
        }
        svRow.SetData(records);
        return svRow;
    }

    /// <summary>
    /// Removes the group with the given ID from the Dictionary and destroys its gameobject.
    /// </summary>
    /// <param name="rowID">The ID of the row to delete.</param>
    protected void RemoveRow(string rowID) {
        if(!rows.ContainsKey(rowID)) {
            return;
        }
        if(rows[rowID] != null) {
            Destroy(rows[rowID].gameObject);
        }
        rows.Remove(rowID);
    }

    /// <summary>
    /// Removes the group with the given ID from the Dictionary and destroys its gameobject.
    /// </summary>
    /// <param name="row">The SkirmishDebugRow to delete.</param>
    protected void RemoveRow(SkirmishDebugRow row) {
        if(!rows.ContainsValue(row)) {
            return;
        }
        // Uses the first key holding this row; ContainsValue above makes sure one exists.
        var rowID = rows.Where(r => r.Value == row).FirstOrDefault().Key;
        RemoveRow(rowID);
    }
}
