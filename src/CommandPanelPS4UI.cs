/*
 * Shows a gamepad hint panel whose face-button labels and visibility follow the current input
 * situation, and mirrors InGameUI's command buttons onto its own toggles. Start resolves the child
 * objects, builds the button map and hides the panel, and ClientStart then applies the first
 * layout. On each ClientUpdate in controller mode, one PanelState is picked by a fixed priority
 * and any change goes through SetState to UpdateState. UpdateButtons then copies button state and
 * UpdateTexts refreshes the right-stick label. Outside controller mode the update only hides the
 * panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CommandPanelPS4UI : MonoBehaviourSingleton<CommandPanelPS4UI> {
    /// <summary>
    /// Layout modes for the hint panel; UpdateState maps each one to which hints are visible and
    /// what they say, and Default is the zero value a fresh panelState starts in.
    /// </summary>
    private enum PanelState {
        Default = 0,
        UnitSelected = 1,
        UnitSelected_LB = 2,
        PieMenu = 3,
        Minimap = 4,
        Command = 5,
        AirCommandApproval = 6,
    }

    /// <summary>
    /// Panel toggles keyed by command type, filled once by InitButtons; a type with no toggle named
    /// after it has no entry, so UpdateButtons never visits it.
    /// </summary>
    private Dictionary<InGameUI.DefaultCommandButtonType, InGameUI.CommandButton> buttons = new Dictionary<InGameUI.DefaultCommandButtonType, InGameUI.CommandButton>();
    /// <summary>
    /// FlashImage animators in the order GetComponentsInChildren returned them; the support-event
    /// handlers index this list by support type, so that hierarchy order has to match the type
    /// numbering.
    /// </summary>
    private List<Animator> aicraftReceivedAnimators = new List<Animator>();
    private PanelState panelState;

    private GameObject panel;
    private GameObject l1;
    private GameObject r1;
    private GameObject triangle;
    private GameObject square;
    private GameObject circle;
    private GameObject cross;
    private GameObject rStick;
    private Text triangleText;
    private Text squareText;
    private Text circleText;
    private Text crossText;
    private Text rStickText;
    /// <summary>
    /// Last seen value of GameInput's alt-key flag, kept so UpdateTexts rewrites the right-stick
    /// label only when the flag changes.
    /// </summary>
    private bool altKeyPressed;

    void Start() {
        // Each Find here leads to a NullReferenceException if the named child is missing, so the
        // prefab must contain all of them.
        panel = transform.Find("Panel").gameObject;

        l1 = panel.transform.Find("L2").gameObject;
        r1 = panel.transform.Find("R2").gameObject;
        triangle = panel.transform.Find("Triangle").gameObject;
        triangleText = triangle.transform.Find("Text").GetComponent<Text>();
        square = panel.transform.Find("Square").gameObject;
        squareText = square.transform.Find("Text").GetComponent<Text>();
        circle = panel.transform.Find("Circle").gameObject;
        circleText = circle.transform.Find("Text").GetComponent<Text>();
        cross = panel.transform.Find("Cross").gameObject;
        crossText = cross.transform.Find("Text").GetComponent<Text>();
        rStick = panel.transform.Find("RS").gameObject;
        rStickText = rStick.transform.Find("Text").GetComponent<Text>();

        // InitButtons runs while the panel is still active, because its animator search leaves out
        // inactive objects; hiding the panel first would leave the FlashImage list empty.
        InitButtons();
        panel.SetActive(false);
    }

    /// <summary>
    /// Needed because SetState ignores a state equal to the current one and the panel starts in
    /// Default, so SetState alone would never apply the Default layout. Start must already have
    /// run, since UpdateState uses the objects it found.
    /// </summary>
    internal void ClientStart() {
        UpdateState();
    }

    /// <summary>
    /// Sets each hint's visibility from panelState first, then writes the labels for that state.
    /// </summary>
    private void UpdateState() {
        bool defaultOrSelected = panelState == PanelState.Default || panelState == PanelState.UnitSelected || panelState == PanelState.UnitSelected_LB;
        l1.SetActive(defaultOrSelected || panelState == PanelState.Command);
        r1.SetActive(defaultOrSelected || panelState == PanelState.Command);
        // && binds tighter than ||, so in Minimap this hint shows only in multiplayer games, while
        // in UnitSelected it shows regardless.
        triangle.SetActive(panelState == PanelState.UnitSelected || panelState == PanelState.Minimap && Multiplayer.instance.IsMultiplayerGame);
        square.SetActive(panelState == PanelState.UnitSelected || panelState == PanelState.Minimap && Multiplayer.instance.IsMultiplayerGame);
        circle.SetActive(panelState == PanelState.UnitSelected || (panelState == PanelState.Minimap && Multiplayer.instance.IsMultiplayerGame) || panelState == PanelState.Command);
        // Cross is shown in every state except PieMenu, and except Minimap in single-player games.
        cross.SetActive(panelState != PanelState.Minimap && panelState != PanelState.PieMenu
            || (panelState == PanelState.Minimap && Multiplayer.instance.IsMultiplayerGame));
        rStick.SetActive(panelState != PanelState.Minimap && panelState != PanelState.PieMenu);

        // Only the labels a state uses are written; the other Text objects keep whatever an
        // earlier state left in them.
        switch (panelState) {
            case PanelState.Default:
                squareText.text = Localization.instance.GetLocalizedText("AddUnit");
                crossText.text = Localization.instance.GetLocalizedText("SelectUnit");
                break;
            case PanelState.UnitSelected:
                triangleText.text = Localization.instance.GetLocalizedText("AttackMove");
                circleText.text = Localization.instance.GetLocalizedText("DefaultCommand");
                squareText.text = Localization.instance.GetLocalizedText("StopButton");
                crossText.text = Localization.instance.GetLocalizedText("SelectUnit");
                break;
            case PanelState.UnitSelected_LB:
                triangleText.text = Localization.instance.GetLocalizedText("AttackGroundButton");
                crossText.text = Localization.instance.GetLocalizedText("AddUnit");
                break;
            case PanelState.PieMenu:
                crossText.text = Localization.instance.GetLocalizedText("SelectCommand");
                break;
            case PanelState.Command:
                circleText.text = Localization.instance.GetLocalizedText("ClearCommand");
                crossText.text = Localization.instance.GetLocalizedText("Execute");
                break;
            case PanelState.AirCommandApproval:
                crossText.text = Localization.instance.GetLocalizedText("Execute");
                break;
            case PanelState.Minimap:
                triangleText.text = Localization.instance.GetLocalizedText("Signal");
                circleText.text = Localization.instance.GetLocalizedText("SignalAttack");
                squareText.text = Localization.instance.GetLocalizedText("TeamColorChangeControllerPS4");
                crossText.text = Localization.instance.GetLocalizedText("SignalDefense");
                break;
        }
    }

    /// <summary>
    /// Single entry point for state changes; skipping an equal state keeps UpdateState and its
    /// localization lookups from running every frame.
    /// </summary>
    private void SetState(PanelState state) {
        if (panelState != state) {
            panelState = state;
            UpdateState();
        }
    }

    /// <summary>
    /// Because the cached flag starts false, the right-stick label keeps its scene text until
    /// GameInput first reports the alt key as pressed.
    /// </summary>
    private void UpdateTexts() {
        if (altKeyPressed != GameInput.instance.altKeyPressed) {
            altKeyPressed = GameInput.instance.altKeyPressed;
            if (altKeyPressed)
                rStickText.text = Localization.instance.GetLocalizedText("Camera");
            else
                rStickText.text = Localization.instance.GetLocalizedText("SnapToUnit");
        }
    }

    /// <summary>
    /// Pairs each toggle under the panel, inactive ones included, with the command type whose name
    /// it carries, and records which optional child parts it has.
    /// </summary>
    private void InitButtons() {
        var toggles = panel.GetComponentsInChildren<Toggle>(true);

        // Steps through every integer from Button15S to Finish; ToString gives the member name
        // that a toggle must be named exactly after.
        for (InGameUI.DefaultCommandButtonType buttonType = InGameUI.DefaultCommandButtonType.Button15S; buttonType <= InGameUI.DefaultCommandButtonType.Finish; buttonType++) {
            string typeName = buttonType.ToString();
            foreach (var toggle in toggles) {
                // Only the first toggle with a matching name is used, because the break below ends
                // the search for this type.
                if (toggle.name == typeName) {
                    buttons[buttonType] = new InGameUI.CommandButton();
                    buttons[buttonType].button = toggle.gameObject.GetComponent<Toggle>();
                    // NumBack, PriceBack, CapBack, Image, Pressed and Cooldown are optional
                    // children; when one is missing, its field on the CommandButton stays unset.
                    if (toggle.gameObject.transform.Find("NumBack")) {
                        buttons[buttonType].numBack = toggle.gameObject.transform.Find("NumBack").gameObject;
                        buttons[buttonType].numText = buttons[buttonType].numBack.transform.Find("NumText").gameObject.GetComponent<Text>();
                    }
                    var priceBack = toggle.gameObject.transform.Find("PriceBack");
                    if (priceBack) {
                        buttons[buttonType].priceBack = priceBack.gameObject;
                        buttons[buttonType].priceText = priceBack.transform.Find("PriceText").gameObject.GetComponent<Text>();
                    }
                    var capBack = toggle.gameObject.transform.Find("CapBack");
                    if (capBack != null) {
                        buttons[buttonType].capBack = capBack.gameObject;
                        buttons[buttonType].capText = capBack.Find("CapText").gameObject.GetComponent<Text>();
                    }
                    
                    var originalImage = toggle.gameObject.GetComponent<Image>().transform;
                    if (originalImage) {
                        buttons[buttonType].imageDefault = originalImage.GetComponent<Image>();
                    }

                    var iconImage = toggle.gameObject.transform.Find("Image");
                    if (iconImage) {
                        buttons[buttonType].image = iconImage.GetComponent<Image>();
                    }
                    var pressedImage = toggle.gameObject.transform.Find("Pressed");
                    if (pressedImage) {
                        buttons[buttonType].imagePressed = pressedImage.GetComponent<Image>();
                    }
                    var cooldown = toggle.gameObject.transform.Find("Cooldown");
                    if (cooldown)
                        buttons[buttonType].cooldown = cooldown.GetComponent<Image>();
                    break;
                }
            }
        }

        // Collects the flash animators that the support-event handlers play.
        var animators = panel.gameObject.GetComponentsInChildren<Animator>();
        foreach (var animator in animators) {
            if (animator.name == "FlashImage") {
                aicraftReceivedAnimators.Add(animator);
            }
        }
    }

    /// <summary>
    /// Copies the state of the matching InGameUI button onto each panel toggle, found by casting
    /// the command type to an index. Sprite swaps and text changes run only when a tracked value
    /// such as prototype, currentType, price or num differs from the copy stored here.
    /// </summary>
    private void UpdateButtons() {
        foreach (var pair in buttons) {
            var button = InGameUI.instance.buttons[(int)pair.Key];
            pair.Value.visible = button.visible;
            pair.Value.stuck = button.stuck;
            pair.Value.type = button.type;
            // The toggle is touched only when its visibility or on state has drifted from the
            // source, so an unchanged button is not reactivated every frame.
            if (pair.Value.visible != pair.Value.button.gameObject.activeSelf
                || pair.Value.stuck != pair.Value.button.isOn) {
                pair.Value.button.isOn = pair.Value.stuck;
                pair.Value.button.gameObject.SetActive(pair.Value.visible);
            }

            // When the prototype changes, the icon and pressed sprites are taken from the source
            // button, each only if both sides have that image.
            if (pair.Value.prototype != button.prototype) {
                pair.Value.prototype = button.prototype;
                if (pair.Value.image && button.image) {
                    pair.Value.image.sprite = button.image.sprite;
                }
                if (pair.Value.imagePressed && button.imagePressed) {
                    pair.Value.imagePressed.sprite = button.imagePressed.sprite;
                }
            }
            // A currentType change swaps the background sprite, the pressed sprite and the
            // toggle's whole sprite-state set.
            if (pair.Value.currentType != button.currentType) {
                pair.Value.currentType = button.currentType;
                pair.Value.imageDefault.sprite = button.imageDefault.sprite;
                if (pair.Value.imagePressed && button.imagePressed) {
                    pair.Value.imagePressed.sprite = button.imagePressed.sprite;
                }
                pair.Value.button.spriteState = button.button.spriteState;
            }

            if (pair.Value.price != button.price) {
                pair.Value.price = button.price;
                pair.Value.priceText.text = button.priceText.text;
            }
            if (pair.Value.priceBack && pair.Value.priceBack.activeSelf != button.priceBack.activeSelf) {
                pair.Value.priceBack.SetActive(button.priceBack.activeSelf);
            }
            if (pair.Value.numText && pair.Value.num != button.num) {
                pair.Value.num = button.num;
                pair.Value.numText.text = button.numText.text;
            }
            if (pair.Value.numBack && pair.Value.numBack.activeSelf != button.numBack.activeSelf) {
                pair.Value.numBack.SetActive(button.numBack.activeSelf);
            }

            // Price colour and the cooldown and cap overlays are copied on every call, not only
            // when something changed.
            if (pair.Value.priceText) {
                pair.Value.priceText.color = button.priceText.color;
            }
            if (button.cooldown && pair.Value.cooldown) {
                if (button.cooldown.enabled) {
                    pair.Value.cooldown.enabled = true;
                    pair.Value.cooldown.sprite = button.cooldown.sprite;
                } else {
                    pair.Value.cooldown.enabled = false;
                }
            }

            if (button.capBack && pair.Value.capBack && button.capText && pair.Value.capText) {
                if (button.capBack.activeSelf) {
                    pair.Value.capBack.SetActive(true);
                    pair.Value.capText.color = button.capText.color;
                    pair.Value.capText.text = button.capText.text;
                } else {
                    pair.Value.capBack.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Refreshes the buttons, then plays TabFlash on the animator at the list position given by the
    /// aircraft type; a type beyond the collected animators throws.
    /// </summary>
    internal void OnAddAirSupportEvent(AircraftType type, PlayerId player) {
        UpdateButtons();

        aicraftReceivedAnimators[(int)type].Play("TabFlash");
    }

    /// <summary>
    /// Same as the air-support handler, but takes the animator index directly as an int.
    /// </summary>
    internal void OnAddExternalSupportEvent(int type, PlayerId player) {
        UpdateButtons();

        aicraftReceivedAnimators[type].Play("TabFlash");
    }

    /// <summary>
    /// Called each frame. The checks run in priority order: minimap mode wins over an open pie
    /// menu, which wins over command dragging, then external-support approval, then plain
    /// selection.
    /// </summary>
    internal void ClientUpdate() {
        if (Controller.instance.isControllerMode) {
            if (!panel.activeSelf) {
                panel.SetActive(true);
            }

            if (MiniMap.instance.isInMinimapMode) {
                SetState(PanelState.Minimap);
            } else if (PiePanelUI.instance.IsActive) {
                SetState(PanelState.PieMenu);
            } else if (GameInput.instance.dragMode == GameInput.DragMode.Command) {
                SetState(PanelState.Command);
            } else {
                // An external support command aimed with a turn drag gets the approval layout, and
                // the camera lock flag on GameInput is set; this method never clears it.
                if (UnitCommand.IsExternalSupportCommand(GameInput.instance.selectedCommand)
                        && (GameInput.instance.dragMode == GameInput.DragMode.CommandAttackTurn
                            || GameInput.instance.dragMode == GameInput.DragMode.CommandAttackTurnWithDir)) {
                    SetState(PanelState.AirCommandApproval);
                    GameInput.instance.isCameraLocked = true;
                } else {
                    if (InGameUI.instance.selectedUnitCount > 0) {
                        SetState(PanelState.UnitSelected);
                    } else {
                        SetState(PanelState.Default);
                    }
                }
            }

            // Button mirroring and the stick label run every frame in controller mode, whatever
            // the state.
            UpdateButtons();
            UpdateTexts();
        } else {
            if (panel.activeSelf) {
                panel.SetActive(false);
            }
        }
    }
}
