/*
 * Runs a gamepad radial menu: holding the right trigger opens a pie of command buttons, the left
 * stick picks a slice, and releasing the trigger fires the selected toggle through
 * InGameUI.CommandButtonEvent. Start maps each child toggle whose name matches a
 * DefaultCommandButtonType to a slice index taken from its position around the panel centre. While
 * the pie is open, ClientUpdate calls UpdateButtons every frame. UpdateButtons mirrors visibility,
 * sprites, prices, counts, cooldowns and caps from InGameUI's own button array, filters them by
 * pie type, and turns the stick angle into a selected slice with a tooltip.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Kite;

public class PiePanelUI : MonoBehaviourSingleton<PiePanelUI> {
    /// <summary>
    /// Factory uses the 16-slice factory panel. Unit and AirCraft share the 8-slice command panel
    /// and differ only in which buttons UpdateButtons keeps visible.
    /// </summary>
    internal enum PieType {
        Unit,
        AirCraft,
        Factory,
    };

    /// <summary>
    /// Set through SetType. It has to be set before SetActive(true), because that call picks which
    /// panel to show.
    /// </summary>
    internal PieType pieType;

    class PieCommandButton : InGameUI.CommandButton {
        /// <summary>
        /// Slice number counted from angle zero in steps of the pie's slice angle; UpdateButtons
        /// compares it with selectedButton.
        /// </summary>
        internal int index;
    };

    /// <summary>
    /// Keyed by command type; only types that have a toggle with the same name get an entry.
    /// </summary>
    private Dictionary<InGameUI.DefaultCommandButtonType, PieCommandButton> commandButtons
        = new Dictionary<InGameUI.DefaultCommandButtonType, PieCommandButton>();
    private Dictionary<InGameUI.DefaultCommandButtonType, PieCommandButton> factoryButtons
        = new Dictionary<InGameUI.DefaultCommandButtonType, PieCommandButton>();

    public GameObject factoryPiePanel;
    public GameObject commandPiePanel;
    public GameObject factorySelectionPanel;
    public GameObject commandSelectionPanel;
    private GameObject[] commandPieTips;
    private GameObject[] factoryPieTips;
    /// <summary>
    /// Slice currently under the left stick, or -1 when the stick is centred.
    /// </summary>
    private int selectedButton = -1;
    /// <summary>
    /// Holds stick input in x and z and is reused every frame.
    /// </summary>
    private Vec2 dir = new Vec2();
    private Toggle[] commandUIToggles;
    private Toggle[] factoryUIToggles;
    private bool isActive = false;
    internal bool IsActive {
        get {
            return isActive;
        }
    }
    /// <summary>
    /// Set on every open or close. ClientUpdate clears it only while the pie is closed and the
    /// controller reports the stick idle.
    /// </summary>
    internal bool isLeftStickLocked;

    /// <summary>
    /// Toggle that releasing the trigger will fire; null when the stick points at a slice with no
    /// visible button.
    /// </summary>
    internal Toggle selectedToggle;
    private Toggle lastSelectedToggle;
    private Unit selectedUnit;

    void Start() {
        factoryUIToggles = factoryPiePanel.GetComponentsInChildren<Toggle>(true);
        commandUIToggles = commandPiePanel.GetComponentsInChildren<Toggle>(true);

        InitPieTips(factoryPiePanel, PieType.Factory, ref factoryPieTips);
        InitPieTips(commandPiePanel, PieType.Unit, ref commandPieTips);

        InitButtons(ref factoryButtons, factoryUIToggles, PieType.Factory);
        InitButtons(ref commandButtons, commandUIToggles, PieType.Unit);

        factoryPiePanel.SetActive(false);
        commandPiePanel.SetActive(false);
        factorySelectionPanel.SetActive(false);
        commandSelectionPanel.SetActive(false);
    }

    /// <summary>
    /// Looks up children named PieTip1 to PieTipN. At the first missing one it logs and stops,
    /// leaving that entry and all later ones null.
    /// </summary>
    void InitPieTips(GameObject piePanel, PieType type, ref GameObject[] pieTips) {
        int pieCount = GetPieCount(type);

        pieTips = new GameObject[pieCount];
        for (int i = 0; i < pieCount; ++i) {
            var pieTip = piePanel.transform.Find("PieTip" + (i + 1));
            if (pieTip == null) {
                Debug.Log("Cannot find PieTip element!");
                break;
            }

            pieTips[i] = pieTip.gameObject;
        }
    }

    void InitButtons(ref Dictionary<InGameUI.DefaultCommandButtonType, PieCommandButton> buttons
                    , Toggle[] uiToggles, PieType type) {

        int pieCount = GetPieCount(type);
        float pieDeg = GetPieDeg(type);

        // For each enum value, the first toggle with the same name wins; the break stops the inner
        // search at that match.
        foreach (InGameUI.DefaultCommandButtonType dcbType in System.Enum.GetValues(typeof(InGameUI.DefaultCommandButtonType))) {
            string typeName = dcbType.ToString();
            foreach (var ui_toggle in uiToggles) {
                if (ui_toggle.name != typeName) {
                    continue;
                }

                buttons[dcbType] = new PieCommandButton();
                PieCommandButton newButton = buttons[dcbType];

                newButton.button = ui_toggle.gameObject.GetComponent<Toggle>();
                // Badge and image children are optional and are wired only when present.
                if (ui_toggle.gameObject.transform.Find("NumBack")) {
                    newButton.numBack = ui_toggle.gameObject.transform.Find("NumBack").gameObject;
                    newButton.numText = newButton.numBack.transform.Find("NumText").gameObject.GetComponent<Text>();
                }
                var priceBackTransform = ui_toggle.gameObject.transform.Find("PriceBack");
                if (priceBackTransform) {
                    newButton.priceBack = priceBackTransform.gameObject;
                    newButton.priceText = priceBackTransform.transform.Find("PriceText").gameObject.GetComponent<Text>();
                }
                var capBackTransform = ui_toggle.gameObject.transform.Find("CapBack");
                if (capBackTransform) {
                    newButton.capBack = capBackTransform.gameObject;
                    newButton.capText = capBackTransform.Find("CapText").gameObject.GetComponent<Text>();
                }
                var imageDefaultTransform = ui_toggle.gameObject.GetComponent<Image>().transform;
                if (imageDefaultTransform) {
                    newButton.imageDefault = imageDefaultTransform.GetComponent<Image>();
                }
                var imageTransform = ui_toggle.gameObject.transform.Find("Image");
                if (imageTransform) {
                    newButton.image = imageTransform.GetComponent<Image>();
                }
                var pressedTransform = ui_toggle.gameObject.transform.Find("Pressed");
                if (pressedTransform) {
                    newButton.imagePressed = pressedTransform.GetComponent<Image>();
                }
                var cooldownTransform = ui_toggle.gameObject.transform.Find("Cooldown");
                if (cooldownTransform) {
                    newButton.cooldown = ui_toggle.gameObject.transform.Find("Cooldown").GetComponent<Image>();
                }

                // The slice index comes from the toggle's direction from the panel centre. The
                // angle is shifted into 0-360, offset by half a slice and divided, so each slice
                // is centred on a multiple of pieDeg. With 8 slices of 45 degrees, 90 gives
                // (90+22.5)/45 = 2.5, which is slice 2. With 16 slices, 350 gives (350+11.25)/22.5
                // = 16.05, which wraps to slice 0.
                Vector2 start = ui_toggle.transform.localPosition.normalized;
                Angle pos = Angle.FromDir(new Vec2(start.x, start.y));
                float deg = pos.degrees;
                if (deg < 0) {
                    deg += 360;
                }

                newButton.index = (int)((deg + pieDeg / 2) / pieDeg);
                if (newButton.index >= pieCount) {
                    newButton.index -= pieCount;
                }
                break;
            }
        }
    }

    internal void SetType(PieType type) {
        pieType = type;
    }

    /// <summary>
    /// A call with the current state returns early, so ClientUpdate can call this every frame
    /// without re-toggling panels or resetting the stick lock.
    /// </summary>
    internal void SetActive(bool state) {
        if (state == isActive) {
            return;
        }

        isActive = state;

        isLeftStickLocked = true;

        // AirCraft shares the command panel with Unit.
        factoryPiePanel.SetActive(isActive && pieType == PieType.Factory);
        commandPiePanel.SetActive(isActive && pieType != PieType.Factory);

        if (isActive) {
            // Records the unit selected in InGameUI when the pie opens and drops it on close.
            selectedUnit = MetaGameSingleton<InGameUI>.instance.selectedUnit;
        } else {
            selectedUnit = null;
        }
    }

    /// <summary>
    /// Slice angle and slice count must agree: 16 slices of 22.5 degrees for factories, 8 of 45
    /// degrees otherwise.
    /// </summary>
    private float GetPieDeg(PieType type) {
        if (type == PieType.Factory) {
            return 360.0f / 16;
        }
        return 360.0f / 8;
    }

    private int GetPieCount(PieType type) {
        if (type == PieType.Factory) {
            return 16;
        }
        return 8;
    }

    void UpdateButtons(Dictionary<InGameUI.DefaultCommandButtonType, PieCommandButton> buttons, ref GameObject[] pieTips) {
        dir.x = Input.GetAxis("HorizontalLS");
        dir.z = Input.GetAxis("VerticalLS");

        int pieCount = GetPieCount(pieType);
        float pieDeg = GetPieDeg(pieType);

        // InGameUI's button array is indexed by the enum's integer value, so each pie button
        // mirrors the main button of the same type.
        foreach (var pair in buttons) {
            InGameUI.DefaultCommandButtonType dcbType = pair.Key;
            InGameUI.CommandButton commonButton = MetaGameSingleton<InGameUI>.instance.buttons[(int)dcbType];
            
            PieCommandButton pieButton = pair.Value;
            pieButton.visible = commonButton.visible;
            pieButton.stuck = commonButton.stuck;
            pieButton.type = commonButton.type;

            // Unit and Factory pies hide air and artillery buttons. Any other type, AirCraft here,
            // keeps only those buttons.
            if (pieType == PieType.Unit || pieType == PieType.Factory) {
                if (pieButton.visible) {
                    if (pieButton.type == InGameUI.CommandButtonType.FighterButton
                     || pieButton.type == InGameUI.CommandButtonType.TacBomberButton
                     || pieButton.type == InGameUI.CommandButtonType.ReconButton
                     || pieButton.type == InGameUI.CommandButtonType.HeavyBomberButton
                     || pieButton.type == InGameUI.CommandButtonType.ParatrooperPlaneButton
                     || pieButton.type == InGameUI.CommandButtonType.ArtilleryButton
                     || pieButton.type == InGameUI.CommandButtonType.ArtilleryBarrageButton
                     ) {
                        pieButton.visible = false;
                    }
                }
            } else {
                if (pieButton.type != InGameUI.CommandButtonType.FighterButton
                 && pieButton.type != InGameUI.CommandButtonType.TacBomberButton
                 && pieButton.type != InGameUI.CommandButtonType.ReconButton
                 && pieButton.type != InGameUI.CommandButtonType.HeavyBomberButton
                 && pieButton.type != InGameUI.CommandButtonType.ParatrooperPlaneButton
                 && pieButton.type != InGameUI.CommandButtonType.ArtilleryButton
                 && pieButton.type != InGameUI.CommandButtonType.ArtilleryBarrageButton
                 ) {
                    pieButton.visible = false;
                }
            }

            // Sprites, text and sprite states are copied only when the source prototype, type,
            // price or count has changed, not every frame.
            if (pieButton.prototype != commonButton.prototype) {
                pieButton.prototype = commonButton.prototype;
                if (pieButton.image && commonButton.image) {
                    pieButton.image.sprite = commonButton.image.sprite;
                }
                pieButton.imagePressed.sprite = commonButton.imagePressed.sprite;
            }
            if (pieButton.currentType != commonButton.currentType) {
                pieButton.currentType = commonButton.currentType;
                pieButton.imageDefault.sprite = commonButton.imageDefault.sprite;
                pieButton.imagePressed.sprite = commonButton.imagePressed.sprite;
                pieButton.button.spriteState = commonButton.button.spriteState;
            }
            if (pieButton.price != commonButton.price) {
                pieButton.price = commonButton.price;
                pieButton.priceText.text = commonButton.priceText.text;
            }
            if (pieButton.priceBack && pieButton.priceBack.activeSelf != commonButton.priceBack.activeSelf) {
                pieButton.priceBack.SetActive(commonButton.priceBack.activeSelf);
            }
            if (pieButton.numText && pieButton.num != commonButton.num) {
                pieButton.num = commonButton.num;
                pieButton.numText.text = commonButton.numText.text;
            }
            if (pieButton.numBack && pieButton.numBack.activeSelf != commonButton.numBack.activeSelf) {
                pieButton.numBack.SetActive(commonButton.numBack.activeSelf);
            }
            if (pieButton.priceText) {
                pieButton.priceText.color = commonButton.priceText.color;
            }

            // The cooldown overlay is mirrored only when the main button has one; in that case the
            // pie button's own Cooldown image is written.
            if (commonButton.cooldown) {
                if (commonButton.cooldown.enabled) {
                    pieButton.cooldown.enabled = true;
                    pieButton.cooldown.sprite = commonButton.cooldown.sprite;
                } else {
                    pieButton.cooldown.enabled = false;
                }
            }

            // The cap badge is synced only when both buttons have both cap pieces.
            if (commonButton.capBack && pieButton.capBack && commonButton.capText && pieButton.capText) {
                if (commonButton.capBack.activeSelf) {
                    pieButton.capBack.SetActive(true);
                    pieButton.capText.color = commonButton.capText.color;
                    pieButton.capText.text = commonButton.capText.text;
                } else {
                    pieButton.capBack.SetActive(false);
                }
            }
        }

        var activePanel = pieType == PieType.Factory ? factorySelectionPanel : commandSelectionPanel;

        // Exactly zero on both axes counts as centred. The selection is cleared once, focus moves
        // to the panel's own Button so no toggle stays selected, and the highlight panel is
        // hidden.
        if (dir.x == 0 && dir.z == 0) {
            if (selectedButton != -1) {
                selectedButton = -1;
                activePanel.GetComponent<Button>().Select();
                activePanel.SetActive(false);
            }
        } else {
            activePanel.SetActive(true);
            // Angles below minus half a slice are raised by 360, so the range starts at -pieDeg/2
            // and slice 0 straddles zero. With 8 slices, -10 gives (-10+22.5)/45 = 0.28, which is
            // slice 0. An angle of -30 becomes 330 and gives 7.83, which is slice 7. The highlight
            // panel then rotates by -selectedButton*pieDeg, for example -90 degrees for slice 2.
            var deg = Angle.FromDir(dir).degrees;
            if (deg < -pieDeg / 2) {
                deg += 360;
            }
            selectedButton = ((int)((deg + pieDeg / 2) / pieDeg));
            activePanel.transform.eulerAngles = new Vector3(0, 0, (int)(-selectedButton * pieDeg));
        }

        // Hides every tooltip except the selected slice's; with no selection (-1) all of them are
        // hidden.
        int activeCount = selectedButton;
        for (int i = 0; i < pieCount; ++i) {
            if (i != activeCount && pieTips[i] != null) {
                pieTips[i].SetActive(false);
            }
        }

        var hadSelect = false;
        foreach (var pair in buttons) {
            PieCommandButton pieButton = pair.Value;
            // Active state and isOn are written only when one of them differs from the mirrored
            // values.
            if (pieButton.visible != pieButton.button.gameObject.activeSelf ||
                pieButton.stuck != pieButton.button.isOn) {
                pieButton.button.isOn = pieButton.stuck;
                pieButton.button.gameObject.SetActive(pieButton.visible);
            }

            // A visible button on the selected slice becomes selectedToggle and receives UI focus.
            if (pieButton.visible && pieButton.index == selectedButton) {
                selectedToggle = pieButton.button;
                hadSelect = true;

                // Tooltip text is rebuilt only when the selection changes. Factory cancel and
                // confirm use fixed localization keys. Other factory buttons use the prototype's
                // localizedName or, if that is empty, its name, and non-factory buttons localize
                // the button type's enum name.
                if (lastSelectedToggle != selectedToggle) {
                    string showText = pieButton.type.ToString();
                    if (pieType == PieType.Factory) {
                        if (pieButton.type == InGameUI.CommandButtonType.FactoryCancelButton) {
                            showText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("ResetCart");
                        } else if (pieButton.type == InGameUI.CommandButtonType.FactoryConfirmButton) {
                            showText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("ConfirmPurchase");
                        } else if (pieButton.prototype != null) {
                            if (pieButton.prototype.feedback.localizedName.Length > 0) {
                                showText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(pieButton.prototype.feedback.localizedName);
                            } else {
                                showText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(pieButton.prototype.name);
                            }
                        }
                    } else {
                        showText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(showText);
                    }

                    var textComponent = pieTips[selectedButton].transform.Find("Text").GetComponent<Text>();
                    textComponent.text = showText;
                    pieTips[selectedButton].SetActive(true);
                }
                pieButton.button.Select();
            }
        }

        // Clearing it here means that releasing the trigger over an empty slice fires nothing.
        if (!hadSelect) {
            selectedToggle = null;
        }

        lastSelectedToggle = selectedToggle;
    }

    internal void ClientUpdate() {
        // A trigger value above 0.1 counts as held. While it is held, every frame opens the pie (a
        // no-op once open), sends the tutorial event and calls GameInput.ClearCommand(false).
        if (Input.GetAxis("TriggerRight") > 0.1f && !MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode) {
            SetActive(true);
            MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.TipHedgeMenuHardcore, true);
            MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);
        } else {
            // Releasing the trigger with a selection closes the pie and fires that toggle. It
            // returns before the stick-lock check for this frame.
            if (isActive && selectedToggle) {
                SetActive(false);
                MetaGameSingleton<InGameUI>.instance.CommandButtonEvent(selectedToggle);
                return;
            } else {
                SetActive(false);
            }
        }

        // While closed, the stick lock is cleared once the controller reports the left stick idle.
        if (!isActive) {
            if (isLeftStickLocked) {
                if (MonoBehaviourSingleton<Controller>.instance.IsLeftStickInIdlelPosition()) {
                    isLeftStickLocked = false;
                }
            }
            return;
        }

        // UpdateButtons runs in the same frame the pie opens, so a slice can be selected right
        // away.
        if (pieType == PieType.Factory) {
            UpdateButtons(factoryButtons, ref factoryPieTips);
        } else {
            UpdateButtons(commandButtons, ref commandPieTips);
        }
    }
};
