using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Represents the debug skirmish tab with information about the unit groups
/// of the involved players.
/// </summary>
public class SkirmishDebugGroupTab : SkirmishDebugTabBase {
    public Toggle HideEmptyUnitGroupsToggle;
    private Dictionary<SkirmishDebugRow, UnitGroup> groupRows = new Dictionary<SkirmishDebugRow, UnitGroup>();
    private SkirmishDebugRow selectedRow;
    private UnitGroup trackedUnitGroup;

    /// <summary>
    /// The Unitgroup that is currently tracked and thus needs its outline highlight
    /// state set to Debug.
    /// </summary>
    private UnitGroup TrackedUnitGroup {
        get { return trackedUnitGroup; }
        set { trackedUnitGroup = value; }
    }
    /// <summary>
    /// Flag indicating whether the tab should show the unit groups even if they are empty.
    /// </summary>
    private bool showEmptyGroups = false;

    /// <summary>
    /// Creates the shared unit group filter once, before the base call, because base.Initialize
    /// runs Refresh and Refresh reads unitGroupFilter for every group.
    /// </summary>
    public override void Initialize(SkirmishAI team1SkirmishAI, SkirmishAI team2SkirmishAI) {
        if(MonoBehaviourSingleton<SkirmishDebugUI>.instance.unitGroupFilter == null) {
            MonoBehaviourSingleton<SkirmishDebugUI>.instance.unitGroupFilter = new SkirmishDebugFilter.UnitGroupFilter(MonoBehaviourSingleton<SkirmishDebugUI>.instance.GameType);
        }
        base.Initialize(team1SkirmishAI, team2SkirmishAI);
    }

    /// <summary>
    /// The hide-empty toggle belongs to this tab only, so it is shown while the tab is enabled and
    /// hidden again on disable.
    /// </summary>
    private void OnEnable() {
        HideEmptyUnitGroupsToggle.gameObject.SetActive(true);
    }

    private void OnDisable() {
        HideEmptyUnitGroupsToggle.gameObject.SetActive(false);
    }

    public override void Refresh(bool resetBefore = false) {
        base.Refresh(resetBefore);
        
        // Rows are keyed by group name, so two groups with the same name across the selected
        // players share one row and the first group added stays in groupRows for it.
        foreach(var player in SelectedPlayers) {     //Only display unitgroups of the player being spectated and only where the unitgroup passes the filter.                                                  
            var groups = player.SkirmishAI.GroupInfoBases
                .Where(g => g.playerId == player.ident && MonoBehaviourSingleton<SkirmishDebugUI>.instance.unitGroupFilter.IsTypeFilterOn(g))
                .Select(g => g.unitGroup).ToList();
            
            foreach(var group in groups) {
                SkirmishDebugRow row = AddUpdateRow(group.name, group.GetSkirmishSummary());
                // The callback is reassigned on every refresh; this is harmless because it is
                // always the same method.
                row.onSelected = this.OnRowSelected;
                if(!groupRows.ContainsKey(row)) {
                    groupRows.Add(row, group);
                }

                // A hidden row stays in rows and groupRows, so showing it again later reuses the
                // same row object and keeps any selection.
                bool rowActive = showEmptyGroups || group.GetActiveUnitCount(true, true) > 0;  // Only show row if there are active units in the group or should be shown anyway                
                row.gameObject.SetActive(rowActive);
            }
        }
    }
   
    /// <summary>
    /// Callback function to be called when a row has been clicked. 
    /// The clicked row will then be selected.
    /// </summary>
    /// <param name="row">The clicked row.</param>
    public void OnRowSelected(SkirmishDebugRow row) {
        
        // Both the previous row and the previously tracked group are released first, so at most
        // one group carries the Debug highlight at any time.
        if(selectedRow != null) {
            selectedRow.Deselect();        // Deselect the previously selected row, if any.
        }
        if(TrackedUnitGroup != null) {
            TrackedUnitGroup.UnsetHighlightAndTracking(UnitState.OutlineHighlightState.Debug, true); // Unset tracking and highlighting of all units in the unitgroup.
        }                 

        // Clicking the selected row again only clears the selection; TrackedUnitGroup keeps
        // pointing at the group whose highlight was just removed, and the next click unsets it a
        // second time.
        if(selectedRow == row) {        //If the selected row has been clicked again, just deselect it.            
            selectedRow = null;
            return;
        }

        selectedRow = row;
        selectedRow.Select(rowColoring.selectionColor);

        // Rows not registered in groupRows can be selected and coloured but track no group.
        if(groupRows.ContainsKey(selectedRow)) {            // Highlight, track units and make them visible in the view.
            TrackedUnitGroup = groupRows[selectedRow];
            TrackedUnitGroup.SetHighlightAndTracking(UnitState.OutlineHighlightState.Debug, true);
        }
    }

    /// <summary>
    /// Callback listener of the toggle for showing empty unit groups. 
    /// Flips the Boolean stating if empty unitgroups should be displayed.
    /// </summary>
    public void OnHideEmptyUnitGroupsToggleValueChanged() {
        // The toggle is labelled as hiding empty groups, so its checked state is inverted to get
        // the show flag.
        showEmptyGroups = !HideEmptyUnitGroupsToggle.isOn;
    }
}
