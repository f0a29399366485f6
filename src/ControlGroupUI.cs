/*
 * Shows numbered control-group slots and lets the player build, select, cycle and clear groups
 * with a Ctrl modifier and gamepad buttons. Group membership is not stored here: each unit carries
 * a controlGroupID, read from unit.state and written through its server unit's states, and every
 * query scans GameLogic's active units. selectedGroupID is the shared piece of state, moved by
 * SelectUnitGroup, the cycling methods, CreateNewGroup and UpdateButtons. ClientUpdate handles
 * D-pad and button releases each frame, then refreshes one slot's icon through UpdateButtons in
 * round-robin order.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;

public class ControlGroupUI : MonoBehaviourSingleton<ControlGroupUI> {
    /// <summary>
    /// Icon categories for a group slot; each value indexes both the per-frame type counts and the
    /// sprites array, so sprites needs one entry per value in this order.
    /// </summary>
    private enum ControlGroupType {
        Tank = 0,
        LightTank = 1,
        Artillery = 2,
        Support = 3,
        Infantry = 4,
        Air = 5,
        Building = 6,
        Vehicle = 7,
        Destroyer = 8,
        Cruiser = 9,
        AircraftCarrier = 10,
    }

    public GameObject panel;
    public Sprite[] sprites;
    public GameObject[] groups;
    public GameObject[] buttons;
    public GameObject selectedGroup;
    public GameObject hightLightGroup;
    public GameObject L1BackGround;
    public GameObject L1Active;
    public GameObject R1BackGround;
    public GameObject R1Active;
    public GameObject groupAnim;
    public AudioClip clip;

    /// <summary>
    /// Mirrors whether the panel object is shown; SetActive compares against it to skip redundant
    /// calls.
    /// </summary>
    internal bool isActive;

    /// <summary>
    /// Slot index that the next UpdateButtons call will refresh.
    /// </summary>
    int nextUpdate;

    List<GameObject> groupBackgrounds = new List<GameObject>();
    List<GameObject> groupBackgroundsInactive = new List<GameObject>();
    List<Image> groupIcons = new List<Image>();
    /// <summary>
    /// Scratch counts of units per ControlGroupType for the slot being refreshed, zeroed at the
    /// start of each UpdateButtons.
    /// </summary>
    int[] type = new int[Enum.GetValues(typeof(ControlGroupType)).Length];
    ControlGroupID selectedGroupID = ControlGroupID.None;
    /// <summary>
    /// Set after a D-pad X step so that holding the pad moves only once; cleared when the axis
    /// returns to zero.
    /// </summary>
    bool lockDPad;

    /// <summary>
    /// Caches each slot's Background, BackgroundInactive and Icon in the same order as groups, so a
    /// list index equals a group number; slots start with background and icon hidden.
    /// </summary>
    void Start() {
        foreach (var groupObj in groups) {
            var backgroundObj = groupObj.transform.Find("Background").gameObject;
            backgroundObj.SetActive(false);
            groupBackgrounds.Add(backgroundObj);
            groupBackgroundsInactive.Add(groupObj.transform.Find("BackgroundInactive").gameObject);
            var iconImage = groupObj.transform.Find("Icon").gameObject.GetComponent<Image>();
            iconImage.gameObject.SetActive(false);
            groupIcons.Add(iconImage);
        }
        selectedGroup.SetActive(false);
        hightLightGroup.SetActive(false);
    }

    private void SetActive(bool state) {
        if (state == isActive)
            return;

        isActive = state;
        panel.SetActive(isActive);
    }

    /// <summary>
    /// A group counts as empty when no selectable active unit carries its id; only IsSelectable
    /// filters units here.
    /// </summary>
    private bool IsEmptyGroup(ControlGroupID id) {
        foreach (var unit in GameLogic.instance.activeClientUnits) {
            if (!unit.IsSelectable())
                continue;

            if (unit.state.controlGroupID == id)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Casts the slot index straight to a ControlGroupID.
    /// </summary>
    public void SelectGroup(int index) {
        SelectUnitGroup((ControlGroupID)index);
    }

    /// <summary>
    /// Choosing the group that is already selected moves the camera to it; a different group
    /// becomes selected, its units are selected and the pending command is cleared.
    /// </summary>
    internal void SelectUnitGroup(ControlGroupID groupID) {
        InfoPanelUI.instance.selectedSubTypeIndex = 0;
        if (selectedGroupID == groupID) {
            MoveCameraToSelectedGroup();
        } else {
            selectedGroupID = groupID;
            SelectUnits();
            GameInput.instance.ClearCommand(false);
        }
    }

    /// <summary>
    /// Writes the id into entries 0 to 2 of the server unit's states rather than into unit.state,
    /// which the rest of this class reads.
    /// </summary>
    private void SetUnitControlGroupID(Unit unit, ControlGroupID controlGroupID) {
        var su = unit.serverUnit;
        su.serverUnitStates[0].controlGroupID = controlGroupID;
        su.serverUnitStates[1].controlGroupID = controlGroupID;
        su.serverUnitStates[2].controlGroupID = controlGroupID;
        su.serverUnitStates[0].controlGroupID = controlGroupID;
    }

    /// <summary>
    /// Goes through the unit's crew entries and, for each crew member found by index that is in the
    /// given group, resets its group to None.
    /// </summary>
    private void ClearCrewMemberControlGroupIDIfNecessary(Unit unit, ControlGroupID controlGroupID) {
        for (int i = 0, count = unit.state.crewState.Length; i < count; i++) {
            Unit crew;
            if (GameLogic.instance.clientUnitByIndex.TryGetValue(unit.state.crewState[i].unit, out crew) &&
                    crew.state.controlGroupID == controlGroupID) {
                var su = crew.serverUnit;
                su.serverUnitStates[0].controlGroupID = ControlGroupID.None;
                su.serverUnitStates[1].controlGroupID = ControlGroupID.None;
                su.serverUnitStates[2].controlGroupID = ControlGroupID.None;
                su.serverUnitStates[0].controlGroupID = ControlGroupID.None;
            }
        }
    }

    /// <summary>
    /// Two modes depending on Ctrl. With Ctrl held, the group is redefined from the current
    /// selection: selected units join it, unselected members leave it, and each unit's crew are
    /// first taken out of it. Without Ctrl, the selection is replaced by the group's members. Dead
    /// or unselectable units are skipped in both modes.
    /// </summary>
    internal void SelectUnits() {
        if (selectedGroupID == ControlGroupID.None) {
            return;
        }

        bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool madeNewGroup = false;

        int controlGroupId = (int)selectedGroupID;

        foreach (var unit in GameLogic.instance.activeClientUnits) {
            if (unit.isDead)
                continue;
            if (!unit.IsSelectable())
                continue;

            // Set once any eligible unit is seen, even if no membership changes, so the add
            // animation plays whenever Ctrl is held and such a unit exists.
            madeNewGroup = true;

            if (control) {
                ClearCrewMemberControlGroupIDIfNecessary(unit, selectedGroupID);

                if (unit.isSelected) {
                    SetUnitControlGroupID(unit, (ControlGroupID)controlGroupId);
                } else if ((int)unit.state.controlGroupID == controlGroupId) {
                    SetUnitControlGroupID(unit, ControlGroupID.None);

                }
            } else if ((int)unit.state.controlGroupID == controlGroupId) {
                unit.isSelected = true;
                unit.feedback.PulseOutline();
                unit.feedback.FadeOutlineOut();
            } else {
                unit.isSelected = false;
            }
        }

        if (control && madeNewGroup) {
            PlayerGroupAnim(selectedGroupID);
        }
    }

    /// <summary>
    /// Refreshes a single slot per call and advances nextUpdate, wrapping after 9 or at the end of
    /// groups, whichever comes first: with ten groups the slots go 0 to 9 and back to 0, with six
    /// they go 0 to 5.
    /// </summary>
    private void UpdateButtons() {
        int i = nextUpdate++;
        if (nextUpdate > 9 || nextUpdate >= groups.Length) {
            nextUpdate = 0;
        }

        for (int t = 0, len = Enum.GetValues(typeof(ControlGroupType)).Length; t < len; t++) {
            type[t] = 0;
        }

        // select starts true and survives only if every counted member of slot i is selected and
        // no unit outside it is selected.
        bool hasUnit = false;
        bool select = true;
        bool hasSelectedUnit = false;

        foreach (var unit in GameLogic.instance.activeClientUnits) {
            if (unit.isDead)
                continue;
            // Units that have a master unit are not counted in any slot.
            if (!unit.IsSelectable() || unit.HasMasterUnit())
                continue;

            // A unit belongs to slot i if its own group is i or its owner unit's group is i.
            if ((int)unit.state.controlGroupID == i || (unit.ownerUnit && (int)unit.ownerUnit.state.controlGroupID == i)) {
                hasUnit = true;
                if (unit.IsWarship()) {
                    if (unit.prototype.watercraftType == WatercraftType.Destroyer) {
                        type[(int)ControlGroupType.Destroyer]++;
                    }
                    if (unit.prototype.watercraftType == WatercraftType.Cruiser) {
                        type[(int)ControlGroupType.Cruiser]++;
                    }
                    if (unit.prototype.watercraftType == WatercraftType.AircraftCarrier) {
                        type[(int)ControlGroupType.AircraftCarrier]++;
                    }
                } else if (unit.IsGroundVehicle()) {
                    // Ground vehicles take the first matching rule: any supply capacity or a
                    // medical truck is Support, indirect fire or towed guns are Artillery, dug
                    // holes, deployed heavy guns and sandbags are Infantry, plain vehicles are
                    // Vehicle, and otherwise front armour of 100 or more makes a Tank and anything
                    // less a LightTank.
                    if (unit.prototype.supply.ammo > 0 || unit.prototype.supply.fuel > 0 || unit.prototype.supply.parts > 0 || unit.prototype.subtype == Subtype.MedicalTruck) {
                        type[(int)ControlGroupType.Support]++;
                    } else if (unit.GetPrimaryWeapon() != null && unit.GetPrimaryWeapon().weaponInfo.gunnerType == GunnerType.IndirectFire ||
                        unit.prototype.subtype == Subtype.TowedAntiTank ||
                        unit.prototype.subtype == Subtype.TowedArtillery) {
                        type[(int)ControlGroupType.Artillery]++;
                    } else if (unit.prototype.auxType == AuxiliaryType.DiggedHole ||
                        unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun ||
                        unit.prototype.subtype == Subtype.SandbagInstallation) {
                        type[(int)ControlGroupType.Infantry]++;
                    } else if (unit.prototype.type == UnitType.Vehicle) {
                        type[(int)ControlGroupType.Vehicle]++;
                    } else if (unit.prototype.frontArmor >= 100) {
                        type[(int)ControlGroupType.Tank]++;
                    } else {
                        type[(int)ControlGroupType.LightTank]++;
                    }
                } else if (unit.IsBuilding()) {
                    type[(int)ControlGroupType.Building]++;
                } else {
                    type[(int)ControlGroupType.Infantry]++;
                }

                if (!unit.isSelected) {
                    select = false;
                } else {
                    hasSelectedUnit = true;
                }
            } else if (unit.isSelected) {
                select = false;
            }
        }

        // Without this, an empty slot with nothing selected anywhere would leave select true.
        if (!hasSelectedUnit)
            select = false;

        // The highlighted group follows the real selection: it is dropped when slot i no longer
        // matches it and taken over when slot i matches exactly. Example: selecting all three
        // units of group 4 and nothing else makes group 4 selected once slot 4's turn comes.
        if (!select && (int)selectedGroupID == i) {
            selectedGroupID = ControlGroupID.None;

        } else if (select && hasUnit) {
            selectedGroupID = (ControlGroupID)i;
        }
        // The marker goes to whichever group is selected, which need not be slot i.
        if (selectedGroupID != ControlGroupID.None) {
            selectedGroup.transform.position = groups[(int)selectedGroupID].transform.position;
            selectedGroup.SetActive(true);
        } else {
            selectedGroup.SetActive(false);
        }

        groupBackgrounds[i].SetActive(hasUnit);
        groupBackgroundsInactive[i].SetActive(!hasUnit);
        groupIcons[i].gameObject.SetActive(hasUnit);

        // The icon uses the lowest-numbered type with any count, not the largest count: two
        // infantry and one artillery piece show the Artillery sprite, index 2 before 4. If no
        // count is positive, as for a warship of another class, index 0 is used.
        if (hasUnit) {
            int maxTypeIndex = 0;
            for (int y = 0, len = Enum.GetValues(typeof(ControlGroupType)).Length; y < len; y++) {
                if (type[y] > 0) {
                    maxTypeIndex = y;
                    break;
                }
            }
            groupIcons[i].sprite = sprites[maxTypeIndex];
        }
    }

    /// <summary>
    /// Searches upward from the current group to 9, then wraps from 0 to just below it. The current
    /// group is never chosen, and if every other group is empty the selection stays. Example:
    /// current 7 with members only in 2 and 7 gives 2.
    /// </summary>
    private void SelectNextGroup() {
        int endId = (int)selectedGroupID;
        for (int i = (int)selectedGroupID + 1, iend = 10; i < iend; i++) {
            if (!IsEmptyGroup((ControlGroupID)i)) {
                selectedGroupID = (ControlGroupID)i;
                return;
            }
        }

        for (int i = 0; i < endId; i++) {
            if (!IsEmptyGroup((ControlGroupID)i)) {
                selectedGroupID = (ControlGroupID)i;
                return;
            }
        }
    }

    /// <summary>
    /// Mirror of SelectNextGroup: searches downward to 0, then from 9 down to just above the
    /// current group.
    /// </summary>
    private void SelectPrevGroup() {
        int endId = (int)selectedGroupID;
        for (int i = (int)selectedGroupID - 1, iend = 0; i >= iend; i--) {
            if (!IsEmptyGroup((ControlGroupID)i)) {
                selectedGroupID = (ControlGroupID)i;
                return;
            }
        }

        for (int i = 9, iend = endId + 1; i >= iend; i--) {
            if (!IsEmptyGroup((ControlGroupID)i)) {
                selectedGroupID = (ControlGroupID)i;
                return;
            }
        }
    }

    /// <summary>
    /// Clears the camera's follow set, then adds every selectable unit of the selected group to
    /// targetUnits.
    /// </summary>
    private void MoveCameraToSelectedGroup() {
        CameraControl.instance.UnfollowUnits();

        for (int i = 0, iend = GameLogic.instance.activeClientUnits.Count; i < iend; i++) {
            var unit = GameLogic.instance.activeClientUnits[i];
            if (!unit.IsSelectable())
                continue;

            if (unit.state.controlGroupID == selectedGroupID) {
                CameraControl.instance.targetUnits.Add(unit);
            }
        }
    }

    /// <summary>
    /// Does nothing while a group is selected. Otherwise the lowest-numbered empty group receives
    /// all selectable selected units; with groups 0 and 1 in use, group 2 is chosen. The loop stops
    /// at the first empty group even if no unit was assigned.
    /// </summary>
    internal void CreateNewGroup() {
        if (selectedGroupID != ControlGroupID.None) {
            return;
        }

        for (int i = 0, iend = 10; i < iend; i++) {
            if (IsEmptyGroup((ControlGroupID)i)) {
                bool madeNewGroup = false;
                foreach (var unit in GameLogic.instance.selectedClientUnits) {
                    if (!unit.IsSelectable())
                        continue;

                    SetUnitControlGroupID(unit, (ControlGroupID)i);
                    madeNewGroup = true;
                }

                if (madeNewGroup) {
                    selectedGroupID = (ControlGroupID)i;
                    PlayerGroupAnim(selectedGroupID);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Moves the animation to the group's slot, restarts its loop and plays the clip at full
    /// volume.
    /// </summary>
    private void PlayerGroupAnim(ControlGroupID controlGroupID) {
        groupAnim.transform.position = groups[(int)controlGroupID].transform.position;
        groupAnim.transform.Find("Image").gameObject.GetComponent<Animator>().Play("groupadd_loop");
        InGameUI.instance.audioSource.PlayOneShot(clip, 1f);
    }

    /// <summary>
    /// Clears the group of every selected unit, without the IsSelectable check that the assigning
    /// paths use.
    /// </summary>
    internal void RemoveUnitsFromGroup() {
        foreach (var unit in GameLogic.instance.selectedClientUnits) {
            SetUnitControlGroupID(unit, ControlGroupID.None);
        }
    }

    /// <summary>
    /// Skips all work, including the slot refresh, while there are no active units.
    /// </summary>
    internal void ClientUpdate() {
        if (GameLogic.instance.activeClientUnits.Count == 0) {
            return;
        }

        // L1Active and R1Active are shown exactly when minimap mode is off; SetActive is only
        // called when they disagree with that.
        if (L1Active.activeSelf == MiniMap.instance.isInMinimapMode) {
            L1Active.SetActive(!MiniMap.instance.isInMinimapMode);
        }
        if (R1Active.activeSelf == MiniMap.instance.isInMinimapMode) {
            R1Active.SetActive(!MiniMap.instance.isInMinimapMode);
        }

        // Group input is ignored while the minimap or pie menu is active.
        if (MiniMap.instance.isInMinimapMode || PiePanelUI.instance.IsActive) {
            return;
        }

        float dPadX = Input.GetAxis("DPadX");
        if (lockDPad) {
            if (dPadX == 0f)
                lockDPad = false;
        } else if (dPadX != 0f) {
            // With no group selected, either direction cycles forward; the new group's units are
            // then selected.
            if (selectedGroupID == ControlGroupID.None || dPadX > 0f) {
                SelectNextGroup();
            } else {
                SelectPrevGroup();
            }

            SelectUnits();
            lockDPad = true;
        }

        // Releasing joystick button 9 while button 5 is not held adds the targeted unit to the
        // selected group; with no selectable target or no selected group, a new group is made from
        // the selection instead.
        if (Input.GetKeyUp(KeyCode.Joystick1Button9) && !Input.GetKey(KeyCode.Joystick1Button5)) {
            if (GameInput.instance.targetUnit != null && GameInput.instance.targetUnit.IsSelectable() && selectedGroupID != ControlGroupID.None) {
                SetUnitControlGroupID(GameInput.instance.targetUnit, selectedGroupID);
                GameInput.instance.targetUnit.isSelected = true;
            } else {
                CreateNewGroup();
            }
        }

        // Releasing joystick button 8 takes the targeted unit out of its group and deselects it,
        // or, with no target, clears the group of every selected unit.
        if (Input.GetKeyUp(KeyCode.Joystick1Button8)) {
            if (GameInput.instance.targetUnit != null) {
                SetUnitControlGroupID(GameInput.instance.targetUnit, ControlGroupID.None);
                GameInput.instance.targetUnit.isSelected = false;
            } else {
                RemoveUnitsFromGroup();
            }
        }

        Unit target = GameInput.instance.targetUnit;
        float dPadY = Input.GetAxis("DPadY");
        // D-pad up: with a group selected and no target, the camera goes to the group; otherwise a
        // targeted unit that is in a group selects that whole group.
        if (dPadY > 0f) {
            if (selectedGroupID != ControlGroupID.None && target == null) {
                MoveCameraToSelectedGroup();
            } else if (target && target.state.controlGroupID != ControlGroupID.None) {
                selectedGroupID = target.state.controlGroupID;
                SelectUnits();
            }
        }

        UpdateButtons();
        // Holds the controller-mode flag; the L1 and R1 backgrounds are shown only in controller
        // mode.
        bool modeChanged = Controller.instance.isControllerMode;
        if (L1BackGround.activeSelf != modeChanged) {
            L1BackGround.SetActive(modeChanged);
        }
        if (R1BackGround.activeSelf != modeChanged) {
            R1BackGround.SetActive(modeChanged);
        }
    }
}
