using UnityEngine;

/// <summary>
/// Gamepad selection circle, enabled while in use and disabled on release, menus, popups or minimap
/// mode. While enabled it re-tests every unit each frame.
/// </summary>
public class SelectionCircle : MonoBehaviourSingleton<SelectionCircle>
{
    public GameObject selectionCircle;

    internal bool isActive;

    private bool isLeftStickLocked;

    private RectTransform rect;
    private float size;

    void Start()
    {
        // cache components
        rect = selectionCircle.GetComponent<RectTransform>();

        // Starts disabled; it is switched on from outside, and OnEnable then shows the circle.
        enabled = false;
    }

    // Check if units are within the circle
    void SelectUnits()
    {
        if (!CameraControl.main) return;
		
        // Selection circle min size
        float minDistance = selectionCircle.GetComponent<RectTransform>().lossyScale.x * rect.sizeDelta.x / 2;

        // fire a ray from camera into the terrain and mark the distance
        // (we just need to bend the ray by minDistance and ray from camera to re-calc the distance)
        Ray rayToTerrain = CameraControl.main.ScreenPointToRay(GameInput.instance.GetInputPosition());
        // The second ray is offset horizontally by the circle radius in screen pixels, so the
        // angle between the two rays is the circle's angular radius as seen from the camera.
        Ray bentRay = CameraControl.main.ScreenPointToRay(GameInput.instance.GetInputPosition() + new Vector3(minDistance, 0, 0));

        // Cosine of that angular radius; a unit whose direction has a larger dot product lies
        // inside the circle.
        float minAngle = Vector3.Dot(rayToTerrain.direction, bentRay.direction);

        // Holding this button keeps the existing selection while more units are added.
        bool shift = Input.GetKey(KeyCode.Joystick1Button4);

        int unitsSelected = 0;
		for (int i = 0; i < GameLogic.instance.activeClientUnits.Count; ++i)
		{
			Unit unit = GameLogic.instance.activeClientUnits[i];
            if (!unit) continue;

            // The trailing "|| false" has no effect on the result.
            bool selectable = !unit.IsAbandoned() && !unit.IsZeppelin() && unit.IsSelectable() ||
                              false;

            if (selectable)
            {
                Vector3 pos = unit.transform.position;
                // Aircraft are tested at their patrol position rather than their current position.
                if (unit.prototype.type == UnitType.Aircraft) // for air units, use patrol location
                {
                    pos = unit.state.patrolPosition;
                }

                // we need the normalized directions - so we use the dot product as angle (cos)
                float dot = Vector3.Dot(rayToTerrain.direction, (pos - rayToTerrain.origin).normalized);

                // Units inside the circle are highlighted while the drag mode is Select, and
                // selected in any other mode.
                if (dot > minAngle)
                {
                    if (GameInput.instance.dragMode == GameInput.DragMode.Select)
                    {
                        unit.isHighlighted = true;
                    }
                    else
                    {
                        unit.isSelected = true;
                        unit.feedback.PulseOutline();
                        unitsSelected++;
                    }

                    // Skips the reset below so the unit keeps the flag just set.
                    continue;
                }
            }

            unit.isHighlighted = false;

            // Units outside the circle lose their selection only when shift is not held and the
            // mode is not Select.
            if (!shift && GameInput.instance.dragMode != GameInput.DragMode.Select)
                unit.isSelected = false;
        }

        // Tutorials advance only when at least one unit was actually selected this frame.
        if (unitsSelected > 0)
        {
            if (TutorialSystemUI.instance.IsUnitMultiSelectionTutorial() ||
                TutorialSystemUI.instance.IsUnitSelectionTutorial())
            {
                TutorialSystemUI.instance.SendEvent(TutorialSystemUI.instance.currentTutorial, true);
            }

            TutorialSystemUI.instance.UpdateNavalSelectionTutorial();
        }
    }

    void OnEnable()
    {
        selectionCircle.SetActive(true);
        isActive = true;

        // Each activation starts with a zero-sized circle until stick input grows it.
        size = 0;
    }

    void OnDisable()
    {
        selectionCircle.SetActive(false);
        isActive = false;
    }

    void Update()
    {
        if (!GameInput.instance) return;

        // Disable selection circle in menu, during popups or in minimap mode
        if ((MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu) || TutorialSystemUI.instance.isPopupActive ||
            MiniMap.instance.isInMinimapMode)
        {
            selectionCircle.SetActive(false);
            enabled = false;
            // Clears the lock so the next activation does not wait for the stick to return to
            // idle.
            isLeftStickLocked = false;
            return;
        }

        // After a release with a non-zero circle, the component stays enabled but idle until the
        // left stick returns to rest. This keeps stick movement used for sizing from carrying
        // over.
        if (isLeftStickLocked)
        {
            if (Controller.instance.IsLeftStickInIdlelPosition())
            {
                enabled = false;
                isLeftStickLocked = false;
            }
            return;
        }

        if (Input.GetKeyUp(KeyCode.Joystick1Button0))
        {
            // A release with size 0 disables at once, because the stick was not deflected.
            if (size > 0)
            {
                isLeftStickLocked = true;
            }
            else
            {
                enabled = false;
            }
            selectionCircle.SetActive(false);
            GameInput.instance.ClearCommand(false);
        }
        else if (!selectionCircle.gameObject.activeSelf)
        {
            selectionCircle.SetActive(true);
        }

        // Selection still runs on the release frame, so the final circle applies.
        SelectUnits();

        // Update scale
        if (GameInput.instance.dragMode == GameInput.DragMode.Select)
        {
            float lengthFactor = Controller.instance.lStickDir.magnitude;

            if (lengthFactor < 0.01f)
            {
                size = 0;
            }
            else
            {
                // Rescales stick length from [0.01, 1] to [0, 1]; for example, a magnitude of
                // 0.505 gives 0.5.
                lengthFactor = ((lengthFactor - 0.01f) / 0.99f);

                // The stick counts as straight when the magnitude of x or z is larger than the
                // other's magnitude. All other directions use the diagonal range.
                if (Mathf.Abs(Controller.instance.lStickDir.x) > Mathf.Abs(Controller.instance.lStickDir.z) ||
                    Mathf.Abs(Controller.instance.lStickDir.z) > Mathf.Abs(Controller.instance.lStickDir.x))
                {
                    // interpret the up/down and left/right movements with the maximum size
                    float maxSize = 2.0f;
                    float minSizeNonDiagonal = 0.85f;
                    // Straight directions span 0.85 to 2.0; half deflection gives 0.85 + 0.5 *
                    // 1.15 = 1.425.
                    size = minSizeNonDiagonal + lengthFactor * (maxSize - minSizeNonDiagonal);
                }
                else
                    // and the diagonal with a smaller max size
                {
                    float maxSize = 0.85f;
                    float minSizeDiagonal = 0.4f;
                    // Diagonal directions span 0.4 to 0.85; half deflection gives 0.625. The
                    // diagonal range starts where the straight range begins.
                    size = minSizeDiagonal + lengthFactor * (maxSize - minSizeDiagonal);
                }
            }

            rect.localScale = new Vector3(size, size, 0);
        }
    }
}
