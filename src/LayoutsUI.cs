/*
 * Runs the controls-layout screen: on opening it shows a controller picture or, for mouse and
 * keyboard, rebuilds a 20-slot command-panel grid and a scrolling list of bindings, snapshots the
 * current keyboard settings and redraws. Clicking a rebindable entry (OnClickKey) starts
 * listening, ClientUpdate then polls keys each frame, ApplyKey rebinds and records what one-step
 * undo needs, and UpdateUI refreshes grid, list and modification panel. SelectedKeyboardCommand,
 * ListeningForInput, canUndo and unsetKey are the state shared by these steps, and CancelKeyEdit
 * resets them. Back restores the snapshot, Accept keeps only the chosen scheme's edits and saves,
 * and both end in Close, which hides the screen and reopens whichever menu exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LayoutsUI : MonoBehaviourSingleton<LayoutsUI>
{
    public GameObject panel;

    public GameObject ps4Panel;
    public GameObject xboxPanel;
    public GameObject mouseKeyboardPanel;
    public GameObject closeControllerButton;

    public GameObject titleText;
    public GameObject backButton;
    public GameObject resetToDefaultsButton;
    public GameObject acceptButton;
    public GameObject undoButton;
    public GameObject grid;
    public Scrollbar scrollbar;

    public GameObject commandPanelTab;
    public GameObject commandPanelGrid;
    public GameObject commandPanelExample;
    public GameObject keyListGrid;
    public GameObject layoutListItemPrefab;
    public GameObject unInteractableLayoutListItemPrefab;
    public GameObject layoutCommandPanelButtonPrefab;
    public GameObject layoutCommandTabPrefab;
    public GameObject pressAKey;
    public GameObject warningTxt;
    public GameObject undoBtn;
    public GameObject CommandPanelView;
    public GameObject ListView;
    public GameObject[] tabButtons;

    public Dropdown defaultsDropdown;

    public Text exampleTooltip;

    List<Toggle> buttons = new List<Toggle>();
    /// <summary>
    /// Cache from command button type to its sprite, filled once by LoadAllButtonSprites and read
    /// by UpdateExamples.
    /// </summary>
    Dictionary<InGameUI.CommandButtonType, Sprite> allButtonSprites = new Dictionary<InGameUI.CommandButtonType, Sprite>();

    /// <summary>
    /// Button types that UpdateExamples removes before filling the example slots, even when a
    /// command maps to them.
    /// </summary>
    readonly InGameUI.CommandButtonType[] buttonsNotOnExamplesPanel = { InGameUI.CommandButtonType.RequestTowButton, InGameUI.CommandButtonType.RequestRescueTowButton };

    internal bool isActive;
    /// <summary>
    /// These four fields hold what the last ApplyKey changed: the edited command, the command that
    /// previously owned the pressed key, the pressed key, and the edited command's former key, so
    /// UndoKeyEdit can put both bindings back.
    /// </summary>
    KeyboardCommand selectedKeyboardCommandForUndo;
    KeyboardCommand unsetKeyboardCommand;
    KeyCode keyToApply;
    KeyCode previousKeyBound;
    /// <summary>
    /// canUndo shows the undo button and unsetKey shows the warning that another command lost its
    /// key; only ApplyKey sets them, and every other edit path clears them.
    /// </summary>
    bool canUndo;
    bool unsetKey;
    /// <summary>
    /// Indexed by command-panel slot 0 to 19, slot i being tied to the KeyboardCommand with numeric
    /// value i.
    /// </summary>
    GameObject[] commandPanelButtons;
    bool controllerLayout;
    /// <summary>
    /// Item of the previous OnClickKey, used to make a second click on the same item stop listening
    /// instead of restarting it.
    /// </summary>
    GameObject lastClickedItem;
    internal bool ListeningForInput { get; private set; }
    internal KeyboardCommand SelectedKeyboardCommand { get; private set; }
    MenuType menuType;

    readonly Color fullTransparent = new Color(1, 1, 1, 0);
    /// <summary>
    /// Tooltip text per example slot, written by UpdateExamples and read by ShowTooltip with the
    /// same slot index.
    /// </summary>
    string[] tooltipTexts = new string[10];

    /// <summary>
    /// Pairs a generated interactable list row with the command it edits.
    /// </summary>
    class GameObjectWithKeyboardCommand
    {
        public GameObjectWithKeyboardCommand(GameObject go, KeyboardCommand kc)
        {
            this.go = go;
            this.kc = kc;
        }
        public GameObject go;
        public KeyboardCommand kc;
    }

    /// <summary>
    /// Only interactable rows are registered here; UpdateKeysListUI refreshes exactly these, and
    /// Close clears the list.
    /// </summary>
    List<GameObjectWithKeyboardCommand> keyListButtons = new List<GameObjectWithKeyboardCommand>();

    /// <summary>
    /// Calls that don't change the state return at once, so an already open screen is not
    /// regenerated. Sprites are requested on either transition, but only the first load that fills
    /// the cache does work.
    /// </summary>
    internal void SetActive(bool state, MenuType type)
    {
        if (isActive == state)
        {
            return;
        }
        isActive = state;
        menuType = type;

        LoadAllButtonSprites();

        if (isActive)
        {
            MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
            transform.GetComponent<Animator>().Play("FadeIn");

            // Currently we don't have logic to detect if a user has a ps4 or wireless controller, so let's disable command panel & ps4 layout.
            bool isXboxAndNotWireless = true;

            // Both controller menu types use the controller picture; with the flag above fixed to
            // true, only the Xbox panel can be shown.
            controllerLayout = (type == MenuType.WirelessControllerLayout || type == MenuType.ControllerLayout);
            ps4Panel.SetActive(controllerLayout && !isXboxAndNotWireless);
            xboxPanel.SetActive(controllerLayout && isXboxAndNotWireless);
            mouseKeyboardPanel.SetActive(type == MenuType.MouseAndKeyboard);

            // The grid, tabs and list are destroyed and rebuilt on every keyboard opening, so they
            // are built with the localization current at that moment.
            if (type == MenuType.MouseAndKeyboard)
            {
                DestroyPreviousButtons();
                GenerateCommandPanel();
                GenerateKeyList();
                // Currently the scroller isn't scrolling to the top automatically for some reason, perhaps due to automatic layout?
                StartCoroutine(InitNextFrame());
            }

            // Allow players to Remap functions to keys that they previously selected with a controller:
            MetaGameSingleton<CommonUI>.instance.eventSystem.GetComponent<EventSystem>().SetSelectedGameObject(null);

            SetLocalizationsOnUIElements();
            if (type == MenuType.MouseAndKeyboard)
            {
                // The snapshot is taken before any edit in this session so Back can restore the
                // bindings as they were on opening; ChangeTab(0) then shows the command panel and,
                // through CancelKeyEdit, performs the first redraw.
                KeyboardLayoutSchemes.StoreOriginalSettings();
                ChangeTab(0);
                // The dropdown index is cast back to KeyboardLayoutScheme in Accept and
                // OnChangeProfileDropdown, so option order must follow that enum's values.
                defaultsDropdown.value = (int)SettingsUI.settingsArray[21].value;

                UpdateUI();
            }
        }
        else
        {
            // Closing here only hides and fades; bindings are neither restored nor saved, which
            // Back and Accept do before calling Close.
            MetaGameSingleton<CommonUI>.instance.currentPanel = null;
            transform.GetComponent<Animator>().Play("FadeOut");
        }
    }

    void SetLocalizationsOnUIElements()
    {
        titleText.transform.GetComponent<Text>().text = Localization.instance.GetLocalizedText("MouseAndKeyboard");

        tabButtons[0].GetComponentInChildren_NoParent<Text>().text = Localization.instance.GetLocalizedText("Basic");
        tabButtons[1].GetComponentInChildren_NoParent<Text>().text = Localization.instance.GetLocalizedText("Advanced");
        backButton.transform.Find("Text").GetComponent<Text>().text = Localization.instance.GetLocalizedText("Back");
        resetToDefaultsButton.transform.Find("Text").GetComponent<Text>().text = Localization.instance.GetLocalizedText("ResetToDefaults");
        acceptButton.transform.Find("Text").GetComponent<Text>().text = Localization.instance.GetLocalizedText("Accept");
        closeControllerButton.transform.Find("Text").GetComponent<Text>().text = Localization.instance.GetLocalizedText("Close");
        pressAKey.transform.GetComponent<Text>().text = Localization.instance.GetLocalizedText("PressAKey");
        undoBtn.transform.Find("Text").GetComponent<Text>().text = Localization.instance.GetLocalizedText("Undo");

        // Options 0 and 1 are replaced in place, so the dropdown must already hold at least two
        // options.
        defaultsDropdown.options[0] = new Dropdown.OptionData(Localization.instance.GetLocalizedText("Classic"));
        defaultsDropdown.options[1] = new Dropdown.OptionData(Localization.instance.GetLocalizedText("SuddenStrike"));
    }

    void LoadAllButtonSprites()
    {
        // Load and cache all button sprites:
        bool allButtonSpritesLoaded = (allButtonSprites.Count > 0);
        // If no sprite parsed on an earlier call, the cache is still empty and the whole load runs
        // again.
        if (allButtonSpritesLoaded)
        {
            return;
        }

        List<Sprite> allButtons = LoadAllNormalCommandButtons();
        foreach (Sprite s in allButtons)
        {
            // A sprite's name minus its last four characters must equal a CommandButtonType member
            // name; for example a 14-character name is parsed from its first 10 characters.
            string spriteName = s.name.Substring(0, s.name.Length - 4);
            // Enum.Parse throws ArgumentException for a name matching no member, and
            // Dictionary.Add throws it for a type already cached, so both are skipped and the
            // first sprite loaded for a type wins, making the atlas order below decide duplicates.
            try
            {
                InGameUI.CommandButtonType buttonType = (InGameUI.CommandButtonType)Enum.Parse(typeof(InGameUI.CommandButtonType), spriteName);
                allButtonSprites.Add(buttonType, s);
            }
            catch (ArgumentException)
            {
                ;
            }
        }
    }

    private List<Sprite> LoadAllNormalCommandButtons()
    {
        Sprite[] btns0 = Resources.LoadAll<Sprite>("UI/InGameUI/Commands/commandpanel_main");
        Sprite[] btns1 = Resources.LoadAll<Sprite>("UI/InGameUI/Commands/commandpanel_tabs");
        Sprite[] btns2 = Resources.LoadAll<Sprite>("UI/InGameUI/Commands/commandpanel_addonpacific");
        Sprite[] btns3 = Resources.LoadAll<Sprite>("UI/InGameUI/Commands/commandpanel_addonafrica");
        Sprite[] btns4 = Resources.LoadAll<Sprite>("UI/InGameUI/Commands/commandpanel_addonfinn");

        List<Sprite> allButtons = new List<Sprite>();
        allButtons.AddRange(btns0);
        allButtons.AddRange(btns1);
        allButtons.AddRange(btns2);
        allButtons.AddRange(btns3);
        allButtons.AddRange(btns4);

        // Sprites whose names contain "_hl" or "_pushed" are dropped, so those variants never
        // reach the cache.
        allButtons = allButtons.Where(s => !s.name.Contains("_hl") && !s.name.Contains("_pushed")).ToList();
        return allButtons;
    }

    void DestroyPreviousButtons()
    {
        // Toggles under grid are gathered including inactive ones, and their objects are
        // destroyed.
        buttons = grid.GetComponentsInChildren<Toggle>(true).ToList();
        foreach (var btn in buttons)
        {
            Destroy(btn.gameObject);
        }

        // Destroy takes effect at the end of the frame, so these children still exist while the
        // panels are regenerated within the same call.
        foreach (Transform child in commandPanelGrid.transform)
        {
            Destroy(child.gameObject);
        }

        foreach (Transform child in commandPanelTab.transform)
        {
            Destroy(child.gameObject);
        }

        foreach (Transform child in keyListGrid.transform)
        {
            Destroy(child.gameObject);
        }
    }

    void GenerateCommandPanel()
    {
        // Slots 0 to 14 are command buttons under commandPanelGrid and 15 to 19 are tabs under
        // commandPanelTab named Tab0 to Tab4; the count 20 is repeated in UpdateCommandButtonsUI
        // and CreateCommandPanelListItems.
        commandPanelButtons = new GameObject[20];
        for (int i = 0; i < 20; i++)
        {
            Transform button;
            bool isNormalButton = i < 15;
            if (isNormalButton)
            {
                button = Instantiate(layoutCommandPanelButtonPrefab, commandPanelGrid.transform).transform;
                button.name = "Button" + i;
            }
            else
            {
                button = Instantiate(layoutCommandTabPrefab, commandPanelTab.transform).transform;
                button.name = "Tab" + (i - 15);
            }

            // Slot i is tied to the KeyboardCommand with numeric value i, the same cast
            // CreateCommandPanelListItems uses, so the grid and the list edit the same commands.
            button.GetComponent<LayoutKeybindingButton>().Init((KeyboardCommand)i, this, button.gameObject);

            commandPanelButtons[i] = button.gameObject;
        }
    }

    IEnumerator InitNextFrame()
    {
        // Each yield return 0 waits one frame, so the scrollbar value is set two frames after the
        // content was rebuilt.
        yield return 0;
        yield return 0;
        scrollbar.value = 1;
    }

    public void Close()
    {
        // CancelKeyEdit redraws through commandPanelButtons, which is only built for the
        // mouse-and-keyboard screen, so it is skipped for controller layouts.
        if(!controllerLayout)
            CancelKeyEdit();
        // Passing ControllerLayout overwrites menuType, so Back and Accept no longer touch
        // keyboard settings until SetActive reopens the screen with MouseAndKeyboard.
        SetActive(false, MenuType.ControllerLayout);
        // Returns to the main menu's submenu when that singleton exists, otherwise reopens the
        // in-game menu; if neither exists nothing is reopened.
        if (MonoBehaviourSingleton<MainMenuUI>.instance)
        {
            MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainSubMenu();
        }
        else if (MonoBehaviourSingleton<InGameMenuUI>.instance)
        {
            MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
        }
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        // List rows are regenerated on the next keyboard opening, so their registrations are
        // dropped here.
        keyListButtons.Clear();
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
    }

    public void OnClickKey(GameObject target)
    {
        // CancelKeyEdit runs first in both cases, so a second click on the item being listened for
        // just stops listening, while a click on any other item restarts listening for that item.
        bool clickedAgainOnSameItem = lastClickedItem == target && ListeningForInput;

        CancelKeyEdit();

        lastClickedItem = target;
        if (clickedAgainOnSameItem)
        {
            return;
        }

        // We're now waiting for user input that will set the keybinding for this command:
        SelectedKeyboardCommand = target.GetComponent<LayoutKeybindingButton>().KeyboardCommand;
        canUndo = false;
        unsetKey = false;
        ListeningForInput = true;
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        UpdateUI();
    }

    /// <summary>
    /// Called each frame by ClientUpdate while listening; in a frame where IsBannedKeyDown reports
    /// true nothing is bound and listening continues.
    /// </summary>
    public void DetectKeyPress()
    {
        if (KeyboardLayoutSchemes.IsBannedKeyDown())
        {
            return;
        }

        // Every KeyCode is polled; if several are pressed in the same frame, only the first is
        // applied.
        foreach (var kcd in Enum.GetValues(typeof(KeyCode)))
        {
            // KeyCode also covers mouse and joystick buttons, so those are polled too; Escape and
            // Mouse1 never reach this loop because ClientUpdate handles them first and returns.
            if (Input.GetKeyDown((KeyCode)kcd))
            {
                ApplyKey((KeyCode)kcd);
                break;
            }
        }
    }

    void ApplyKey(KeyCode keyCode)
    {
        // Listening ends first so the next frame does not apply a second key to the same edit.
        ListeningForInput = false;
        keyToApply = keyCode;

        // Both lookups run before SetKeyBindOverrideExisting so they record the bindings as they
        // stood before the change. Example: command A on K1 and key K2 pressed while K2 belongs to
        // B gives unsetKeyboardCommand B and previousKeyBound K1, sets canUndo and unsetKey, and
        // binds A to K2.
        unsetKeyboardCommand = KeyboardLayoutSchemes.GetCommandByKeyCode(keyCode);
        previousKeyBound = KeyboardLayoutSchemes.GetKeyCodeByCommand(SelectedKeyboardCommand);

        // Pressing the key A already has gives unsetKeyboardCommand equal to A, so neither undo
        // nor the warning is offered; a free key gives None, so undo is offered without the
        // warning.
        bool setToTheSameCommandAgain = unsetKeyboardCommand == SelectedKeyboardCommand;

        canUndo = !setToTheSameCommandAgain;
        unsetKey = !setToTheSameCommandAgain && (KeyboardCommand.None != KeyboardLayoutSchemes.GetCommandByKeyCode(keyCode));

        KeyboardLayoutSchemes.SetKeyBindOverrideExisting(SelectedKeyboardCommand, keyCode);

        // The edited command is kept for UndoKeyEdit because SelectedKeyboardCommand is cleared
        // right after, ending the selection.
        selectedKeyboardCommandForUndo = SelectedKeyboardCommand;
        SelectedKeyboardCommand = KeyboardCommand.None;

        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        HideTooltip();

        UpdateUI();
    }

    public void UndoKeyEdit()
    {
        // Replays what ApplyKey recorded: in its example A goes back to K1 and K2 back to B; when
        // the pressed key was free the second call passes KeyboardCommand.None. Each ApplyKey
        // overwrites these values, so only the latest edit can be undone.
        KeyboardLayoutSchemes.SetKeyBindOverrideExisting(selectedKeyboardCommandForUndo, previousKeyBound);
        KeyboardLayoutSchemes.SetKeyBindOverrideExisting(unsetKeyboardCommand, keyToApply);
        canUndo = false;
        unsetKey = false;
        SelectedKeyboardCommand = KeyboardCommand.None;

        UpdateUI();
    }

    void CancelKeyEdit()
    {
        // Called from every other edit path (clicks, tab and profile changes, reset, Escape while
        // listening), so undo and the overwrite warning last only until the next such action.
        ListeningForInput = false;
        canUndo = false;
        unsetKey = false;
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        SelectedKeyboardCommand = KeyboardCommand.None;

        HideTooltip();
        UpdateUI();
    }

    void UpdateUI()
    {
        // Reads commandPanelButtons, so GenerateCommandPanel must have run before any redraw.
        UpdateCommandButtonsUI();
        UpdateKeysListUI();
        UpdateModificationPanelUI();
    }

    void UpdateCommandButtonsUI()
    {
        for (int i = 0; i < 20; i++)
        {
            GameObject button = commandPanelButtons[i];
            button.GetComponent<LayoutKeybindingButton>().UpdateVisualisation();
        }
        // With nothing selected this looks up KeyboardCommand.None; if the mapping has no entry
        // for it, the previous examples stay on screen.
        UpdateExamples(SelectedKeyboardCommand);
    }

    void UpdateModificationPanelUI()
    {
        pressAKey.SetActive(ListeningForInput);
        undoBtn.SetActive(canUndo);
        // SetNormal is applied to the undo button whenever it is hidden, so it is in that state
        // when ApplyKey next shows it.
        if (!undoBtn.activeSelf)
        {
            undoBtn.GetComponent<MenuButton>().SetNormal();
        }
        warningTxt.SetActive(unsetKey);
        // The warning text is rebuilt even while hidden, naming the command ApplyKey last
        // displaced.
        warningTxt.GetComponent<Text>().text = Localization.instance.GetLocalizedText("YouHaveUnsetKeyFor") + KeyboardLayoutSchemes.GetCommandNameByKeyboardCommand(unsetKeyboardCommand);

        // The reset button is shown only while the bindings differ from the defaults, and
        // SetNormal is called on it each time it is left visible.
        resetToDefaultsButton.SetActive(!KeyboardLayoutSchemes.IsCurrentBindingsTheDefault());
        if (resetToDefaultsButton.activeSelf)
        {
            resetToDefaultsButton.GetComponent<MenuButton>().SetNormal();
        }
    }

    internal void UpdateExamples(KeyboardCommand keyboardCommand)
    {
        List<InGameUI.CommandButtonType> buttons = new List<InGameUI.CommandButtonType>();
        try
        {
            // A command missing from KeyboardCommandToButtonType ends the method with every
            // example slot left as it was.
            buttons = KeyboardLayoutSchemes.KeyboardCommandToButtonType[keyboardCommand].ToList();
        }
        catch (KeyNotFoundException)
        {
            return;
        }

        foreach(InGameUI.CommandButtonType commandButtonNotInExmaplesPanel in buttonsNotOnExamplesPanel)
        {
            // List.Remove drops only the first occurrence of each excluded type.
            buttons.Remove(commandButtonNotInExmaplesPanel);
        }

        // GetComponentsInChildren includes inactive objects and commandPanelExample's own Image if
        // it has one; each Image is one slot. Example: mapping [X, RequestTowButton, Y] with four
        // slots shows X and Y in slots 0 and 1 and hides slots 2 and 3 with empty tooltips.
        var items = commandPanelExample.GetComponentsInChildren<Image>(true);

        for (int i = 0; i < items.Length; i++)
        {
            if (i < buttons.Count)
            {
                if(allButtonSprites.ContainsKey(buttons[i]))
                {
                    tooltipTexts[i] = Localization.instance.GetLocalizedText(buttons[i].ToString());
                    items[i].gameObject.SetActive(true);
                    items[i].sprite = allButtonSprites[buttons[i]];
                }
                else
                {
                    // A type without a cached sprite only logs, so that slot keeps its previous
                    // sprite, visibility and tooltip.
                    Debug.LogWarning("No sprite exists for button: " + buttons[i]);
                }
            }
            else
            {
                tooltipTexts[i] = "";
                items[i].gameObject.SetActive(false);
            }
        }
    }

    public void ChangeTab(int index)
    {
        // Only indices 0 and 1 have views; any other index throws after the edit was cancelled and
        // the tab highlights were updated.
        CancelKeyEdit();
        for (int i = 0; i < tabButtons.Length; i++)
        {
            SetTabBtnSelected(i, index == i);
        }

        switch (index)
        {
            case 0:
                CommandPanelView.SetActive(true);
                ListView.SetActive(false);
                break;
            case 1:
                CommandPanelView.SetActive(false);
                ListView.SetActive(true);
                break;
            default:
                throw new Exception("No such tab index");
        }
    }

    private void SetTabBtnSelected(int i, bool isSelected)
    {
        // The selected tab's image is opaque white and the others get alpha 0, hiding their image
        // without disabling it.
        tabButtons[i].GetComponentInChildren_NoParent<Image>().color = isSelected ? Color.white : fullTransparent;
    }

    internal void ClientUpdate()
    {
        // Escape or a right click is handled before key polling, so while listening it cancels the
        // edit, and otherwise it leaves through Back, discarding this session's changes.
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Mouse1))
        {
            if(ListeningForInput)
            {
                CancelKeyEdit();
                return;
            }
            Back();
            return;
        }

        if (ListeningForInput)
        {
            DetectKeyPress();
        }

        if (buttons.Count > 0)
        {
            //Scrolling
            float scaleFactor = 12.0f / buttons.Count;
            scrollbar.value += Input.GetAxis("VerticalRS") * 0.1f * scaleFactor;
            scrollbar.value += Input.GetAxis("Mouse ScrollWheel") * scaleFactor;
            scrollbar.value += Input.GetAxis("DPadY")* 0.1f * scaleFactor;
        }
    }

    public void Back()
    {
        if (menuType == MenuType.MouseAndKeyboard)
        {
            // Restores the snapshot stored when the keyboard screen opened, undoing every edit of
            // this session; controller screens have nothing to restore.
            KeyboardLayoutSchemes.ResetOriginalSettings();
        }
        Close();
    }

    public void Accept()
    {
        if (menuType == MenuType.MouseAndKeyboard)
        {
            // Runs before the change check and the saves, so only the scheme chosen in the
            // dropdown keeps this session's edits.
            RevertSettingsOnUnselectedProfiles();
            if (KeyboardLayoutSchemes.IsKeyboardSettingsChanged())
            {
                MetaGameSingleton<PlayerProfile>.instance.Save();
            }
            // Setting the keyboardLayoutScheme in playerprofile will automatically write the correct keycode settings,
            // so we also have to save it in settingsUI in order to keep it persistent:
            MonoBehaviourSingleton<SettingsUI>.instance.Save();
        }

        Close();
    }

    void RevertSettingsOnUnselectedProfiles()
    {
        // The dropdown index is cast to KeyboardLayoutScheme and every other scheme value is
        // reset; for example with index 1 chosen, the scheme with value 0 is reset.
        KeyboardLayoutScheme selectedKeyboardScheme = (KeyboardLayoutScheme)defaultsDropdown.value;
        foreach(var enumValue in Enum.GetValues(typeof(KeyboardLayoutScheme)))
        {
            if((KeyboardLayoutScheme)enumValue != selectedKeyboardScheme)
            {
                KeyboardLayoutSchemes.ResetOneKeyboardLayoutScheme((KeyboardLayoutScheme)enumValue);
            }
        }
    }

    public void OnChangeProfileDropdown()
    {
        // Switching scheme cancels any pending edit, sets the scheme in ControlSettings and then
        // redraws against it.
        CancelKeyEdit();
        KeyboardLayoutScheme keyboardLayoutScheme = (KeyboardLayoutScheme)defaultsDropdown.value;
        ControlSettings.keyboardLayoutScheme = keyboardLayoutScheme;
        UpdateUI();
    }

    public void ResetToDefault()
    {
        CancelKeyEdit();
        // After this, UpdateModificationPanelUI hides the reset button once
        // IsCurrentBindingsTheDefault reports true.
        KeyboardLayoutSchemes.SetToDefault();
        UpdateUI();
    }

    public void ShowTooltip(int index)
    {
        // index is an example slot number as used by UpdateExamples; slots that method cleared
        // show an empty tooltip.
        exampleTooltip.text = tooltipTexts[index];
    }

    public void HideTooltip()
    {
        exampleTooltip.text = "";
    }

    void GenerateKeyList()
    {
        // Rows appear in call order, since each is appended under grid. Header rows pass None with
        // both flags false, fixed rows are non-interactable, greyed and show a localized key name,
        // and only rows given a real command are interactable and rebindable.
        CreateListItem(Localization.instance.GetLocalizedText("CameraControls").ToUpper(), KeyboardCommand.None, false, false, "");
        CreateListItem(Localization.instance.GetLocalizedText("ScrollUp"), KeyboardCommand.ScrollUp);
        CreateListItem(Localization.instance.GetLocalizedText("ScrollDown"), KeyboardCommand.ScrollDown);
        CreateListItem(Localization.instance.GetLocalizedText("ScrollLeft"), KeyboardCommand.ScrollLeft);
        CreateListItem(Localization.instance.GetLocalizedText("ScrollRight"), KeyboardCommand.ScrollRight);
        CreateListItem(Localization.instance.GetLocalizedText("RotateLeft"), KeyboardCommand.RotateLeft);
        CreateListItem(Localization.instance.GetLocalizedText("RotateRight"), KeyboardCommand.RotateRight);
        CreateListItem(Localization.instance.GetLocalizedText("ResetCamera_LayoutsUI"), KeyboardCommand.ResetCamera);
        CreateListItem(Localization.instance.GetLocalizedText("ZoomIn"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "MouseWheelUp");
        CreateListItem(Localization.instance.GetLocalizedText("ZoomOut"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "MouseWheelDown");

        CreateListItem(Localization.instance.GetLocalizedText("MenuControls").ToUpper(), KeyboardCommand.None, false, false, "");
        CreateListItem(Localization.instance.GetLocalizedText("MoveUp"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Up");
        CreateListItem(Localization.instance.GetLocalizedText("MoveDown"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Down");
        CreateListItem(Localization.instance.GetLocalizedText("Select"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Left");
        CreateListItem(Localization.instance.GetLocalizedText("Back"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Right");

        CreateListItem(Localization.instance.GetLocalizedText("GameplayControls").ToUpper(), KeyboardCommand.None, false, false, "");
        CreateListItem(Localization.instance.GetLocalizedText("CreateControlGroup"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "ControlGroupKey");
        CreateListItem(Localization.instance.GetLocalizedText("SelectControlGroup"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "ControlGroupSelectKey");
        CreateListItem(Localization.instance.GetLocalizedText("InGameMenu"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Escape");
        CreateListItem(Localization.instance.GetLocalizedText("PauseMode"), KeyboardCommand.PauseMode);
        CreateListItem(Localization.instance.GetLocalizedText("UnitHighlight"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Alt");
        CreateListItem(Localization.instance.GetLocalizedText("QuickSave"), KeyboardCommand.QuickSave);
        CreateListItem(Localization.instance.GetLocalizedText("QuickLoad"), KeyboardCommand.QuickLoad);

        CreateListItem(Localization.instance.GetLocalizedText("UnitControls").ToUpper(), KeyboardCommand.None, false, false, "");
        CreateListItem(Localization.instance.GetLocalizedText("MoveUnit"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "RightClick");
        CreateListItem(Localization.instance.GetLocalizedText("AttackEnemyUnit"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "RightClick");
        CreateListItem(Localization.instance.GetLocalizedText("ChainCommand"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Shift");
        CreateListItem(Localization.instance.GetLocalizedText("OpenChat"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Enter");
        CreateListItem(Localization.instance.GetLocalizedText("SendMessage"), KeyboardCommand.None, interactable: false, unModifiableGray: true, key: "Enter");
        CreateListItem(Localization.instance.GetLocalizedText("Signal"), KeyboardCommand.Signal);
        CreateListItem(Localization.instance.GetLocalizedText("SignalAttack"), KeyboardCommand.SignalAttack);
        CreateListItem(Localization.instance.GetLocalizedText("SignalDefense"), KeyboardCommand.SignalDefense);
        CreateListItem(Localization.instance.GetLocalizedText("MinorRequestButtonTooltip"), KeyboardCommand.MinorRequest);
        CreateListItem(Localization.instance.GetLocalizedText("MajorRequestButtonTooltip"), KeyboardCommand.MajorRequest);
        CreateListItem(Localization.instance.GetLocalizedText("SubselectGeneral"), KeyboardCommand.SubselectGeneral);

        CreateListItem(Localization.instance.GetLocalizedText("UnitCommandButtons"), KeyboardCommand.None, false, false, "");

        // The 20 command-panel slots follow the last header as rebindable rows.
        CreateCommandPanelListItems();
    }

    void CreateCommandPanelListItems()
    {
        for (int i = 0; i < 20; i++)
        {
            string name = GetCommandPanelListElementName(i);
            CreateListItem(name, (KeyboardCommand)i);
        }
    }

    string GetCommandPanelListElementName(int index)
    {
        InGameUI.CommandButtonType[] buttons = KeyboardLayoutSchemes.GetButtonTypesByCommandPanelPosition(index);

        string name;
        if (index < 15)
        {
            // Example: index 3 with types A and B yields "(CommandButton 4): A, B" with localized
            // words substituted, and index 16 yields "(TabBtn 2): " followed by its types.
            name = "(" + Localization.instance.GetLocalizedText("CommandButton") + " " + (index + 1) + "): ";
        }
        else
        {
            name = "(" + Localization.instance.GetLocalizedText("TabBtn") + " " + (index + 1 - 15) + "): ";
        }
        
        foreach (InGameUI.CommandButtonType button in buttons)
        {
            name += Localization.instance.GetLocalizedText(button.ToString()) + ", ";
        }

        // Removes the trailing ", "; if the slot has no button types it removes ": " instead,
        // leaving for example "(CommandButton 4)".
        string retVal = name.Substring(0, name.Length - 2);
        return retVal;
    }

    void CreateListItem(string name, KeyboardCommand keyboardCommand, bool interactable = true, bool unModifiableGray = false, string key = "")
    {
        GameObject newItem;

        if (interactable)
        {
            newItem = Instantiate(layoutListItemPrefab);
        }
        else
        {
            newItem = Instantiate(unInteractableLayoutListItemPrefab);
        }
        // SetParent keeps the world position by default, which can change the scale, so localScale
        // is set back to one below.
        newItem.transform.SetParent(grid.transform);

        newItem.transform.Find("Name").GetComponent<Text>().text = name;
        newItem.transform.Find("Key").GetComponent<Text>().text = Localization.instance.GetLocalizedText(key);

        if (interactable)
        {
            // The lambda captures newItem, so each row passes itself to OnClickKey.
            newItem.GetComponentInChildren<Button>().onClick.AddListener(() => { OnClickKey(newItem); });
            keyListButtons.Add(new GameObjectWithKeyboardCommand(newItem, keyboardCommand));
            newItem.GetComponent<LayoutKeybindingButton>().Init(keyboardCommand, this, newItem);
        }

        if (unModifiableGray)
        {
            newItem.transform.Find("Key").GetComponent<Text>().color = Color.gray;
        }

        newItem.transform.localScale = Vector3.one;
        // Every row, headers and fixed rows included, adds an entry to buttons, and that count
        // sets the scroll step in ClientUpdate.
        buttons.Add(newItem.GetComponentInChildren<Toggle>());
    }

    void UpdateKeysListUI()
    {
        // Non-interactable rows are not in keyListButtons, so they are never refreshed after
        // creation.
        for (int i = 0; i < keyListButtons.Count; i++)
        {
            GameObject button = keyListButtons[i].go;
            button.GetComponent<LayoutKeybindingButton>().UpdateVisualisation();
        }
    }
}
