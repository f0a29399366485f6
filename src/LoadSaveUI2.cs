/*
 * Drives the load/save panel: Init picks Load or Save mode, rebuilds a scrolling list of slot
 * widgets from SaveGameSerializer's saved game infos and fades the panel in, and later input goes
 * through Accept, Delete and Back. In Save mode a quick-save slot and a new-save slot sit above
 * the existing saves, and GameLogic's save routine is started before the list is built.
 * ClientUpdate polls the serializer so the buttons and progress animation follow its state. Each
 * slot's selected event lands in OnSavedGameSelected, which records the slot and recomputes the
 * buttons. Message box callbacks make this panel CommonUI's current one again, since Accept and
 * Delete do nothing unless it is.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Linq;

public class LoadSaveUI2 : MonoBehaviourSingleton<LoadSaveUI2>
{
    /// <summary>
    /// Set only by SetActive; Init returns early while it is true, so a second Init call cannot
    /// rebuild the list of a panel that is already open.
    /// </summary>
    internal bool isActive
    {
        get;
        private set;
    }

    public enum Mode
    {
        Load,
        Save
    }

    [Header( "Prefabs" )]
    public GameObject newSaveUIPrefab;
    public GameObject quickSaveUIPrefab;
    public GameObject savedGameUIPrefab;
    public GameObject noSavesUIPrefab;
    [Header( "Scrolling" )]
    public ScrollRectHelper scrollRectHelper;
    public RectTransform scrollContent;
    [Header( "Buttons" )]
    public Button acceptButton;
    public Button acceptButtonController;
    public Text acceptButtonText;
    public Text acceptButtonControllerText;
    public Button deleteButton;
    public Button deleteButtonController;
    public GameObject saveInProgressAnim;

    private Animator animator;
    private CanvasGroup canvasGroup;

    /// <summary>
    /// Existing saves in list order, newest first; the navigation chain and the first-slot
    /// selection depend on this order.
    /// </summary>
    private List<SavedGameUI> savedGames = new List<SavedGameUI>();
    /// <summary>
    /// The new-save and quick-save slots exist only in Save mode and are null in Load mode, which
    /// UpdateButtons and Accept rely on when comparing selectedSavedGame against them.
    /// </summary>
    private SavedGameUI newSave;
    private SavedGameUI quickSave;
    private SavedGameUI selectedSavedGame;

    /// <summary>
    /// Last IsSerialising value seen by ClientUpdate, so the buttons are refreshed only when it
    /// changes.
    /// </summary>
    private bool lastIsSerializing = false;
    private Mode mode = Mode.Load;

    void OnEnable()
    {
        animator = GetComponent<Animator>();
        canvasGroup = GetComponent<CanvasGroup>();

        scrollRectHelper.transform.parent.gameObject.SetActive( true );
    }

    public void Init( Mode mode )
    {
        if ( isActive )
        {
            return;
        }

        this.mode = mode;
        // Seeded to true in Save mode, so the first time ClientUpdate sees IsSerialising return
        // false it refreshes the buttons.
        lastIsSerializing = (mode == Mode.Save);
        if ( mode == Mode.Save )
        {
            // Prepare first (unblocking)
            MonoBehaviourSingleton<GameLogic>.instance.StartSaveGameAsyncRoutine();
        }

        UpdateButtons();
        InitSavedGamesList();
        scrollRectHelper.ResetScroll();
        SetActive( true );
    }

    private void InitSavedGamesList()
    {
        ClearList();

        // Create new and quick save slots
        if (mode == Mode.Save)
        {
            var qGO = Instantiate(quickSaveUIPrefab, scrollContent);
            quickSave = qGO.GetComponent<SavedGameUI>();
            quickSave.selected += OnSavedGameSelected;

            var nGO = Instantiate(newSaveUIPrefab, scrollContent);
            newSave = nGO.GetComponent<SavedGameUI>();
            newSave.selected += OnSavedGameSelected;

            // Navigation is a struct, so each change is made on a copy and assigned back; here the
            // quick-save slot takes the new-save slot's navigation with Down pointing at the
            // new-save slot.
            var navNewSaveTop = newSave.toggle.navigation;
            navNewSaveTop.selectOnDown = newSave.toggle;
            quickSave.toggle.navigation = navNewSaveTop;

            // The new-save slot's Up then points at the quick-save slot, so quick save sits above
            // new save, matching the order the two were instantiated in.
            var navQuickSaveTop = newSave.toggle.navigation;
            navQuickSaveTop.selectOnUp = quickSave.toggle;
            newSave.toggle.navigation = navQuickSaveTop;
        }

        // Add saved games
        List<SaveGameSerializer.SavedGameInfo> infos = SaveGameSerializer.GetSavedGameInfos();
        // Negating the comparison sorts newest first: if i1 is older than i2, CompareTo is
        // negative, the negation is positive, and i1 goes after i2.
        infos.Sort((i1, i2) => -i1.date.CompareTo(i2.date));
        foreach (var i in infos)
        {
            GameObject newGO = Instantiate(savedGameUIPrefab, scrollContent);
            SavedGameUI savedGameUI = newGO.GetComponent<SavedGameUI>();
            savedGameUI.SetSavedGameInfo(i);
            savedGameUI.selected += OnSavedGameSelected;

            var navCurrent = savedGameUI.toggle.navigation;
            // The first saved game links up to the new-save slot in Save mode and gets no Up link
            // in Load mode; every later one is chained both ways with the entry before it.
            if (savedGames.Count <= 0)
            {
                if (newSave != null)
                {
                    var navNewSaveDown = newSave.toggle.navigation;
                    navNewSaveDown.selectOnDown = savedGameUI.toggle;
                    newSave.toggle.navigation = navNewSaveDown;
                    navCurrent.selectOnUp = newSave.toggle;
                }
            }
            else
            {
                SavedGameUI last = savedGames.Last();
                var navLastDown = last.toggle.navigation;
                navLastDown.selectOnDown = savedGameUI.toggle;
                last.toggle.navigation = navLastDown;
                navCurrent.selectOnUp = last.toggle;
            }

            savedGameUI.toggle.navigation = navCurrent;
            savedGames.Add(savedGameUI);
        }

        // Add no saves info
        if (savedGames.Count <= 0)
        {
            // Shown only when there are no save infos; its Text goes through Localization, so the
            // prefab's text is the lookup key.
            GameObject newGO = Instantiate(noSavesUIPrefab, scrollContent);
            Text noSavesUIText = newGO.GetComponent<Text>();
            MonoBehaviourSingleton<Localization>.instance.LocalizeText(noSavesUIText);
        }

        // Select
        if (quickSave)
        {
            // Selection waits for the end of the frame, when children removed by ClearList's
            // Destroy calls are gone; in Save mode quick save always gets focus first.
            StartCoroutine(SelectQuickSaveOnFrameEnd());
        }
        else if (savedGames.Count > 0)
        {
            StartCoroutine(SelectFirstSavedGameOnFrameEnd());
        }
        else
        {
            // With no slot to select, the event system's selection is cleared.
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    IEnumerator SelectQuickSaveOnFrameEnd()
    {
        yield return new WaitForEndOfFrame();
        // Checked again after the wait, since the list can be cleared or rebuilt in between.
        if (quickSave)
        {
            quickSave.toggle.Select();
        }
    }

    IEnumerator SelectFirstSavedGameOnFrameEnd()
    {
        yield return new WaitForEndOfFrame();
        if (savedGames.Count > 0)
        {
            savedGames[0].toggle.Select();
        }
    }

    private void ClearList()
    {
        // Destroy is deferred to the end of the frame, so old children stay in the hierarchy for
        // the rest of this frame while the fields below are cleared at once.
        foreach (Transform child in scrollContent)
        {
            Destroy(child.gameObject);
        }

        quickSave = null;
        newSave = null;
        savedGames.Clear();
    }

    private void OnSavedGameSelected( SavedGameUI save )
    {
        selectedSavedGame = save;

        // Exclusive selection is kept here: every tracked slot, new save and quick save included,
        // has its toggle and highlight image on only if it is the chosen slot.
        List<SavedGameUI> checkForMultipleSelection = new List<SavedGameUI> (savedGames);
        if ( newSave )
        {
            checkForMultipleSelection.Add( newSave );
        }
        if ( quickSave )
        {
            checkForMultipleSelection.Add(quickSave);
        }

        foreach ( var s in checkForMultipleSelection )
        {
            s.toggle.isOn = (s == save);
            s.selectedImage.gameObject.SetActive( s == save );
        }

        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Save needs a compatible slot and no serialization in progress; Load needs any slot
        // except new save, which is null in Load mode, so there this only asks for a selection.
        bool isSaveState = (mode == Mode.Save) && (selectedSavedGame != null) && !SaveGameSerializer.IsSerialising() && selectedSavedGame.isCompatible;
        bool isLoadState = (mode == Mode.Load) && (selectedSavedGame != null) && (selectedSavedGame != newSave);
        bool showAccept = isSaveState || isLoadState;

        // Quick-save and new-save slots have no stored data of their own to delete.
        bool canDelete = (selectedSavedGame != null) && (selectedSavedGame != quickSave) && (selectedSavedGame != newSave);

        // Of each button pair, only the mouse or only the controller variant is shown, chosen by
        // controller mode.
        acceptButton.gameObject.SetActive( !MonoBehaviourSingleton<Controller>.instance.isControllerMode && showAccept );
        acceptButtonController.gameObject.SetActive( MonoBehaviourSingleton<Controller>.instance.isControllerMode && showAccept );
        deleteButton.gameObject.SetActive( !MonoBehaviourSingleton<Controller>.instance.isControllerMode && canDelete );
        deleteButtonController.gameObject.SetActive( MonoBehaviourSingleton<Controller>.instance.isControllerMode && canDelete );

        saveInProgressAnim.SetActive( (mode == Mode.Save) && SaveGameSerializer.IsSerialising() );

        // The mode name, Load or Save, is the localization key for both accept labels.
        string acceptLocalized = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText( mode.ToString() );
        acceptButtonText.text = acceptLocalized;
        acceptButtonControllerText.text = acceptLocalized;
    }

    private void SetActive( bool active )
    {
        isActive = active;
        canvasGroup.interactable = active;
        animator.Play( active ? "FadeIn" : "FadeOut" );

        // Accept, Delete and Back return early while skipNextUpdateBecauseOfUIEvent is set, so the
        // click that opened or closed the panel does not also trigger them.
        MetaGameSingleton<CommonUI>.instance.currentPanel = active ? gameObject : null;
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;

        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
    }

    void ClientUpdate()
    {
        if ( Input.GetKeyDown( KeyCode.Escape ) )
        {
            Back();
        }

        // Polled every update, e.g. when IsSerialising goes from true to false the buttons are
        // recomputed and the Save accept button can appear.
        if ( mode == Mode.Save )
        {
            bool isSerializing = SaveGameSerializer.IsSerialising();
            if ( lastIsSerializing != isSerializing )
            {
                UpdateButtons();
                lastIsSerializing = isSerializing;
            }
        }
    }

    public void Accept()
    {
        // Input is ignored on the frame of a UI event and while another panel, such as a message
        // box, is current.
        if ( MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent || MetaGameSingleton<CommonUI>.instance.currentPanel != gameObject )
        {
            return;
        }

        if ( !selectedSavedGame )
        {
            Debug.LogError( "selectedSavedGame == null" );
            return;
        }

        if ( mode == Mode.Load )
        {
            if ( selectedSavedGame.savedGameInfo == null )
            {
                Debug.LogError( "selectedSavedGame.savedGameInfo == null" );
                return;
            }

            // An incompatible save opens an Ok box whose action returns focus to this panel
            // instead of loading.
            if ( !selectedSavedGame.isCompatible )
            {
                MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive( true, MessageBoxUI.MessageBoxType.Ok, "SaveIncompatiblePopup" );
                MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = BackToLoadSave;
                return;
            }

            // The save's mission scene must be present in the asset bundles before MetaGame loads
            // it.
            if ( !AssetBundleManager.IsSceneAvailableInAssetBundles( selectedSavedGame.savedGameInfo.mission ) )
            {
                MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive( true, MessageBoxUI.MessageBoxType.Ok, "ContentUnavailable" );
                MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = BackToLoadSave;
                return;
            }

            MetaGameSingleton<MetaGame>.instance.LoadGame( selectedSavedGame.savedGameInfo.loadParam );
        }
        else if ( mode == Mode.Save )
        {
            // Quick save writes straight to its fixed load parameter without a prompt.
            if (selectedSavedGame == quickSave)
            {
                MonoBehaviourSingleton<GameLogic>.instance.SaveGame( SaveGameSerializer.GetQuickSaveLoadParam(), true );
            }
            else if ( selectedSavedGame != newSave )
            {
                // An existing save is overwritten only after Yes: its data is deleted, the game
                // saved to the same load parameter, currentPanel restored and the panel closed.
                MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive( true, MessageBoxUI.MessageBoxType.YesNo, "OverWrite2" );
                MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = () =>
                {
                    // remove save
                    selectedSavedGame.savedGameInfo.loadParam.Delete();

                    // save game
                    MonoBehaviourSingleton<GameLogic>.instance.SaveGame( selectedSavedGame.savedGameInfo.loadParam, true );

                    // back panel
                    MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
                    Back();
                };
                MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = BackToLoadSave;
                // Returns so the panel stays open behind the prompt instead of reaching the final
                // Back.
                return;
            }
            else
            {
                // A null load parameter means no free slot, which shows NoMoreSaveSlots instead of
                // saving.
                SaveGameSerializer.LoadParam loadParam = SaveGameSerializer.GetNewLoadParam();
                if ( loadParam != null )
                {
                    MonoBehaviourSingleton<GameLogic>.instance.SaveGame( loadParam, true );
                }
                else
                {
                    MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive( true, MessageBoxUI.MessageBoxType.Ok, "NoMoreSaveSlots" );
                    MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = BackToLoadSave;
                    return;
                }
            }
        }

        // Reached only when no message box was opened, so the panel closes after the action.
        Back();
    }

    public void Back()
    {
        if ( MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent )
        {
            return;
        }

        // A save still running in Save mode is cancelled when the panel closes, and only if a
        // GameLogic instance exists.
        if ( mode == Mode.Save && SaveGameSerializer.IsSerialising() && MonoBehaviourSingleton<GameLogic>.instance )
        {
            MonoBehaviourSingleton<GameLogic>.instance.CancelSaveGameAsync();
        }

        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        SetActive( false );

        // Focus goes to the first that applies: an active results menu, then the main menu, then
        // the in-game menu.
        if ( MonoBehaviourSingleton<ResultsMenuUI>.instance && MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive )
        {
            MonoBehaviourSingleton<ResultsMenuUI>.instance.SetFocus();
        }
        else if ( MonoBehaviourSingleton<MainMenuUI>.instance )
        {
            MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainMenuButtons();
        }
        else if ( MonoBehaviourSingleton<InGameMenuUI>.instance )
        {
            MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive( true );
        }
    }

    public void Delete()
    {
        if ( MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent || MetaGameSingleton<CommonUI>.instance.currentPanel != gameObject )
        {
            return;
        }

        if ( !selectedSavedGame )
        {
            Debug.LogError( "selectedSavedGame == null" );
            return;
        }

        // On Yes the selected save's data is deleted, this panel made current again, and the list
        // rebuilt from the remaining save infos with the scroll reset.
        MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive( true, MessageBoxUI.MessageBoxType.YesNo, "ConfirmDelete2" );
        MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = () =>
        {
            // remove save
            selectedSavedGame.savedGameInfo.loadParam.Delete();
            MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
            UpdateButtons();
            InitSavedGamesList();
            scrollRectHelper.ResetScroll();
        };
        MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = BackToLoadSave;
    }

    /// <summary>
    /// Message box action after Ok or No: makes this panel current again so Accept and Delete
    /// respond, and puts focus back on the selected slot.
    /// </summary>
    private void BackToLoadSave()
    {
        MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
        if ( selectedSavedGame )
        {
            selectedSavedGame.toggle.Select();
        }
    }
}
