/*
 * Runs the main menu screen: it builds the button list for each submenu, sends button clicks to
 * campaign, multiplayer, settings, profile and extras panels, and plays looping background and
 * flag videos. Start caches the video players and loads the MetaGame scene if it is missing;
 * Update waits until the MetaGame, CommonUI and event-system singletons exist, then calls
 * ClientStart once and from then on handles controller shortcuts, social-button focus and addon
 * polling each frame. The submenu methods share the same button array and the lastSelected and
 * lastSubSelected focus memory. Most entry points do nothing while a CommonUI panel is open,
 * before initialization, or while the start input delay is still counting down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;

public class MainMenuUI : MonoBehaviourSingleton<MainMenuUI>
{
    /// <summary>
    /// Cached in Start from the MainMenuPanel backgrounds: one neutral background player plus six
    /// flag players, one of which PlayCampaignVideo picks for the chosen campaign.
    /// </summary>
    private VideoPlayer backgroundVideoPlayer;
    private VideoPlayer germanVideoPlayer;
    private VideoPlayer sovietVideoPlayer;
    private VideoPlayer alliedVideoPlayer;
    private VideoPlayer britishVideoPlayer;
    private VideoPlayer finnVideoPlayer;
    private VideoPlayer japanVideoPlayer;

    /// <summary>
    /// Filled once in ClientStart from the "Menu" child. Every submenu reuses this same array, and
    /// MenuButtonUI.SetupButtons relabels it for the new list.
    /// </summary>
    private MenuButtonUI[] buttons;
    /// <summary>
    /// Focus in the top-level list, saved before entering a submenu. SelectMainMenuButtons and
    /// DeselectSocialButtons restore it.
    /// </summary>
    private GameObject lastSelected;
    /// <summary>
    /// Focus inside a submenu, saved before a panel opens over it. SelectMainSubMenu restores it,
    /// and SelectMainMenuButtons clears it on return to the top level.
    /// </summary>
    private GameObject lastSubSelected;
    public MainMenuUI.MainMenuPanel mainMenuPanel = default(MainMenuUI.MainMenuPanel);
    private UnityEngine.UI.Image currentSubLogo;
    /// <summary>
    /// Resource path of the sprite now on the sub-logo. LoadLogoImage checks it so that a repeated
    /// highlight does not reload the same sprite.
    /// </summary>
    private string currentSubLogoName = string.Empty;
    /// <summary>
    /// ClientStart sets this to false. When true, the sub-logo stays visible and OnHighlight shows
    /// a fixed edition logo instead of the base-game logo.
    /// </summary>
    private bool battleFieldEditon;
    /// <summary>
    /// Social button that had focus when the player last left the social row. Re-entering the row
    /// selects it again, and the newsletter button is used when it is null.
    /// </summary>
    private GameObject lastSelectedSocialButton;
    private bool isSocialButtonSelected;
    /// <summary>
    /// Raised when the newsletter button first gets focus and lowered once DPadX reads zero. While
    /// it is raised, a leftward press cannot leave the social row.
    /// </summary>
    private bool lockSelect;
    private bool newsLetterButtonIsSelected;
    /// <summary>
    /// Counted down once per Update after initialization. While it is above zero, the guarded
    /// Select and Open methods ignore input, so the first 10 frames after ClientStart take no
    /// clicks. ClientStart sets it to 0 on paths that reopen a screen by code.
    /// </summary>
    private int startInputDelay = 10;
    public Texture2D defaultCursor;
    public UnityEngine.UI.Text versionText;
    public AudioClip buttonClick;
    /// <summary>
    /// RectTransform of the video that is playing now. StopRunningVideo and Play stop it, and
    /// WaitForCampaignAnimation fades it in.
    /// </summary>
    private RectTransform currentMovie;
    /// <summary>
    /// Set once ClientStart has run. The guarded Select methods test it, so ClientStart sets it
    /// early on the paths that call them itself.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// True only while the top-level list is shown. It controls the load button, the social buttons
    /// and the back or quit buttons in UpdateControllerState, and OnHighlight and OnNormal ignore
    /// events when it is false.
    /// </summary>
    internal bool isInMainMenu;
    /// <summary>
    /// Pairs each UI Text with its original text, which serves as the localization key, so
    /// UpdateLanguage can translate again after every language change.
    /// </summary>
    private List<CommonUI.LocalizationText> locTexts = new List<CommonUI.LocalizationText>();
    /// <summary>
    /// Seconds since the last addon check. HandleAddonUpdate adds Time.deltaTime to it and resets
    /// it once it passes CHECK_ADDONS_INTERVAL.
    /// </summary>
    private float addonsLastChecked;
    internal const float CHECK_ADDONS_INTERVAL = 5f;
    /// <summary>
    /// Last known visibility state for each addon index 0 to 4. UpdateMainMenuButtons compares it
    /// with PlayerProfile to detect changes. The entries start at the enum default, so the first
    /// comparison counts any other state as a change.
    /// </summary>
    private PlayerProfile.AddonVisibilityState[] addonVisibilities = new PlayerProfile.AddonVisibilityState[5];
    /// <summary>
    /// Top-level entries, in the order SelectMainMenuButtons filters them. Its first entry,
    /// MainCampaign, is also how Update and UpdateMainMenuButtons recognise that the top-level list
    /// is showing.
    /// </summary>
    private static MenuType[] normalMenu = new MenuType[]
  {
    MenuType.MainCampaign,
    MenuType.DLC1Campaign,
    MenuType.DLC3Campaign,
    MenuType.DLC4Campaign,
    MenuType.DLC2Campaign,
    MenuType.BonusMissions,
    MenuType.Multiplayer,
    MenuType.Skirmish,
    MenuType.Settings
  };
    /// <summary>
    /// Same as normalMenu with Profile added. It begins with MainCampaign as well, so the
    /// first-button checks accept either list.
    /// </summary>
    private static MenuType[] normalMenuWithProfile = new MenuType[]
  {
    MenuType.MainCampaign,
    MenuType.DLC1Campaign,
    MenuType.DLC3Campaign,
    MenuType.DLC4Campaign,
    MenuType.DLC2Campaign,
    MenuType.BonusMissions,
    MenuType.Multiplayer,
    MenuType.Skirmish,
    MenuType.Settings,
    MenuType.Profile
  };
    /// <summary>
    /// Submenu opened by SelectSinglePlayer. Its campaign entries lead to SelectCampaignButton with
    /// the BaseGame pack, and its extras entries open their panels directly.
    /// </summary>
    private static MenuType[] campaignMenu = new MenuType[]
  {
    MenuType.Tutorial,
    MenuType.GermanCampaign,
    MenuType.SovietCampaign,
    MenuType.AlliedCampaign,
    MenuType.MissionExtras,
    MenuType.Credits
  };
    /// <summary>
    /// Two-side campaign submenus for each addon pack. SelectDLCCampaign chooses one by switching
    /// on the pack cast to MenuType.
    /// </summary>
    private static MenuType[] campaignMenuDLC1 = new MenuType[2]
  {
    MenuType.DunkirkGermanCampaign,
    MenuType.DunkirkAlliedCampaign
  };
    private static MenuType[] campaignMenuDLC2 = new MenuType[2]
  {
    MenuType.PacificJapanCampaign,
    MenuType.PacificUsCampaign
  };
    private static MenuType[] campaignMenuDLC3 = new MenuType[2]
  {
    MenuType.FinlandFinnCampaign,
    MenuType.FinlandSovietCampaign
  };
    private static MenuType[] campaignMenuDLC4 = new MenuType[2]
  {
    MenuType.AfricaAxisCampaign,
    MenuType.AfricaAlliedCampaign
  };
    private static MenuType[] multiplayerMenu = new MenuType[3]
  {
    MenuType.Internet,
    MenuType.QuickMatch,
    MenuType.LAN
  };
    /// <summary>
    /// Entries for the profile submenu. OnClick sends each one to the matching private method near
    /// the end of the class.
    /// </summary>
    private static MenuType[] profileMenu = new MenuType[7]
  {
    MenuType.ResetProfile,
    MenuType.ResetAchievements,
    MenuType.FinishMissions,
    MenuType.FinishMissions3Star,
    MenuType.ResetSettingsToDefault,
    MenuType.ShowReplays,
    MenuType.ToggleAddonAvailability
  };
    private static MenuType[] extraMenu = new MenuType[2]
  {
    MenuType.MissionExtras,
    MenuType.Credits
  };
    /// <summary>
    /// Unity calls this before the first Update. It only sets up the videos and the scene; the menu
    /// itself is built later in ClientStart, once the MetaGame singletons exist.
    /// </summary>
    private void Start()
    {
        this.backgroundVideoPlayer = this.mainMenuPanel.backgroundNeutral.GetComponent<VideoPlayer>();
        this.germanVideoPlayer = this.mainMenuPanel.backgroundGerman.GetComponent<VideoPlayer>();
        this.sovietVideoPlayer = this.mainMenuPanel.backgroundSoviet.GetComponent<VideoPlayer>();
        this.alliedVideoPlayer = this.mainMenuPanel.backgroundAllied.GetComponent<VideoPlayer>();
        this.britishVideoPlayer = this.mainMenuPanel.backgroundBritish.GetComponent<VideoPlayer>();
        this.finnVideoPlayer = this.mainMenuPanel.backgroundFinn.GetComponent<VideoPlayer>();
        this.japanVideoPlayer = this.mainMenuPanel.backgroundJapan.GetComponent<VideoPlayer>();
        // Clears each player's render target to black before any clip plays, so the targets show
        // black instead of their previous contents until playback starts.
        Graphics.Blit(Texture2D.blackTexture, this.backgroundVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, this.germanVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, this.sovietVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, this.alliedVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, this.britishVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, this.finnVideoPlayer.targetTexture);
        Graphics.Blit(Texture2D.blackTexture, this.japanVideoPlayer.targetTexture);
        this.LoadVideo(this.backgroundVideoPlayer, "Assets/Movies/MainMenu/intro_footage.mp4");
        this.LoadVideo(this.germanVideoPlayer, "Assets/Movies/MainMenu/flag_german.mp4");
        this.LoadVideo(this.sovietVideoPlayer, "Assets/Movies/MainMenu/flag_soviet.mp4");
        this.LoadVideo(this.alliedVideoPlayer, "Assets/Movies/MainMenu/flag_allied.mp4");
        this.LoadVideo(this.britishVideoPlayer, "Assets/Movies/MainMenu/flag_british.mp4");
        this.LoadVideo(this.finnVideoPlayer, "Assets/Movies/MainMenu/flag_finn.mp4");
        this.LoadVideo(this.japanVideoPlayer, "Assets/Movies/MainMenu/flag_japan.mp4");
        // Only the neutral background starts here. Each flag clip stays stopped until
        // PlayCampaignVideo or PlayVideo starts it.
        this.backgroundVideoPlayer.Play();
        // When no MetaGame object exists, loads that scene additively and asynchronously. Update
        // then keeps returning early until its singletons and event system are available.
        if (!GameObject.Find("MetaGame"))
        {
          UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("MetaGame", UnityEngine.SceneManagement.LoadSceneMode.Additive);
        }
    }

    /// <summary>
    /// Loads the clip from the Movies asset bundle, then stops the player and turns looping on, so
    /// that a later Play() loops the clip from the start.
    /// </summary>
    private void LoadVideo(VideoPlayer video, string name)
    {
        VideoClip videoClip = AssetBundleManager.LoadVideoAsset(AssetBundleManager.AssetBundleNames.Movies, name);
        video.clip = videoClip;
        video.Stop();
        video.isLooping = true;
    }

    /// <summary>
    /// Rebuilds the top-level list: drops DLC entries whose addon is Unavailable, sets interactable
    /// flags and warning badges, and resets the back, quit and logo widgets to their top-level
    /// state. In controller mode it also restores focus to the message box or to the saved
    /// lastSelected button.
    /// </summary>
    internal void SelectMainMenuButtons()
    {
        MenuType[] menuItems = MainMenuUI.normalMenu;
        MenuType[] itemsToShow = new MenuType[menuItems.Length];
        int itemCounter = 0;

        // Compacts the kept items to the front of itemsToShow. For example, if DLC3's addon is
        // Unavailable, 8 of the 9 entries are kept, itemCounter ends at 8, and DLC4 moves into
        // DLC3's slot.
        for (int i = 0; i < itemsToShow.Length; i++)
        {
            // MainCampaign maps to 0 and non-DLC entries map to -1. Only indices above zero are
            // checked against the profile, so those entries are never dropped.
            int dlcIndex = MainMenuUI.GetDLCIndex(menuItems[i]);

            if (dlcIndex > 0 && MetaGameSingleton<PlayerProfile>.instance.GetAddonState(dlcIndex) == PlayerProfile.AddonVisibilityState.Unavailable)
            {
                continue;
            }
            itemsToShow[itemCounter++] = menuItems[i];
        }

        // Trims the unused tail slots so that SetupButtons and the later loops see only the kept
        // entries.
        Array.Resize(ref itemsToShow, itemCounter);

        MenuButtonUI.SetupButtons(this.buttons, itemsToShow);

        // Sets the interactable flag of each remaining DLC button from its addon state.
        for (int i = 0, count = itemsToShow.Length; i < count; i++)
        {
            int dlcIndex = MainMenuUI.GetDLCIndex(itemsToShow[i]);
            if (dlcIndex > 0)
            {
                MenuButtonUI.SetInteractable(this.buttons, itemsToShow[i], MetaGameSingleton<PlayerProfile>.instance.GetAddonState(dlcIndex) != PlayerProfile.AddonVisibilityState.Available);
            }
        }

        // Marks the Extras button when MissionExtrasUI reports extra content.
        if (MonoBehaviourSingleton<MissionExtrasUI>.instance.HasAnyExtraContent())
        {
            MenuButtonUI.SetupWarning(this.buttons, MenuType.Extras);
        }
        // Marks each DLC entry whose PlayerPrefs key is missing or 0. The key is the enum name
        // plus "Avaliable", for example "DLC3CampaignAvaliable". SelectDLCCampaign writes 1 to the
        // key the first time that pack is opened.
        for (int i = 0, count = itemsToShow.Length; i < count; i++)
        {
            var menuType = itemsToShow[i];
            if (menuType.ToString().StartsWith("DLC") && PlayerPrefs.GetInt(menuType + "Avaliable") == 0)
            {
                MenuButtonUI.SetupWarning(this.buttons, menuType);
            }
        }
        // Back at the top level, the submenu focus memory is cleared so the next submenu does not
        // restore a button from the previous one.
        this.lastSubSelected = null;
        this.mainMenuPanel.quitButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.backButton.GetComponent<MenuButton>().SetNormal();
        this.mainMenuPanel.backButton.SetActive(false);
        this.mainMenuPanel.backButtonController.SetActive(false);
        // HandleDLC can call this method again when an addon state has changed. The nested call
        // finds the cached states already updated, so it goes only one level deep while the states
        // stay stable.
        HandleDLC();
        if (!this.battleFieldEditon)
        {
            this.currentSubLogo.gameObject.SetActive(false);
        }
        this.isInMainMenu = true;
        // Restores controller focus on return: the message box has priority when it is open,
        // otherwise the button saved as lastSelected is selected.
        if (this.lastSelected && MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive)
            {
                MonoBehaviourSingleton<MessageBoxUI>.instance.SetSelectedObject();
            }
            else
            {
                this.lastSelected.GetComponent<UnityEngine.UI.Button>().Select();
            }
        }
    }

    /// <summary>
    /// Maps a top-level entry to its addon index: 0 for the base campaign, 1 to 4 for the DLC
    /// campaigns and -1 for anything else. Callers treat only values above 0 as addons.
    /// </summary>
    private static int GetDLCIndex(MenuType menuType)
    {
        switch (menuType)
        {
            case MenuType.MainCampaign: return 0;
            case MenuType.DLC1Campaign: return 1;
            case MenuType.DLC2Campaign: return 2;
            case MenuType.DLC3Campaign: return 3;
            case MenuType.DLC4Campaign: return 4;
            default: return -1;
        }
    }

    /// <summary>
    /// Re-selects the submenu button saved before a panel opened. It does nothing when none was
    /// saved.
    /// </summary>
    internal void SelectMainSubMenu()
    {
        if (this.lastSubSelected)
        {
            this.lastSubSelected.GetComponent<UnityEngine.UI.Button>().Select();
        }
    }

    /// <summary>
    /// Restores submenu focus and then relabels the first settingMenuTypes.Length buttons with
    /// their localized, upper-cased names. The buttons array must hold at least that many buttons.
    /// </summary>
    internal void AcceptSettings()
    {
        this.SelectMainSubMenu();
        for (int i = 0, count = SettingsUI.settingMenuTypes.Length; i < count; i++)
        {
            this.buttons[i].text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(SettingsUI.settingMenuTypes[i].ToString()).ToUpper();
        }
    }

    /// <summary>
    /// One-time setup run from Update once the MetaGame singletons exist. It wires the buttons and
    /// texts, starts the sibling menus, builds the top-level list, and then reopens whichever
    /// screen the game returned from.
    /// </summary>
    private void ClientStart()
    {
        // Clears any open panel and mutes the click sound for this frame, so that the programmatic
        // selections below neither get blocked by the panel guard nor play a click.
        MetaGameSingleton<CommonUI>.instance.currentPanel = null;
        MetaGameSingleton<CommonUI>.instance.clickSoundDisabledUntilNextFrame = true;
        this.battleFieldEditon = false;
        this.mainMenuPanel.logo.SetActive(true);
        this.mainMenuPanel.logoXBOX.SetActive(false);
        this.currentSubLogo = this.mainMenuPanel.subLogo;
        // Collects the MenuButtonUI components under the "Menu" child once. All later submenus
        // reuse this array.
        this.buttons = this.mainMenuPanel.panel.gameObject.transform.Find("Menu").GetComponentsInChildren<MenuButtonUI>();
        // Navigation is set up for the nine normalMenu entries.
        MenuButtonUI.SetNavigation(this.buttons, MainMenuUI.normalMenu);
        for (int i = 0, count = this.buttons.Length; i < count; i++)
        {
            this.buttons[i].panel = base.gameObject;
        }
        // Switches into controller mode when the title screen was used with a controller and had
        // not already been left.
        if (!TitleUI.TitleUIEnded && TitleUI.WasEngagedWithController)
        {
            MonoBehaviourSingleton<Controller>.instance.SetControllerState(true);
        }
        // Includes inactive children. Only non-empty texts are stored, because their current text
        // serves as the localization key.
        UnityEngine.UI.Text[] componentsInChildren = base.gameObject.GetComponentsInChildren<UnityEngine.UI.Text>(true);
        for (int j = 0, count = componentsInChildren.Length; j < count; j++)
        {
            if (!string.IsNullOrEmpty(componentsInChildren[j].text))
            {
                this.locTexts.Add(new CommonUI.LocalizationText(componentsInChildren[j], componentsInChildren[j].text));
            }
        }
        this.UpdateLanguage();
        this.versionText.text = GameParams.finalVersionText;
        MonoBehaviourSingleton<MissionMenuUI>.instance.ClientStart();
        MonoBehaviourSingleton<GeneralPanelUI>.instance.ClientStart();
        MonoBehaviourSingleton<NewsMenuUI>.instance.ClientStart();
        Cursor.SetCursor(this.defaultCursor, new Vector2(0f, 0f), CursorMode.Auto);
        // Set here so the controller check above takes effect only on the first run after the
        // title screen.
        TitleUI.TitleUIEnded = true;
        if (MonoBehaviourSingleton<Controller>.instance)
        {
            MonoBehaviourSingleton<Controller>.instance.InitButtons(base.gameObject);
        }
        this.UpdateControllerState();
        // Builds the top-level list before the screen-specific branches below, since those
        // branches then replace it with their submenus.
        this.SelectMainMenuButtons();
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        // Picks the screen to reopen from the state the game left behind. The branches are checked
        // in order: bonus mission, then the first German mission without the diary, then a
        // returning multiplayer game, then the campaign menu, and otherwise the plain top-level
        // list.
        if (GameParams.IsBonusMission(MetaGameSingleton<MetaGame>.instance.currentMission))
        {
            this.initialized = true;
            this.startInputDelay = 0;
            // Replaces the bonus mission with AL01 so that currentMission holds a normal mission
            // again before the bonus missions panel opens without a fade.
            MetaGameSingleton<MetaGame>.instance.currentMission = Missions.AL01;
            this.SelectBonusMissions(false, false);
        }
        else if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.GE01 && !MetaGameSingleton<MetaGame>.instance.showDiary)
        {
            MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenu);
            this.SelectSinglePlayer(false);
        }
        else if (Multiplayer.instance.IsMultiplayerGame)
        {
            this.initialized = true;
            this.startInputDelay = 0;
            if (Multiplayer.instance.type == MultiplayerGameType.Skirmish)
            {
                this.SelectSkirmish(false, true);
            }
            else
            {
                this.SelectMultiplayerButton(false, false);
                if (Multiplayer.instance.type == MultiplayerGameType.QuickMatch)
                {
                    this.SelectMultiplayer(MPUIState.QuickMatch, false, true);
                }
                else if (Multiplayer.instance.type == MultiplayerGameType.LAN)
                {
                    this.SelectMultiplayer(MPUIState.LobbyMenu, true, true);
                }
                else
                {
                    this.SelectMultiplayer(MPUIState.LobbyMenu, false, true);
                }
            }
            // Clearing the flag makes this restore happen once, not on every later ClientStart.
            Multiplayer.instance.IsMultiplayerGame = false;
        }
        else if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.CampaignMenu)
        {
            this.initialized = true;
            this.startInputDelay = 0;
            HandleDLC();
            if (!this.SelectCampaignButton(MetaGameSingleton<MetaGame>.instance.campaignPack, MetaGameSingleton<MetaGame>.instance.currentCampagin))
            {
                this.SelectSinglePlayer(false);
            }
            else
            {
                if (MetaGameSingleton<MetaGame>.instance.showDiary)
                {
                    this.mainMenuPanel.menu.SetActive(false);
                    MonoBehaviourSingleton<DiaryMenuUI>.instance.SetActive(true);
                }
                else
                {
                    MonoBehaviourSingleton<CampaignMenuUI>.instance.GetComponent<Animator>().Play("CampaignSetActive");
                    if (MetaGameSingleton<MetaGame>.instance.showGeneraMenu)
                    {
                        // Reset before use so the general menu reopens only once per return.
                        MetaGameSingleton<MetaGame>.instance.showGeneraMenu = false;
                        MonoBehaviourSingleton<CampaignMenuUI>.instance.SelectMission(MetaGameSingleton<MetaGame>.instance.currentMission.ToString());
                        MonoBehaviourSingleton<MissionMenuUI>.instance.GetComponent<Animator>().Play("FadeIn");
                        MonoBehaviourSingleton<MissionMenuUI>.instance.Next();
                    }
                }
            }
        }
        else
        {
            MetaGameSingleton<CommonUI>.instance.currentPanel = null;
        }
    }

    private void UpdateWelcomeMessage()
    {
    }

    /// <summary>
    /// Translates each stored text again from its original key, not from its current content, so
    /// switching language several times does not lose the key.
    /// </summary>
    internal void UpdateLanguage()
    {
        for(int i = 0, count = this.locTexts.Count; i < count; i++)
        {
            this.locTexts[i].text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(this.locTexts[i].originalText);
        }
    }

    public void ExitGameButton()
    {
        Application.Quit();
    }

    /// <summary>
    /// Drops social-row focus first and then asks for confirmation. The coroutine runs only if the
    /// message box's select action is invoked.
    /// </summary>
    public void QuitToTitleScreen()
    {
        this.DeselectSocialButtons();
        MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesNo, "Are you sure?", true);
        MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = delegate
        {
            base.StartCoroutine(MetaGame.QuitToTitleScreenOnFrameEnd());
        };
    }

    /// <summary>
    /// Records the rect as the current movie and starts its looping VideoPlayer.
    /// </summary>
    public void PlayVideo(RectTransform rect)
    {
        this.currentMovie = rect;
        VideoPlayer videoPlayer = rect.gameObject.GetComponent<VideoPlayer>();
        videoPlayer.isLooping = true;
        videoPlayer.Play();
    }

    /// <summary>
    /// Fades out and stops the movie recorded in currentMovie. It does nothing when none has been
    /// recorded.
    /// </summary>
    public void StopRunningVideo()
    {
        if (this.currentMovie)
        {
            this.currentMovie.transform.GetComponent<Animator>().Play("FadeOut");
            VideoPlayer videoPlayer = this.currentMovie.GetComponent<VideoPlayer>();
            videoPlayer.Stop();
        }
    }

    /// <summary>
    /// Outside the campaign menu this only clears looping, so the clip stops after its current
    /// pass. In the campaign menu the flag keeps looping.
    /// </summary>
    public void StopVideo(RectTransform rect)
    {
        if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.CampaignMenu)
        {
            VideoPlayer videoPlayer = rect.gameObject.GetComponent<VideoPlayer>();
            videoPlayer.isLooping = false;
        }
    }

    /// <summary>
    /// Sets the base-game German campaign at mission GE01 and goes straight to Play. Play returns
    /// early while CommonUI's skip flag is set.
    /// </summary>
    private void StartTutorial()
    {
        MetaGameSingleton<MetaGame>.instance.currentCampagin = Campaign.German;
        MetaGameSingleton<MetaGame>.instance.currentMission = Missions.GE01;
        MetaGameSingleton<MetaGame>.instance.campaignPack = CampaignPack.BaseGame;
        this.Play();
    }

    /// <summary>
    /// Refreshes the cached addon states and rebuilds the top-level list when any of them changed.
    /// It returns early unless the first button is MainCampaign, meaning the top-level list is
    /// showing.
    /// </summary>
    private void UpdateMainMenuButtons()
    {
        if (this.buttons[0] == null || (this.buttons[0].buttonType != (int)MainMenuUI.normalMenu[0] && this.buttons[0].buttonType != (int)MainMenuUI.normalMenuWithProfile[0]))
        {
            return;
        }
        bool addonStateChanged = false;
        // Every index is compared and copied. A change at any index is enough to trigger a single
        // rebuild after the loop.
        for (int i = 0, count = this.addonVisibilities.Length; i < count; i++)
        {
            if(this.addonVisibilities[i] != MetaGameSingleton<PlayerProfile>.instance.GetAddonState(i))
            {
                addonStateChanged = true;
            }
            this.addonVisibilities[i] = MetaGameSingleton<PlayerProfile>.instance.GetAddonState(i);
        }
        if (addonStateChanged)
        {
            this.SelectMainMenuButtons();
        }
        this.isInMainMenu = true;
    }

    /// <summary>
    /// Opens the base-game campaign submenu. It has no initialization or panel guard, which lets
    /// ClientStart call it directly on the GE01 path.
    /// </summary>
    internal void SelectSinglePlayer(bool saveLastSelected = false)
    {
        if (saveLastSelected)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MenuButtonUI.SetupButtons(this.buttons, MainMenuUI.campaignMenu);
        this.HandleDLC();
        if (this.lastSubSelected)
        {
            this.SelectMainSubMenu();
        }
        if (!this.battleFieldEditon)
        {
            this.currentSubLogo.gameObject.SetActive(false);
        }
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        // Shows the on-screen back button with a mouse and the controller prompt in controller
        // mode, so exactly one of the two is active.
        this.mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.isInMainMenu = false;
        this.UpdateWelcomeMessage();
    }

    /// <summary>
    /// Opens a DLC pack. The PlayerPrefs key is marked as seen, which clears its warning badge on
    /// the next rebuild. A Purchaseable addon hands off to the DLC purchase screen; otherwise the
    /// pack's two-campaign submenu and its logo are shown.
    /// </summary>
    internal void SelectDLCCampaign(CampaignPack campaignPack, bool saveLastSelected = false)
    {
        if (
          !this.initialized ||
          MetaGameSingleton<CommonUI>.instance.currentPanel != null ||
          this.startInputDelay > 0
        )
        {
          return;
        }
        if (saveLastSelected)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        this.HandleDLC();
        // Casts the pack to MenuType. The name of that value builds the PlayerPrefs key, and its
        // value selects the switch case below.
        var menuType = (MenuType)campaignPack;
        if (PlayerPrefs.GetInt(menuType + "Avaliable") == 0)
        {
          PlayerPrefs.SetInt(menuType + "Avaliable", 1);
          PlayerPrefs.Save();
        }

        // Hands off to SelectDLC and returns, leaving the current button list unchanged.
        if (MetaGameSingleton<PlayerProfile>.instance.GetAddonState((int)campaignPack) == PlayerProfile.AddonVisibilityState.Purchaseable)
        {
            MonoBehaviourSingleton<SelectDLC>.instance.Init(campaignPack);
            return;
        }
        // Only the four DLC campaign types set up a new list. Any other cast result keeps the
        // current buttons but still shows the logo and back button below.
        switch (menuType)
        {
            case MenuType.DLC1Campaign:
                MenuButtonUI.SetupButtons(this.buttons, MainMenuUI.campaignMenuDLC1);
                break;
            case MenuType.DLC2Campaign:
                MenuButtonUI.SetupButtons(this.buttons, MainMenuUI.campaignMenuDLC2);
                break;
            case MenuType.DLC3Campaign:
                MenuButtonUI.SetupButtons(this.buttons, MainMenuUI.campaignMenuDLC3);
                break;
            case MenuType.DLC4Campaign:
                MenuButtonUI.SetupButtons(this.buttons, MainMenuUI.campaignMenuDLC4);
                break;
        }
        this.currentSubLogo.gameObject.SetActive(true);
        // The path is built from the pack's enum name, for example Addon2 gives
        // "UI/MainMenuUI/DLC/Addon2Logo".
        this.currentSubLogo.sprite = Resources.Load<Sprite>("UI/MainMenuUI/DLC/" + campaignPack.ToString() + "Logo");
        if (this.lastSubSelected)
        {
            this.SelectMainSubMenu();
        }
        this.mainMenuPanel.quitButton.SetActive(false);
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.isInMainMenu = false;
        this.UpdateWelcomeMessage();
    }

    /// <summary>
    /// Hides the select and quit prompts and opens the bonus missions panel. withoutFade is passed
    /// on to the panel's Init.
    /// </summary>
    internal void SelectBonusMissions(bool saveLastSelected = false, bool withoutFade = false)
    {
        if (!this.initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || this.startInputDelay > 0)
        {
            return;
        }
        if (saveLastSelected)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.selectButtonController.SetActive(false);
        MonoBehaviourSingleton<BonusMissionsUI>.instance.Init(withoutFade);
        this.isInMainMenu = false;
    }

    /// <summary>
    /// Opens the multiplayer UI directly at map selection in skirmish mode.
    /// </summary>
    internal void SelectSkirmish(bool saveLastSelected = false, bool withoutFade = false)
    {
        if (!this.initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || this.startInputDelay > 0)
        {
            return;
        }
        if (saveLastSelected)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.selectButtonController.SetActive(false);
        MonoBehaviourSingleton<MultiplayerUI>.instance.Init(MPUIState.SelectMap, MPUIType.Skirmish, withoutFade);
        this.isInMainMenu = false;
    }

    /// <summary>
    /// Opens the campaign panel for one side. It records the pack and campaign in MetaGame, moves
    /// the state to CampaignMenu, refreshes the campaign and general panels and the controller
    /// prompts, and starts the flag video at once. Each guard returns without any change.
    /// </summary>
    private bool SelectCampaignButton(CampaignPack campaignPack, Campaign campaign)
    {
        if (!this.initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || this.startInputDelay > 0)
        {
            return true;
        }
        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Briefing)
        {
            return true;
        }
        if (MonoBehaviourSingleton<MainMenuDebugUI>.instance.showReplays)
        {
            return true;
        }
        if (MetaGameSingleton<CommonUI>.instance.currentPanel == MonoBehaviourSingleton<CampaignMenuUI>.instance.campaignPanel.panel)
        {
            return true;
        }
        // Saves submenu focus in controller mode so it can be restored when the campaign panel
        // closes.
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        // Claimed as the current panel before the state changes, so the panel guards in the other
        // handlers block input while the campaign panel is open.
        MetaGameSingleton<CommonUI>.instance.currentPanel = MonoBehaviourSingleton<CampaignMenuUI>.instance.campaignPanel.panel;
        MetaGameSingleton<MetaGame>.instance.campaignPack = campaignPack;
        MetaGameSingleton<MetaGame>.instance.currentCampagin = campaign;
        // InitGeneral runs after the pack and campaign are stored, so it sees the new selection.
        MetaGameSingleton<PlayerProfile>.instance.InitGeneral();
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.CampaignMenu);
        MonoBehaviourSingleton<CampaignMenuUI>.instance.UpdateCampaignPanel();
        MonoBehaviourSingleton<GeneralPanelUI>.instance.UpdateGeneralPanel();
        this.UpdateControllerState();
        this.PlayCampaignVideo(true);
        return true;
    }

    /// <summary>
    /// Starts the routine as a coroutine. The routine contains no yield that waits, so it runs to
    /// the end within this call.
    /// </summary>
    internal void SelectMultiplayerButton(bool saveLastSelected = false, bool verifyPriviliges = false)
    {
        base.StartCoroutine(this.SelectMultiplayerButtonRoutine(saveLastSelected, verifyPriviliges));
    }

    /// <summary>
    /// Shows the internet, quick match and LAN submenu with the same widget state as the other
    /// submenus, then starts the global chat.
    /// </summary>
    private IEnumerator SelectMultiplayerButtonRoutine(bool saveLastSelected, bool verifyPriviliges)
    {
        if (!this.initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || this.startInputDelay > 0)
        {
            yield break;
        }
        if (saveLastSelected)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MenuButtonUI.SetupButtons(this.buttons, MainMenuUI.multiplayerMenu);
        if (this.lastSubSelected)
        {
            this.SelectMainSubMenu();
        }
        this.mainMenuPanel.quitButton.SetActive(false);
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.isInMainMenu = false;
        this.UpdateWelcomeMessage();
        GlobalChat.instance.StartGlobalChat();
    }

    /// <summary>
    /// Replaces the list with the settings entries. It has no panel guard of its own; OnClick's
    /// currentPanel check is the only gate.
    /// </summary>
    private void SelectSettings(bool saveLastSelected = false)
    {
        if (saveLastSelected)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MenuButtonUI.SetupButtons(this.buttons, SettingsUI.settingMenuTypes);
        if (this.lastSubSelected)
        {
            this.SelectMainSubMenu();
        }
        this.mainMenuPanel.quitButton.SetActive(false);
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.isInMainMenu = false;
        this.UpdateWelcomeMessage();
    }

    /// <summary>
    /// Shows the mission extras and credits submenu and marks mission extras when there is extra
    /// content.
    /// </summary>
    internal void SelectExtras(bool saveLastSelected = false)
    {
        if (!this.initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || this.startInputDelay > 0)
        {
            return;
        }
        // Set first so that Update's controller shortcuts skip the press that opened this submenu.
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        if (saveLastSelected)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MenuButtonUI.SetupButtons(this.buttons, MainMenuUI.extraMenu);
        if (MonoBehaviourSingleton<MissionExtrasUI>.instance.HasAnyExtraContent())
        {
            MenuButtonUI.SetupWarning(this.buttons, MenuType.MissionExtras);
        }
        if (this.lastSubSelected)
        {
            this.SelectMainSubMenu();
        }
        this.mainMenuPanel.quitButton.SetActive(false);
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.isInMainMenu = false;
        this.UpdateWelcomeMessage();
    }

    /// <summary>
    /// In controller mode it saves submenu focus and sets the skip flag, and it always resets the
    /// mod button's look.
    /// </summary>
    public void SelectMods()
    {
        if (this.startInputDelay > 0)
        {
            return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        this.mainMenuPanel.modButton.GetComponent<MenuButton>().SetNormal();
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    /// <summary>
    /// Opens the German or international social page depending on the text language, then records
    /// the visit once through analytics.
    /// </summary>
    public void SelectFacebook()
    {
        if (LanguageSettings.textLanguage == "German")
        {
            UnityEngine.Application.OpenURL("https://www.facebook.com/ExampleGamesDE/");
        }
        else
        {
            UnityEngine.Application.OpenURL("https://www.facebook.com/ExampleGamesInt/");
        }
        this.SendFacebookAnalytics();
    }

    /// <summary>
    /// Same language split as SelectFacebook, for the newsletter page, with its own one-time
    /// analytics event.
    /// </summary>
    public void SelectNewsletter()
    {
        if (LanguageSettings.textLanguage == "German")
        {
            UnityEngine.Application.OpenURL("http://blog.examplegames.example/de/newsletter/");
        }
        else
        {
            UnityEngine.Application.OpenURL("http://blog.examplegames.example/en/newsletter/");
        }
        this.SendNewsletterAnalytics();
    }

    public void SelectTwitch()
    {
        UnityEngine.Application.OpenURL("https://www.twitch.tv/examplegames");
    }

    public void SelectYouTube()
    {
        UnityEngine.Application.OpenURL("https://www.youtube.com/user/examplegames");
    }

    /// <summary>
    /// Picks the account from the text language. Unlike the two methods above, it sends no
    /// analytics.
    /// </summary>
    public void SelectTwitter()
    {
        if (LanguageSettings.textLanguage == "German")
        {
            UnityEngine.Application.OpenURL("https://twitter.com/examplegames");
        }
        else
        {
            UnityEngine.Application.OpenURL("https://twitter.com/examplegamesusa");
        }
    }

    /// <summary>
    /// Shows the button's "Tooltip" child, except while the in-game intro UI exists and is active.
    /// </summary>
    public void SocialButtonPointerEnter(UnityEngine.UI.Button button)
    {
        if (MonoBehaviourSingleton<IngameIntroUI>.instance && MonoBehaviourSingleton<IngameIntroUI>.instance.isActive)
        {
            return;
        }
        GameObject tooltip = button.transform.Find("Tooltip").gameObject;
        tooltip.SetActive(true);
    }

    public void SocialButtonPointerExit(UnityEngine.UI.Button button)
    {
        GameObject tooltip = button.transform.Find("Tooltip").gameObject;
        tooltip.SetActive(false);
    }

    /// <summary>
    /// Opens the profile submenu of reset and debug actions, saving top-level focus first in
    /// controller mode.
    /// </summary>
    internal void SelectProfileButton()
    {
        if (!this.initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || this.startInputDelay > 0)
        {
            return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MenuButtonUI.SetupButtons(this.buttons, MainMenuUI.profileMenu);
        this.mainMenuPanel.quitButton.SetActive(false);
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.backButton.SetActive(true && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.backButtonController.SetActive(true && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.isInMainMenu = false;
        this.UpdateWelcomeMessage();
    }

    /// <summary>
    /// Hides the select and back prompts and opens the multiplayer UI at the given state. isLANGame
    /// chooses the LAN type, otherwise Internet.
    /// </summary>
    private void SelectMultiplayer(MPUIState state, bool isLANGame = false, bool withoutFade = false)
    {
        if (!this.initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || this.startInputDelay > 0)
        {
            return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        this.mainMenuPanel.selectButtonController.SetActive(false);
        this.mainMenuPanel.backButton.SetActive(false);
        this.mainMenuPanel.backButtonController.SetActive(false);
        MonoBehaviourSingleton<MultiplayerUI>.instance.Init(state, isLANGame ? MPUIType.LAN : MPUIType.Internet, withoutFade);
    }

    /// <summary>
    /// Stops the current movie and picks the flag background for the current campaign. With
    /// immediately set, the flag plays and its animator jumps to GeneralSetActive at once.
    /// Otherwise it fades in a frame later through WaitForCampaignAnimation.
    /// </summary>
    private void PlayCampaignVideo(bool immediately = false)
    {
        this.StopRunningVideo();
        VideoPlayer newVideoPlayer = null;
        RectTransform newVideo = null;
        Animator flagAnimator = null;
        // Several campaigns share a flag: the German flag also serves DunkirkGerman and
        // AfricaAxis, and the Allied flag also serves DunkirkAllied and PacificUs.
        switch (MetaGameSingleton<MetaGame>.instance.currentCampagin)
        {
            case Campaign.German:
            case Campaign.DunkirkGerman:
            case Campaign.AfricaAxis:
                flagAnimator = this.mainMenuPanel.backgroundGerman.GetComponent<Animator>();
                newVideo = this.mainMenuPanel.backgroundGerman.GetComponent<RectTransform>();
                newVideoPlayer = this.germanVideoPlayer;
                break;
            case Campaign.Allied:
            case Campaign.DunkirkAllied:
            case Campaign.PacificUs:
                flagAnimator = this.mainMenuPanel.backgroundAllied.GetComponent<Animator>();
                newVideo = this.mainMenuPanel.backgroundAllied.GetComponent<RectTransform>();
                newVideoPlayer = this.alliedVideoPlayer;
                break;
            case Campaign.AfricaAllied:
                flagAnimator = this.mainMenuPanel.backgroundBritish.GetComponent<Animator>();
                newVideo = this.mainMenuPanel.backgroundBritish.GetComponent<RectTransform>();
                newVideoPlayer = this.britishVideoPlayer;
                break;
            case Campaign.FinlandFinn:
                flagAnimator = this.mainMenuPanel.backgroundFinn.GetComponent<Animator>();
                newVideo = this.mainMenuPanel.backgroundFinn.GetComponent<RectTransform>();
                newVideoPlayer = this.finnVideoPlayer;
                break;
            case Campaign.PacificJapan:
                flagAnimator = this.mainMenuPanel.backgroundJapan.GetComponent<Animator>();
                newVideo = this.mainMenuPanel.backgroundJapan.GetComponent<RectTransform>();
                newVideoPlayer = this.japanVideoPlayer;
                break;
            // Any campaign not listed above uses the Soviet flag, including Soviet and
            // FinlandSoviet.
            default:
                flagAnimator = this.mainMenuPanel.backgroundSoviet.GetComponent<Animator>();
                newVideo = this.mainMenuPanel.backgroundSoviet.GetComponent<RectTransform>();
                newVideoPlayer = this.sovietVideoPlayer;
                break;
        }
        // The animator's RectTransform is the one in newVideo, so currentMovie now points at the
        // chosen flag for the later stop and fade calls.
        this.currentMovie = flagAnimator.gameObject.GetComponent<RectTransform>();
        if (immediately)
        {
            newVideoPlayer.isLooping = true;
            newVideoPlayer.Play();
            this.currentMovie.GetComponent<Animator>().Play("GeneralSetActive");
            // With the diary pending, ClientStart shows the diary instead, so the campaign panel
            // and the button fade are skipped.
            if (!MetaGameSingleton<MetaGame>.instance.showDiary)
            {
                MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
                this.mainMenuPanel.buttonPanel.GetComponent<Animator>().Play("FadeOut");
            }
        }
        else
        {
            this.PlayVideo(newVideo);
            base.StartCoroutine(this.WaitForCampaignAnimation());
        }
    }

    /// <summary>
    /// Waits one frame after PlayVideo, then fades in the current movie if it still exists, shows
    /// the campaign panel and fades out the main button panel.
    /// </summary>
    private IEnumerator WaitForCampaignAnimation()
    {
        yield return null;
        if (this.currentMovie)
        {
            this.currentMovie.transform.GetComponent<Animator>().Play("FadeIn");
        }
        MonoBehaviourSingleton<CampaignMenuUI>.instance.SetAtive(true);
        this.mainMenuPanel.buttonPanel.GetComponent<Animator>().Play("FadeOut");
        yield break;
    }

    public void PointerEnter(GameObject picture)
    {
        picture.SetActive(true);
    }

    public void PointerExit(GameObject picture)
    {
        picture.SetActive(false);
    }

    /// <summary>
    /// In controller mode the skip flag is set so the confirming press is not handled again by
    /// Update, then the mission selection goes to CampaignMenuUI.
    /// </summary>
    public void SelectMission(string missionName)
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
        MonoBehaviourSingleton<CampaignMenuUI>.instance.SelectMission(missionName);
    }

    /// <summary>
    /// Returns from any submenu to the rebuilt top-level list with a click sound.
    /// </summary>
    public void Back()
    {
        this.SelectMainMenuButtons();
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
    }

    /// <summary>
    /// Sets the MainMenu state and clears the panel before UpdateControllerState, which in
    /// controller mode then selects the first top-level button.
    /// </summary>
    public void BackToMainMenu()
    {
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenu);
        MetaGameSingleton<CommonUI>.instance.currentPanel = null;
        this.UpdateControllerState();
    }

    /// <summary>
    /// Starts the briefing for the mission stored in MetaGame. It returns at once while CommonUI's
    /// skip flag is set, so a controller press that was already used does not also start a mission.
    /// </summary>
    public void Play()
    {
        if (MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent)
        {
            return;
        }
        if (this.currentMovie)
        {
            VideoPlayer videoPlayer = this.currentMovie.GetComponent<VideoPlayer>();
            videoPlayer.Stop();
        }
        MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.Briefing);
    }

    /// <summary>
    /// Only stops the object's VideoPlayer; the GameObject itself is left in place.
    /// </summary>
    private void DestroyMovie(GameObject movieGameObject)
    {
        VideoPlayer videoPlayer = movieGameObject.GetComponent<VideoPlayer>();
        videoPlayer.Stop();
    }

    /// <summary>
    /// In the main menu state, rebuilds the list and drops social-row focus, hiding the highlight
    /// of the last social button.
    /// </summary>
    internal void OnDeveloperModeChanged()
    {
        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.MainMenu)
        {
            this.SelectMainMenuButtons();
            this.isSocialButtonSelected = false;
            if (this.lastSelectedSocialButton)
            {
                this.lastSelectedSocialButton.transform.parent.GetComponent<UnityEngine.UI.Image>().enabled = false;
            }
        }
    }

    /// <summary>
    /// Guarded like the other panel openers. It leaves the social row, saves top-level focus in
    /// controller mode, resets the load button's look and opens the load panel.
    /// </summary>
    public void OpenLoadMenu()
    {
        if (!this.initialized || MetaGameSingleton<CommonUI>.instance.currentPanel != null || this.startInputDelay > 0)
        {
            return;
        }
        this.DeselectSocialButtons();
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        this.mainMenuPanel.loadButton.GetComponent<MenuButton>().SetNormal();
        MonoBehaviourSingleton<LoadSaveUI2>.instance.Init(LoadSaveUI2.Mode.Load);
    }

    /// <summary>
    /// Runs every frame. It initializes lazily, counts down the input delay and, while no panel is
    /// open, handles the first-button fallback, each button's ClientUpdate, the controller
    /// shortcuts and addon polling. It then updates the logo, social, mod and load widgets.
    /// </summary>
    public void Update()
    {
        // Does nothing at all while the game is quitting to the title screen.
        if (MetaGame.isQuittingToTitle)
        {
            return;
        }
        // Waits for the additively loaded MetaGame scene. ClientStart runs on the first frame its
        // singletons and event system exist, and initialized is then set so it runs only once.
        if (!this.initialized)
        {
            if (!MetaGameSingleton<MetaGame>.instance || !MetaGameSingleton<CommonUI>.instance || !MetaGameSingleton<CommonUI>.instance.eventSystem)
            {
                return;
            }
            this.ClientStart();
            this.initialized = true;
        }
        if (this.startInputDelay > 0)
        {
            this.startInputDelay--;
        }
        if (MetaGameSingleton<CommonUI>.instance.currentPanel == null)
        {
            // With nothing focused, releasing Joystick1Button0 selects the first button, so a
            // controller user can get focus back after it has been lost.
            if (MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == null && MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button0Up())
            {
                MenuButtonUI.SelectButton(this.buttons, (MenuType)this.buttons[0].buttonType);
            }
            for (int i = 0, count = this.buttons.Length; i < count; i++)
            {
                this.buttons[i].ClientUpdate();
            }
            // While CommonUI's skip flag is set, the shortcuts are not read in this frame.
            if (!MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent)
            {
                // Joystick1Button1 works as back when the back prompt is showing, otherwise as
                // quit-to-title when that prompt is showing. The quit path returns so the rest of
                // this frame does not run while the confirmation opens.
                if (MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up())
                {
                    if (this.mainMenuPanel.backButtonController.activeSelf)
                    {
                        this.Back();
                    }
                    else if (this.mainMenuPanel.quitToTitleButtonController.activeSelf)
                    {
                        this.QuitToTitleScreen();
                        return;
                    }
                }
                if (Input.GetKeyUp(KeyCode.Joystick1Button2) && this.mainMenuPanel.modButtonController.activeSelf)
                {
                    this.SelectMods();
                }
                if (Input.GetKeyUp(KeyCode.Joystick1Button3) && this.mainMenuPanel.loadButtonController.activeSelf)
                {
                    this.OpenLoadMenu();
                }
                if (Input.GetKeyUp(KeyCode.Joystick1Button6) && MonoBehaviourSingleton<NewsMenuUI>.instance.newsEnabled)
                {
                    MonoBehaviourSingleton<NewsMenuUI>.instance.OnClick();
                }
            }
            // Addon polling runs only while the top-level list is showing, the same check
            // UpdateMainMenuButtons makes.
            if (this.buttons[0].buttonType == (int)MainMenuUI.normalMenu[0] || this.buttons[0].buttonType == (int)MainMenuUI.normalMenuWithProfile[0])
            {
                this.HandleAddonUpdate();
            }
        }
        
        // The logo stays visible when no panel is open, and also over the load and DLC purchase
        // panels.
        this.mainMenuPanel.logo.SetActive(MetaGameSingleton<CommonUI>.instance.currentPanel == null || MonoBehaviourSingleton<LoadSaveUI2>.instance.isActive || MonoBehaviourSingleton<SelectDLC>.instance.isActive);
        this.UpdateSocialButtons();
        // The mod buttons are switched off every frame.
        this.mainMenuPanel.modButton.SetActive(false);
        this.mainMenuPanel.modButtonController.SetActive(false);
        // The load button and its controller prompt are exclusive by input mode and appear only on
        // the top-level list with no panel open.
        this.mainMenuPanel.loadButton.SetActive(MetaGameSingleton<CommonUI>.instance.currentPanel == null && !MonoBehaviourSingleton<Controller>.instance.isControllerMode && this.isInMainMenu);
        this.mainMenuPanel.loadButtonController.SetActive(MetaGameSingleton<CommonUI>.instance.currentPanel == null && MonoBehaviourSingleton<Controller>.instance.isControllerMode && this.isInMainMenu);
        this.UpdateWelcome();
    }

    /// <summary>
    /// Moves controller focus between the menu column and the row of social buttons. Pressing right
    /// on DPadX enters the row; vertical input, or left while on the newsletter button, leaves it.
    /// The row's highlight images follow the focused button, and outside controller mode the row is
    /// never marked as selected.
    /// </summary>
    private void UpdateSocialButtons()
    {
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode && MetaGameSingleton<CommonUI>.instance.currentPanel == null)
        {
            if (this.isSocialButtonSelected)
            {
                float axis = Input.GetAxis("DPadY");
                float axis2 = Input.GetAxis("DPadX");
                // The exit fires on any DPadY input. A leftward DPadX press also exits, but only
                // when lastSelectedSocialButton is the newsletter button and lockSelect is clear.
                if (axis != 0f || (axis2 < 0f && this.lastSelectedSocialButton == this.mainMenuPanel.newsletterButton && !this.lockSelect))
                {
                    this.DeselectSocialButtons();
                    MetaGameSingleton<CommonUI>.instance.PlayClickSound();
                }
                // On the first frame the newsletter button has focus, lockSelect is raised. It is
                // lowered once DPadX returns to zero, so leaving to the left needs a fresh press.
                if (MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == this.mainMenuPanel.newsletterButton)
                {
                    if (!this.newsLetterButtonIsSelected)
                    {
                        this.newsLetterButtonIsSelected = true;
                        this.lockSelect = true;
                    }
                    if (this.lockSelect && axis2 == 0f)
                    {
                        this.lockSelect = false;
                    }
                }
                else
                {
                    this.newsLetterButtonIsSelected = false;
                }
                // Enables the parent Image only for the social button that has focus, which makes
                // it the visible highlight.
                UnityEngine.UI.Button[] componentsInChildren = this.mainMenuPanel.socialButtons.GetComponentsInChildren<UnityEngine.UI.Button>();
                foreach (UnityEngine.UI.Button button in componentsInChildren)
                {
                    button.transform.parent.GetComponent<UnityEngine.UI.Image>().enabled = (button.gameObject == MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject);
                }
            }
            else
            {
                // Entering the row saves the menu focus in lastSelected, so DeselectSocialButtons
                // can return to it.
                float axis3 = Input.GetAxis("DPadX");
                if (axis3 > 0f)
                {
                    this.lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
                    this.isSocialButtonSelected = true;
                    if (this.lastSelectedSocialButton == null)
                    {
                        this.lastSelectedSocialButton = this.mainMenuPanel.newsletterButton;
                    }
                    this.lastSelectedSocialButton.GetComponent<UnityEngine.UI.Button>().Select();
                    MetaGameSingleton<CommonUI>.instance.PlayClickSound();
                }
            }
        }
        else
        {
            // Leaving controller mode or opening a panel drops the row state without restoring
            // focus.
            this.isSocialButtonSelected = false;
        }
        // The social row shows only on the top-level list with no panel open. Its controller
        // prompt also requires controller mode.
        this.mainMenuPanel.socialButtons.SetActive(this.isInMainMenu && MetaGameSingleton<CommonUI>.instance.currentPanel == null);
        this.mainMenuPanel.socialButtonController.SetActive(this.isInMainMenu && MetaGameSingleton<CommonUI>.instance.currentPanel == null && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
    }

    /// <summary>
    /// Leaves the social row. It records which social button had focus for the next entry, restores
    /// the saved menu button or else the first button, and turns off every highlight. It does
    /// nothing when the row is not selected.
    /// </summary>
    internal void DeselectSocialButtons()
    {
        if (!this.isSocialButtonSelected)
        {
            return;
        }
        this.lastSelectedSocialButton = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        if (this.lastSelectedSocialButton)
        {
            this.lastSelectedSocialButton.transform.parent.GetComponent<UnityEngine.UI.Image>().enabled = false;
        }
        this.isSocialButtonSelected = false;
        if (this.lastSelected)
        {
            this.lastSelected.GetComponent<UnityEngine.UI.Button>().Select();
        }
        else
        {
            MenuButtonUI.SelectButton(this.buttons, (MenuType)this.buttons[0].buttonType);
        }
        UnityEngine.UI.Button[] componentsInChildren = this.mainMenuPanel.socialButtons.GetComponentsInChildren<UnityEngine.UI.Button>();
        foreach (UnityEngine.UI.Button button in componentsInChildren)
        {
            button.transform.parent.GetComponent<UnityEngine.UI.Image>().enabled = false;
        }
    }

    /// <summary>
    /// Polls addon availability about every 5 seconds. At 60 frames per second the sum passes 5
    /// after about 301 frames. Resetting to 0 drops the overshoot, so checks drift slightly later
    /// rather than catching up.
    /// </summary>
    private void HandleAddonUpdate()
    {
        this.addonsLastChecked += Time.deltaTime;
        if (MainMenuUI.CHECK_ADDONS_INTERVAL < this.addonsLastChecked)
        {
            this.addonsLastChecked = 0;
            this.HandleDLC();
        }
    }

    /// <summary>
    /// Lets PlayerProfile refresh addon availability first, so UpdateMainMenuButtons compares
    /// against fresh states.
    /// </summary>
    private void HandleDLC()
    {
        MetaGameSingleton<PlayerProfile>.instance.UpdateAddonAvailability();
        this.UpdateMainMenuButtons();
    }

    /// <summary>
    /// Re-applies controller or mouse setup after a mode or screen change. It re-initializes the
    /// buttons of the sibling panels and updates the back, select and quit prompts, and in
    /// controller mode it moves focus to a default button.
    /// </summary>
    internal void UpdateControllerState()
    {
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<MissionMenuUI>.instance.gameObject);
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<GeneralPanelUI>.instance.gameObject);
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<CampaignMenuUI>.instance.gameObject);
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<SelectDLC>.instance.gameObject);
        MonoBehaviourSingleton<MultiplayerUI>.instance.UpdateControllerState();
        MonoBehaviourSingleton<NewsMenuUI>.instance.UpdateControllerState();
        MonoBehaviourSingleton<MissionExtrasUI>.instance.UpdateControllerState();
        MonoBehaviourSingleton<Controller>.instance.InitButtons(MonoBehaviourSingleton<ModsUI>.instance.gameObject);
        MonoBehaviourSingleton<BonusMissionsUI>.instance.UpdateControllerState();
        // A back control stays only when a submenu is showing and one of the two back controls was
        // already visible. Visibility then moves to the control for the current input mode.
        bool show = !this.isInMainMenu && (this.mainMenuPanel.backButton.activeSelf || this.mainMenuPanel.backButtonController.activeSelf);
        this.mainMenuPanel.backButton.SetActive(show && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.backButtonController.SetActive(show && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        // With a mouse, or while the multiplayer UI is the current panel, the social highlights
        // and the select and back prompts are hidden and no focus is set.
        if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode || MetaGameSingleton<CommonUI>.instance.currentPanel == MonoBehaviourSingleton<MultiplayerUI>.instance.gameObject)
        {
            UnityEngine.UI.Button[] componentsInChildren = this.mainMenuPanel.socialButtons.GetComponentsInChildren<UnityEngine.UI.Button>();
            foreach (UnityEngine.UI.Button button in componentsInChildren)
            {
                button.transform.parent.GetComponent<UnityEngine.UI.Image>().enabled = false;
            }
            this.mainMenuPanel.selectButtonController.SetActive(false);
            this.mainMenuPanel.backButton.SetActive(false);
            this.mainMenuPanel.backButtonController.SetActive(false);
            return;
        }
        this.mainMenuPanel.selectButtonController.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        this.mainMenuPanel.quitToTitleButtonController.SetActive(false);
        this.mainMenuPanel.quitButton.SetActive(this.isInMainMenu && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        // In the main menu state the first button gets focus. In other states focus is set only
        // when the mission panel is fully transparent and the state is CampaignMenu.
        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.MainMenu)
        {
            MenuButtonUI.SelectButton(this.buttons, (MenuType)this.buttons[0].buttonType);
        }
        else
        {
            if (MonoBehaviourSingleton<MissionMenuUI>.instance.mission.panel.GetComponent<CanvasGroup>().alpha <= 0f)
            {
                if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.CampaignMenu)
                {
                    // Includes inactive children. Each campaign maps to a fixed child name, and
                    // the first child whose name matches is selected. When no name is set or no
                    // child matches, focus is left unchanged.
                    List<RectTransform> list = MonoBehaviourSingleton<CampaignMenuUI>.instance.campaignPanel.panel.GetComponentsInChildren<RectTransform>(true).ToList<RectTransform>();
                    string text = string.Empty;
                    if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.AfricaAxis)
                    {
                        text = "Addon4_AX01_Sidi";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.AfricaAllied)
                    {
                        text = "Addon4_AL01_Sidi";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.FinlandFinn)
                    {
                        text = "Addon3_FI01_Suomussalmi";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.FinlandSoviet)
                    {
                        text = "Addon3_SU01_Suomussalmi";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.PacificJapan)
                    {
                        text = "Addon2_JP01_Wake";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.PacificUs)
                    {
                        text = "Addon2_US01_Guadalcanal";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.DunkirkGerman)
                    {
                        text = "Addon1_GE01";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.DunkirkAllied)
                    {
                        text = "Addon1_AL01";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.German)
                    {
                        text = "GE02";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.Allied)
                    {
                        text = "AL01";
                    }
                    else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.Soviet)
                    {
                        text = "SU01";
                    }
                    foreach (RectTransform rectTransform in list)
                    {
                        if (rectTransform.name == text)
                        {
                            rectTransform.GetComponent<UnityEngine.UI.Button>().Select();
                            break;
                        }
                    }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Dispatches a button click by MenuType after a click sound. Clicks are ignored while a panel
    /// is open. Most submenu calls pass isControllerMode as saveLastSelected, so focus is saved
    /// only where a controller needs it restored.
    /// </summary>
    internal void OnClick(int type)
    {
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null)
        {
            return;
        }
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        switch ((MenuType)type)
        {
            case MenuType.MainCampaign:
                this.SelectSinglePlayer(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.DLC1Campaign:
                this.SelectDLCCampaign(CampaignPack.Addon1, MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.DLC2Campaign:
                this.SelectDLCCampaign(CampaignPack.Addon2, MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.DLC3Campaign:
                this.SelectDLCCampaign(CampaignPack.Addon3, MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.DLC4Campaign:
                this.SelectDLCCampaign(CampaignPack.Addon4, MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.Tutorial:
                this.StartTutorial();
                break;
            case MenuType.GermanCampaign:
                this.SelectCampaignButton(CampaignPack.BaseGame, Campaign.German);
                break;
            case MenuType.SovietCampaign:
                this.SelectCampaignButton(CampaignPack.BaseGame, Campaign.Soviet);
                break;
            case MenuType.AlliedCampaign:
                this.SelectCampaignButton(CampaignPack.BaseGame, Campaign.Allied);
                break;
            case MenuType.DunkirkGermanCampaign:
                this.SelectCampaignButton(CampaignPack.Addon1, Campaign.DunkirkGerman);
                break;
            case MenuType.DunkirkAlliedCampaign:
                this.SelectCampaignButton(CampaignPack.Addon1, Campaign.DunkirkAllied);
                break;
            case MenuType.PacificJapanCampaign:
                this.SelectCampaignButton(CampaignPack.Addon2, Campaign.PacificJapan);
                break;
            case MenuType.PacificUsCampaign:
                this.SelectCampaignButton(CampaignPack.Addon2, Campaign.PacificUs);
                break;
            case MenuType.FinlandFinnCampaign:
                this.SelectCampaignButton(CampaignPack.Addon3, Campaign.FinlandFinn);
                break;
            case MenuType.FinlandSovietCampaign:
                this.SelectCampaignButton(CampaignPack.Addon3, Campaign.FinlandSoviet);
                break;
            case MenuType.AfricaAxisCampaign:
                this.SelectCampaignButton(CampaignPack.Addon4, Campaign.AfricaAxis);
                break;
            case MenuType.AfricaAlliedCampaign:
                this.SelectCampaignButton(CampaignPack.Addon4, Campaign.AfricaAllied);
                break;
            // Bonus missions and skirmish always save the current focus, whatever the input mode.
            case MenuType.BonusMissions:
                this.SelectBonusMissions(true, false);
                break;
            case MenuType.Skirmish:
                this.SelectSkirmish(true, false);
                break;
            case MenuType.Multiplayer:
                this.SelectMultiplayerButton(MonoBehaviourSingleton<Controller>.instance.isControllerMode, true);
                break;
            case MenuType.Internet:
                this.SelectMultiplayer(MPUIState.LobbyMenu, false, false);
                break;
            case MenuType.QuickMatch:
                this.SelectMultiplayer(MPUIState.QuickMatch, false, false);
                break;
            case MenuType.LAN:
                this.SelectMultiplayer(MPUIState.LobbyMenu, true, false);
                break;
            case MenuType.ResetProfile:
                this.ResetProfile();
                break;
            case MenuType.ResetAchievements:
                this.ResetAchievements();
                break;
            case MenuType.FinishMissions:
                this.FinishMissions();
                break;
            case MenuType.FinishMissions3Star:
                this.FinishMissions3Star();
                break;
            case MenuType.ResetSettingsToDefault:
                this.ResetSettingsToDefault();
                break;
            case MenuType.ShowReplays:
                this.ShowReplays();
                break;
            case MenuType.ToggleAddonAvailability:
                this.ToggleAddonAvailability();
                break;
            case MenuType.Settings:
                this.SelectSettings(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.Load:
                this.OpenLoadMenu();
                break;
            case MenuType.Quit:
                this.ExitGameButton();
                break;
            case MenuType.Extras:
                this.SelectExtras(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
                break;
            case MenuType.Mods:
                this.SelectMods();
                break;
            case MenuType.Profile:
                this.SelectProfileButton();
                break;
            case MenuType.MissionExtras:
                this.OpenMissionExtrasMenu();
                break;
            case MenuType.Credits:
                this.OpenCreditsMenu();
                break;
            case MenuType.Game:
                this.OpenSettingsMenu(SettingsUI.SubGroup.Gameplay);
                break;
            case MenuType.Control:
                this.OpenSettingsMenu(SettingsUI.SubGroup.Control);
                break;
            // All three layout entries open the same layout panel and pass the entry's type to
            // choose the layout.
            case MenuType.ControllerLayout:
            case MenuType.WirelessControllerLayout:
            case MenuType.MouseAndKeyboard:
                this.OpenLayoutMenu((MenuType)type);
                break;
            case MenuType.Graphics:
                this.OpenSettingsMenu(SettingsUI.SubGroup.Graphics);
                break;
            case MenuType.Language:
                this.OpenSettingsMenu(SettingsUI.SubGroup.Language);
                break;
            case MenuType.Sound:
                this.OpenSettingsMenu(SettingsUI.SubGroup.Sound);
                break;
            case MenuType.Debug:
                this.OpenSettingsMenu(SettingsUI.SubGroup.Debug);
                break;
        }
    }

    /// <summary>
    /// Handles a click on a button that is not interactable. It plays the click sound; DLC campaign
    /// types need nothing more, and any other type is logged as an error.
    /// </summary>
    internal void OnDisabledClick(int type)
    {
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null)
        {
            return;
        }
        MetaGameSingleton<CommonUI>.instance.PlayClickSound();
        switch ((MenuType)type)
        {
            case MenuType.DLC1Campaign:
            case MenuType.DLC2Campaign:
            case MenuType.DLC3Campaign:
            case MenuType.DLC4Campaign:
                break;
            default:
                Debug.LogError("No such type supported");
                break;
        }
    }

    /// <summary>
    /// On the top-level list, highlighting the base campaign or a DLC entry shows that pack's logo.
    /// CampaignPack.COUNT stands for "no pack"; in that case the fixed edition logo is shown when
    /// battleFieldEditon is true, and otherwise the sub-logo is hidden.
    /// </summary>
    internal void OnHighlight(int type)
    {
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null || !this.isInMainMenu)
        {
            return;
        }
        CampaignPack campaignPack = CampaignPack.COUNT;
        switch ((MenuType)type)
        {
            case MenuType.MainCampaign:
                // In the edition mode the base campaign keeps COUNT, so it falls through to the
                // edition logo below.
                if (!this.battleFieldEditon)
                {
                    campaignPack = CampaignPack.BaseGame;
                }
                break;
            case MenuType.DLC1Campaign:
                campaignPack = CampaignPack.Addon1;
                break;
            case MenuType.DLC2Campaign:
                campaignPack = CampaignPack.Addon2;
                break;
            case MenuType.DLC3Campaign:
                campaignPack = CampaignPack.Addon3;
                break;
            case MenuType.DLC4Campaign:
                campaignPack = CampaignPack.Addon4;
                break;
        }
        // Any real pack compares below COUNT. For example DLC1Campaign gives Addon1 and the path
        // "UI/MainMenuUI/DLC/Addon1Logo".
        if (campaignPack < CampaignPack.COUNT)
        {
            this.LoadLogoImage("UI/MainMenuUI/DLC/" + campaignPack.ToString() + "Logo");
            return;
        }
        if (this.battleFieldEditon)
        {
            this.LoadLogoImage("UI/MainMenuUI/DLC/Xbox_europian_battlefields_edition_logo");
            return;
        }
        this.currentSubLogo.gameObject.SetActive(false);
    }

    /// <summary>
    /// Always shows the sub-logo, but loads a sprite from Resources only when the path differs from
    /// the one cached in currentSubLogoName.
    /// </summary>
    private void LoadLogoImage(string fileName)
    {
        this.currentSubLogo.gameObject.SetActive(true);
        if (this.currentSubLogoName == fileName)
        {
            return;
        }
        this.currentSubLogoName = fileName;
        this.currentSubLogo.sprite = Resources.Load<Sprite>(fileName);
    }

    /// <summary>
    /// Hides the sub-logo when a top-level button loses its highlight, except in the edition mode.
    /// </summary>
    internal void OnNormal(int type)
    {
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null || !this.isInMainMenu)
        {
            return;
        }
        if (!this.battleFieldEditon)
        {
            this.currentSubLogo.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Opens the settings panel on the given group. In controller mode it saves submenu focus
    /// before opening and sets the skip flag afterwards, so the confirming press is not handled
    /// again. The layout, extras and credits openers below follow the same pattern.
    /// </summary>
    private void OpenSettingsMenu(SettingsUI.SubGroup group)
    {
        if (this.startInputDelay > 0)
        {
          return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MonoBehaviourSingleton<SettingsUI>.instance.selectedSubGroup = group;
        MonoBehaviourSingleton<SettingsUI>.instance.SetActive(true);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    private void OpenLayoutMenu(MenuType menuType)
    {
        if (this.startInputDelay > 0)
        {
          return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MonoBehaviourSingleton<LayoutsUI>.instance.SetActive(true, menuType);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    private void OpenMissionExtrasMenu()
    {
        if (this.startInputDelay > 0)
        {
          return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MonoBehaviourSingleton<MissionExtrasUI>.instance.SetActive(true);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    private void OpenCreditsMenu()
    {
        if (this.startInputDelay > 0)
        {
          return;
        }
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            this.lastSubSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
        }
        MonoBehaviourSingleton<CreditsUI>.instance.SetActive(true);
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
        }
    }

    private void UpdateWelcome()
    {
        
    }

    public void OpenURL()
    {
    }

    public void CloseWelcome()
    {
        this.UpdateWelcome();
    }

    /// <summary>
    /// Sends a one-time analytics event: the PlayerPrefs flag is set to 1 and saved before sending,
    /// so later calls return at the first check. The Facebook and newsletter senders below work the
    /// same way with their own keys.
    /// </summary>
    private void SendWelcomeSteamAnalytics()
    {
        if (PlayerPrefs.GetInt("WelcomeSteamAnalytics", 0) != 0)
        {
            return;
        }
        PlayerPrefs.SetInt("WelcomeSteamAnalytics", 1);
        PlayerPrefs.Save();
        UnityEngine.Analytics.Analytics.CustomEvent(AnalyticsType.General.ToString(), new Dictionary<string, object>
        {
            {
                AnalyticsSubType.WelcomeSteamAnalytics.ToString(),
                "WelcomeSteamAnalytics"
            }
        });
    }

    private void SendFacebookAnalytics()
    {
        if (PlayerPrefs.GetInt("FacebookAnalytics", 0) != 0)
        {
            return;
        }
        PlayerPrefs.SetInt("FacebookAnalytics", 1);
        PlayerPrefs.Save();
        UnityEngine.Analytics.Analytics.CustomEvent(AnalyticsType.General.ToString(), new Dictionary<string, object>
        {
            {
                AnalyticsSubType.FacebookAnalytics.ToString(),
                "FacebookAnalytics"
            }
        });
    }

    private void SendNewsletterAnalytics()
    {
        if (PlayerPrefs.GetInt("NewsletterAnalytics", 0) != 0)
        {
            return;
        }
        PlayerPrefs.SetInt("NewsletterAnalytics", 1);
        PlayerPrefs.Save();
        UnityEngine.Analytics.Analytics.CustomEvent(AnalyticsType.General.ToString(), new Dictionary<string, object>
        {
            {
                AnalyticsSubType.NewsletterAnalytics115.ToString(),
                "NewsletterAnalytics115"
            }
        });
    }

    /// <summary>
    /// ContextMenu lets this run from the component's Inspector menu. It is also reached through
    /// the profile submenu via OnClick. It resets the profile, the achievements and the language.
    /// </summary>
    [ContextMenu("Reset profile")]
    private void ResetProfile()
    {
        MetaGameSingleton<PlayerProfile>.instance.ResetProfile();
        MetaGameSingleton<AchievementSystem>.instance.Reset();
        MonoBehaviourSingleton<Localization>.instance.ResetLanguage();
    }

    [ContextMenu("Reset achievements")]
    private void ResetAchievements()
    {
        MetaGameSingleton<AchievementSystem>.instance.Reset();
    }

    [ContextMenu("Finish missions")]
    private void FinishMissions()
    {
        // Passes 1 to FinishAllMission, where FinishMissions3Star passes 3.
        MetaGameSingleton<PlayerProfile>.instance.FinishAllMission(1);
    }

    [ContextMenu("Finish missions 3 star")]
    private void FinishMissions3Star()
    {
        MetaGameSingleton<PlayerProfile>.instance.FinishAllMission(3);
    }

    [ContextMenu("Reset settings")]
    private void ResetSettingsToDefault()
    {
        // Both flags passed to ResetToDefaults are true.
        MonoBehaviourSingleton<SettingsUI>.instance.ResetToDefaults(true, true);
    }

    private void ShowReplays()
    {
        Debug.Log("TODO: ShowReplays");
    }

    [ContextMenu("Toggle addon availability")]
    private void ToggleAddonAvailability()
    {
    }

    /// <summary>
    /// Serializable, so each scene object reference can be assigned in the Inspector on the public
    /// mainMenuPanel field. The methods above read these objects and switch them on and off.
    /// </summary>
    [Serializable]
    public struct MainMenuPanel
    {
        public GameObject panel;
        public GameObject buttonPanel;
        public GameObject backgroundGerman;
        public GameObject backgroundSoviet;
        public GameObject backgroundAllied;
        public GameObject backgroundBritish;
        public GameObject backgroundNeutral;
        public GameObject backgroundFinn;
        public GameObject backgroundJapan;
        public GameObject menu;
        public GameObject quitButton;
        public GameObject quitToTitleButtonController;
        public GameObject backButton;
        public GameObject backButtonController;
        public GameObject selectButtonController;
        public GameObject welcomeMessage;
        public GameObject modButton;
        public GameObject modButtonController;
        public GameObject loadButton;
        public GameObject loadButtonController;
        public GameObject facebookButton;
        public GameObject facebookTooltip;
        public GameObject newsletterButton;
        public GameObject newsletterTooltip;
        public GameObject logo;
        public GameObject logoXBOX;
        public UnityEngine.UI.Image subLogo;
        public UnityEngine.UI.Image subLogoXBOX;
        public GameObject socialButtonController;
        public GameObject socialButtons;
    }
}
