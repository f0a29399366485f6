/*
 * Drives the end-of-mission results panel and the in-game star progress bar, sharing the same
 * earnedStar and maxProgress values that UpdateProgress refreshes. OnAwake caches the bar widths
 * and the full star size. On each ClientUpdate call, UpdateIngame redraws the in-game bar and
 * stars, and UpdateAnim animates the results bar and stars once Show has set currentStar to 0.
 * Show fills the title, score, badge counts, per-unit statistics and, in multiplayer, the team
 * rows, then picks the first tab. SetState swaps the badge, summary and team tabs, and controller
 * shoulder buttons cycle through them.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ResultsMenuUI : MonoBehaviourSingleton<ResultsMenuUI>
{
    /// <summary>
    /// Tabs of the results panel; SetState activates the panel whose value matches, so Init would
    /// leave all three hidden.
    /// </summary>
    public enum MenuState
    {
        Init,
        Badge,
        Summary,
        Teams
    }

    public GameObject panel;

    public Text title;
    public Image starIcon;
    public Text star;
    public Text score;
    /// <summary>
    /// Show and UpdateCurrentStar index the first maxStar entries, and OnAwake reads the size of
    /// the first, so at least three are expected.
    /// </summary>
    public GameObject[] stars;
    /// <summary>
    /// Indexed like stars; Show plays "Start" on each, and UpdateCurrentStar plays "Play" when that
    /// star's fill reaches 1.
    /// </summary>
    public Animator[] starAnimators;

    public GameObject badge;
    public GameObject summary;
    public GameObject team;
    /// <summary>
    /// Multiplayer result rows: even lobby slots fill the even indices and odd lobby slots the odd
    /// ones, in lobby order.
    /// </summary>
    public GameObject[] slots;

    public Text badgeName;
    public Text badgeDescription;

    public Image badgeButtonImage;
    public Image summaryButtonImage;
    public Image teamButtonImage;

    public GameObject badgeSelectedButton;
    public GameObject summarySelectedButton;
    public GameObject teamSelectedButton;

    public GameObject replayButton;
    public GameObject loadButton;
    public GameObject replayButtonController;
    public GameObject loadButtonController;

    /// <summary>
    /// Shoulder-button hint images, enabled only in controller mode by ClientUpdate; Show moves
    /// them for the two-tab or three-tab layout.
    /// </summary>
    public Image PS4L1;
    public Image PS4R1;

    public Text debugScoreText;
    public AudioClip starSound;
    public AudioClip missionFailed;

    public Image defeatImage;
    public Image tutorialImage;
    public Image multiplayerImage;

    public Image starBackground1;
    public Image starBackground2;

    public GameObject selectBadge;
    internal bool isActive;

    //bar
    public GameObject barLeft;
    public GameObject barMid;
    public GameObject barRight;
    private RectTransform rectTransform;
    private RectTransform rectRightTransform;
    /// <summary>
    /// Full laid-out width of barMid, captured before UpdateBar first resizes it; a progress of 1
    /// maps to this width.
    /// </summary>
    private float barWidth;

    /// <summary>
    /// Animated fill of the results bar, moved toward maxProgress by barSpeed on each UpdateAnim
    /// call.
    /// </summary>
    private float currentProgress = 0f;
    /// <summary>
    /// Ratio of total score to the third-star threshold, clamped to at most 1; it is the target for
    /// both the results bar and the in-game bar.
    /// </summary>
    private float maxProgress = 0f;
    /// <summary>
    /// At 0.005 per call, filling from 0 to 1 takes 200 UpdateAnim calls.
    /// </summary>
    private const float barSpeed = 0.005f;
    private const float animStartDelay = 1.5f; //Wait for other UI to be closed!
    /// <summary>
    /// Counts down in unscaled seconds before the results animation starts; LevelExit re-arms it
    /// for the next Show.
    /// </summary>
    private float animStartTimer = animStartDelay;
    /// <summary>
    /// At 0.02 per call a star needs about 50 calls to fill.
    /// </summary>
    private const float starAnimSpeed = 0.02f;
    private const int maxStar = 3;
    /// <summary>
    /// Fill fraction from 0 to 1 for each results star, used to scale the star's height.
    /// </summary>
    private float[] starsState = new float[maxStar];
    /// <summary>
    /// Index of the star being animated; -1 stops UpdateAnim, and Show sets it to 0 only for a
    /// victory in a training mission.
    /// </summary>
    private int currentStar = -1;

    // Statistics panel
    public GameObject[] badges;
    public Text[] destroyedTexts;
    public Text[] lostTexts;
    /// <summary>
    /// Stars earned so far, refreshed by UpdateProgress and read by both the in-game stars and
    /// UpdateCurrentStar.
    /// </summary>
    private int earnedStar;

    // stars
    private Vector2 sizeDelta;

    // ingame
    public Image[] starsIngame;
    public Image[] starsSilverIngame;

    //bar
    public GameObject barMidIngame;
    public GameObject barRightIngame;
    private RectTransform rectTransformIngame;
    private RectTransform rectRightTransformIngame;
    private float barWidthIngame;

    private float currentIngameProgress = 0f;

    /// <summary>
    /// Caches the sizes before anything resizes the bars or stars, and hides the results stars
    /// until Show.
    /// </summary>
    protected override void OnAwake()
    {
        sizeDelta = stars[0].GetComponent<RectTransform>().sizeDelta;

        rectTransform = barMid.GetComponent<RectTransform>();
        barWidth = rectTransform.sizeDelta.x;
        rectRightTransform = barRight.GetComponent<RectTransform>();

        rectTransformIngame = barMidIngame.GetComponent<RectTransform>();
        barWidthIngame = rectTransformIngame.sizeDelta.x;
        rectRightTransformIngame = barRightIngame.GetComponent<RectTransform>();

        for (int i = 0, iMax = stars.Length; i < iMax; ++i)
        {
            stars[i].SetActive(false);
        }
    }

    internal void ClientStart()
    {
        // Gives the in-game bar and stars their first values.
        UpdateIngame();
    }

    internal void SetFocus()
    {
        // Makes the results panel the panel that CommonUI treats as current.
        MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
    }

    /// <summary>
    /// Show calls UpdateIngame before resetting earnedStar to 0; outside GE01 and multiplayer, the
    /// next UpdateIngame call from ClientUpdate restores it before UpdateAnim reads it.
    /// </summary>
    internal void Show(MetaGame.GameState gameState, bool isEasyMode)
    {
        MetaGameSingleton<InGameUI>.instance.ShowUI(true);
        SetActive(true);

        for (int i = 0, iMax = stars.Length; i < iMax; ++i)
        {
            stars[i].SetActive(true);
            // The ImageSilver child of each star is shown only in easy mode.
            if (!isEasyMode)
            {
                stars[i].transform.Find("ImageSilver").gameObject.SetActive(false);
            }
            else
            {
                stars[i].transform.Find("ImageSilver").gameObject.SetActive(true);
            }
        }

        // Clearing the selection lets ClientUpdate pick badge 0 as the first selection in
        // controller mode.
        MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);

        UpdateIngame();

        MetaGameSingleton<MetaGame>.instance.SetState(gameState);
        MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);

        // True for any mission other than GE01 outside multiplayer; it gates the score, star
        // count, results bar and star animation.
        bool trainingMission = MetaGameSingleton<MetaGame>.instance.currentMission != Missions.GE01 && !Multiplayer.instance.IsMultiplayerGame;
        starBackground1.enabled = (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory) && trainingMission;
        starBackground2.enabled = (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory) && MetaGameSingleton<MetaGame>.instance.currentChallenge != ChallengeType.None && !Multiplayer.instance.IsMultiplayerGame;

        //Play the panel animation
        panel.GetComponent<Animator>().Play("FadeIn");

        // When a message box is open, the panel becomes its parent rather than taking focus, so
        // the box keeps focus.
        if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive)
        {
            MonoBehaviourSingleton<MessageBoxUI>.instance.parent = panel;
        }
        else
        {
            MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
        }

        for (int i = 0; i < maxStar; ++i)
        {
            // Collapses each star to a height of 0.01 so that UpdateCurrentStar can grow it from
            // almost nothing up to sizeDelta.y.
            stars[i].GetComponent<RectTransform>().sizeDelta = new Vector2(sizeDelta.x ,0.01f);
        }

        multiplayerImage.enabled = Multiplayer.instance.IsMultiplayerGame;

        // star
        starIcon.enabled = trainingMission && !GameParams.IsBonusMission(MetaGameSingleton<MetaGame>.instance.currentMission);
        // Cleared together with the texts so a defeat or tutorial result shows no stars or score.
        earnedStar = 0;
        star.text = string.Empty;
        score.text = string.Empty;
        barLeft.SetActive(MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory && trainingMission);
        barMid.SetActive(MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory && trainingMission);
        barRight.SetActive(MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory && trainingMission);

        tutorialImage.enabled = MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory && !trainingMission;

        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory)
        {
            title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Victory!");
            defeatImage.enabled = false;

            if (trainingMission)
            {
                // Scores are logged before GetTotalScore is read for the score text.
                MonoBehaviourSingleton<StatisticsSystem>.instance.LogScores();
                score.text = MonoBehaviourSingleton<StatisticsSystem>.instance.GetTotalScore().ToString();
                if (!GameParams.IsBonusMission(MetaGameSingleton<MetaGame>.instance.currentMission))
                {
                    star.text = MetaGameSingleton<PlayerProfile>.instance.GetAvaliableStars().ToString();
                }
                // Starting at star 0 arms UpdateAnim; the star states and animators are reset so
                // that a replay animates from scratch.
                currentStar = 0;

                //play star animations
                for (int i = 0; i < maxStar; ++i)
                {
                    starsState[i] = 0;
                    starAnimators[i].Play("Start");
                }
            }
            else
            {
                // A victory outside training missions keeps the animation off.
                currentStar = -1;
            }
        }
        else
        {
            title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Defeat!");
            MetaGameSingleton<InGameUI>.instance.audioSource.PlayOneShot(missionFailed);
        }

        // set badges
        for (int i = 0; i < Enum.GetValues(typeof(BadgeType)).Length; ++i)
        {
            BadgeType badge = (BadgeType)i;
            int badgeNumber = MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(badge);

            // Earned badges show their count in the Background child; a count of zero hides both
            // the Selected and Background children.
            if (badgeNumber > 0)
            {
                badges[i].transform.Find("Selected").gameObject.SetActive(true);
                badges[i].transform.Find("Background").Find("Text").GetComponent<Text>().text = badgeNumber.ToString();
                badges[i].transform.Find("Background").gameObject.SetActive(true);
            }
            else
            {
                badges[i].transform.Find("Selected").gameObject.SetActive(false);
                badges[i].transform.Find("Background").gameObject.SetActive(false);
            }
        }

        // set statistics

        int playerId = (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer;

        int j = 0;
        // Stops when destroyedTexts runs out; lostTexts is indexed the same way, so it must be at
        // least as long.
        foreach (DestroyedUnitType e in Enum.GetValues(typeof(DestroyedUnitType)))
        {
            if (j >= destroyedTexts.Length) break;

            if (Multiplayer.instance.IsMultiplayerGame)
            {
                string multiplayerText = MonoBehaviourSingleton<StatisticsSystem>.instance.playerStats[playerId].destroyedUnits[(int)e].ToString();

                int destroyedAlliedUnitNumber = MonoBehaviourSingleton<StatisticsSystem>.instance.playerStats[playerId].destroyedAlliledUnits[(int)e];
                // Allied kills are appended in parentheses, so 5 enemy and 2 allied units read
                // "5(2)".
                if (destroyedAlliedUnitNumber > 0)
                {
                    multiplayerText += "(" + MonoBehaviourSingleton<StatisticsSystem>.instance.playerStats[playerId].destroyedAlliledUnits[(int)e].ToString() + ")";
                }

                destroyedTexts[j].text = multiplayerText;
                lostTexts[j].text = MonoBehaviourSingleton<StatisticsSystem>.instance.playerStats[playerId].lostUnits[(int)e].ToString();
            }
            else
            {
                destroyedTexts[j].text = MonoBehaviourSingleton<StatisticsSystem>.instance.destroyedUnits[(int)e].ToString();
                lostTexts[j].text = MonoBehaviourSingleton<StatisticsSystem>.instance.lostUnits[(int)e].ToString();
            }
            ++j;
        }

        if (Multiplayer.instance.IsMultiplayerGame)
        {
            summaryButtonImage.transform.Find("Text").gameObject.GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("MultiplayerTab");

            SetState(MenuState.Teams);

            // Separate cursors for the two columns. With lobby slots 0 to 3 filled, each lands on
            // the same index; if slot 2 is empty, slot 4 takes slots[2].
            int teamOffset = 0;
            int opponentOffset = 1;

            // Every row is hidden first, so rows for empty or open lobby slots stay hidden.
            for (int i = 0, imax = Multiplayer.instance.lobbySettings.slots.Length; i < imax; ++i)
            {
                slots[i].SetActive(false);
            }

            for (int i = 0, imax = Multiplayer.instance.lobbySettings.slots.Length; i < imax; ++i)
            {
                if (Multiplayer.instance.lobbySettings.IsHuman(i) ||
                    Multiplayer.instance.lobbySettings.IsComputer(i))
                {
                    GameObject slot = null;

                    if (i % 2 == 0)
                    {
                        slot = slots[teamOffset];
                        teamOffset += 2;
                    }
                    else
                    {
                        slot = slots[opponentOffset];
                        opponentOffset += 2;
                    }

                    // Null when no MultiplayerPrototype exists or no general matches the selected
                    // id; the doctrine text then shows the literal "GeneralType".
                    MultiplayerGeneral playerGeneral = MultiplayerPrototype.instance ? Array.Find(MultiplayerPrototype.instance.generals, g => g.GID == Multiplayer.instance.lobbySettings.slots[i].selectedGeneralID) : null;

                    slot.SetActive(true);
                    // The icon is copied from the in-game multiplayer panel's "Player" child
                    // numbered i + 1.
                    slot.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = MetaGameSingleton<InGameUI>.instance.multiPanel.transform.Find("Player" + (i + 1)).Find("Image").gameObject.GetComponent<Image>().sprite;
                    slot.transform.Find("Name").gameObject.GetComponent<Text>().text = Multiplayer.instance.GetPlayerOrComputerName((PlayerId)i);
                    slot.transform.Find("Doctrine").gameObject.GetComponent<Text>().text = playerGeneral == null ? "GeneralType" : MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(playerGeneral.uiInfo.shortRoleName);
                    slot.transform.Find("DestroyedUnits").gameObject.GetComponent<Text>().text = MonoBehaviourSingleton<StatisticsSystem>.instance.GetDestroyedUnitsNumber(i).ToString();
                    slot.transform.Find("LostUnits").gameObject.GetComponent<Text>().text = MonoBehaviourSingleton<StatisticsSystem>.instance.GetLostUnitsNumber(i).ToString();
                    slot.transform.Find("Score").gameObject.GetComponent<Text>().text = MonoBehaviourSingleton<StatisticsSystem>.instance.GetMultiplayerTotalScore((PlayerId)i).ToString();
                }
            }

            // Three-tab layout positions; the single-player branch uses wider two-tab positions
            // and hides the team tab.
            PS4L1.gameObject.transform.localPosition = new Vector3(-423f, 160f, 0f);
            PS4R1.gameObject.transform.localPosition = new Vector3(430f, 160f, 0f);
            badgeButtonImage.gameObject.transform.localPosition = new Vector3(-236f, 160f, 0f);
            summaryButtonImage.gameObject.transform.localPosition = new Vector3(5f, 160f, 0f);
            teamButtonImage.gameObject.SetActive(true);

            badgeSelectedButton.transform.localPosition = new Vector3(-236f, 160f, 0f);
            summarySelectedButton.transform.localPosition = new Vector3(5f, 160f, 0f);
            teamSelectedButton.SetActive(true);
        }
        else
        {
            // Outside multiplayer the summary tab is relabelled and the panel opens on the badge
            // tab.
            summaryButtonImage.transform.Find("Text").gameObject.GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("SkillRation");

            PS4L1.gameObject.transform.localPosition = new Vector3(-380f, 160f, 0f);
            PS4R1.gameObject.transform.localPosition = new Vector3(380f, 160f, 0f);
            badgeButtonImage.gameObject.transform.localPosition = new Vector3(-155f, 160f, 0f);
            summaryButtonImage.gameObject.transform.localPosition = new Vector3(155f, 160f, 0f);
            teamButtonImage.gameObject.SetActive(false);

            badgeSelectedButton.transform.localPosition = new Vector3(-155f, 160f, 0f);
            summarySelectedButton.transform.localPosition = new Vector3(155f, 160f, 0f);
            teamSelectedButton.SetActive(false);

            SetState(MenuState.Badge);
        }

        // Runs after the layout so the button set matches the game type and input mode.
        UpdateControllerState();
        UpdateBar();
    }

    /// <summary>
    /// Stops the results animation and re-arms the start delay before hiding the panel.
    /// </summary>
    internal void LevelExit()
    {
        currentStar = -1;
        animStartTimer = animStartDelay;
        SetActive(false);
    }

    /// <summary>
    /// Exactly one content panel and tab image is active; in controller mode the matching
    /// MenuButton is highlighted and the others are set back to normal.
    /// </summary>
    private void SetState(MenuState state)
    {
        badge.SetActive(state == MenuState.Badge);
        summary.SetActive(state == MenuState.Summary);
        team.SetActive(state == MenuState.Teams);

        badgeButtonImage.enabled = (state == MenuState.Badge);
        summaryButtonImage.enabled = (state == MenuState.Summary);
        teamButtonImage.enabled = (state == MenuState.Teams);

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            if (state == MenuState.Badge)
            {
                badgeButtonImage.GetComponent<MenuButton>().SetHightlight();
            }
            else
            {
                badgeButtonImage.GetComponent<MenuButton>().SetNormal();
            }

            if (state == MenuState.Summary)
            {
                summaryButtonImage.GetComponent<MenuButton>().SetHightlight();
            }
            else
            {
                summaryButtonImage.GetComponent<MenuButton>().SetNormal();
            }

            if (state == MenuState.Teams)
            {
                teamButtonImage.GetComponent<MenuButton>().SetHightlight();
            }
            else
            {
                teamButtonImage.GetComponent<MenuButton>().SetNormal();
            }
        }
    }

    public void OnBadgeButton()
    {
        SetState(MenuState.Badge);
    }

    public void OnSummaryButton()
    {
        SetState(MenuState.Summary);
    }

    public void OnTeamButton()
    {
        SetState(MenuState.Teams);
    }

    public void OnSelectedBadge(int badge)
    {
    }

    /// <summary>
    /// A bonus mission replays at once. A single-player defeat without easy mode asks whether to
    /// restart on easy: yes turns easy mode on and replays, back replays as before. Other cases
    /// hide the panel, rerun the skirmish setup for multiplayer skirmishes, replay and clear the
    /// current panel.
    /// </summary>
    public void ReplayGame()
    {
        if (GameParams.IsBonusMission(MetaGameSingleton<MetaGame>.instance.currentMission))
        {
            MetaGameSingleton<InGameUI>.instance.ReplayButtonEvent();
        }
        else if (!Multiplayer.instance.IsMultiplayerGame && !MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected
            && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Defeat)
        {
            MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesNo, "RestartOnEasy", true);

            MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = new Action(() =>
            {
                MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected = true;
                MetaGameSingleton<InGameUI>.instance.ReplayButtonEvent();
            });
            MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = new Action(() =>
            {
                MetaGameSingleton<InGameUI>.instance.ReplayButtonEvent();
            });
        }
        else
        {
            SetActive(false);

            if (Multiplayer.instance.IsMultiplayerGame)
            {
                if (Multiplayer.instance.type == MultiplayerGameType.Skirmish)
                {
                    Multiplayer.instance.ReplaySkirmish();
                }
            }

            MetaGameSingleton<InGameUI>.instance.ReplayButtonEvent();

            MetaGameSingleton<CommonUI>.instance.currentPanel = null;
        }
    }

    /// <summary>
    /// Example with earnedStar 2: star 0 fills over about 50 calls, plays "Play" and hands over to
    /// star 1; star 1 fills and, since 1 is not below earnedStar - 1, stays current and is held at
    /// full height on later calls.
    /// </summary>
    private void UpdateCurrentStar()
    {
        if (currentStar > earnedStar)
        {
            return;
        }

        // The sound plays only on the first call for each star, because the state leaves 0 right
        // after.
        if (starsState[currentStar] == 0.0f)
        {
            MetaGameSingleton<InGameUI>.instance.audioSource.PlayOneShot(starSound);
        }

        if (starsState[currentStar] < 1)
        {
            starsState[currentStar] += starAnimSpeed;

            // Clamped to exactly 1 because repeated additions of 0.02 in float arithmetic need not
            // land on 1.
            if (starsState[currentStar] >= 1)
            {
                starsState[currentStar] = 1.0f;
                starAnimators[currentStar].Play("Play");

                // Stops at the last earned star so that the index does not run past earnedStar -
                // 1.
                if (currentStar < earnedStar - 1)
                {
                    ++currentStar;
                }
                return;
            }
        }

        stars[currentStar].GetComponent<RectTransform>().sizeDelta = new Vector2(sizeDelta.x, sizeDelta.y * starsState[currentStar]);
    }

    /// <summary>
    /// The badge's enum name is the localization key for its title, and the same name plus "_Desc"
    /// is the key for its description; a badgeParams entry, if any, is formatted into that text.
    /// </summary>
    public void PointerEnterBadgeEvent(int badge)
    {
        var badgeType = (BadgeType)badge;

        // Find the appropriate badge name based on the badge type
        badgeName.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(badgeType.ToString());

        // Find the appropriate badge text based on the badge type
        string badgeText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(badgeType.ToString() + "_Desc");

        if (GameParams.MissionParams.badgeParams.ContainsKey(badgeType))
        {
            badgeText = string.Format(badgeText, GameParams.MissionParams.badgeParams[badgeType]);
        }

        // Set the badge text back
        badgeDescription.text = badgeText;
    }

    /// <summary>
    /// Does nothing outside controller mode; there it shows the badge text, moves the selectBadge
    /// frame onto the badge and selects its Toggle.
    /// </summary>
    public void SelectBadgeEvent(int badge)
    {
        if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            return;
        }

        PointerEnterBadgeEvent(badge);
        selectBadge.transform.position = badges[badge].transform.position;
        badges[badge].GetComponent<Toggle>().Select();
    }

    public void PointerExitSkill()
    {
    }

    /// <summary>
    /// Sets barMid's width to currentProgress times barWidth and places barRight at barMid's x plus
    /// that width; a progress of 0.5 with a barWidth of 200 gives a width of 100 and puts the cap
    /// 100 to the right.
    /// </summary>
    private void UpdateBar()
    {
        Vector2 size = rectTransform.sizeDelta;
        size.x = currentProgress * barWidth;
        rectTransform.sizeDelta = size;

        Vector3 rightPos = rectTransform.anchoredPosition;
        rightPos.x += size.x;
        rectRightTransform.anchoredPosition = rightPos;
    }

    private void UpdateIngameBar()
    {
        // The bar's grandparent container is hidden when the star-bar setting is off, in GE01, or
        // in multiplayer.
        barMidIngame.transform.parent.parent.gameObject.SetActive(GameplaySettings.starBarEnabled && MetaGameSingleton<MetaGame>.instance.currentMission != Missions.GE01 &&  !Multiplayer.instance.IsMultiplayerGame);

        // The in-game bar moves by 0.06 per call in either direction, so it can shrink; going from
        // 0 to 0.5 takes 9 calls, with the last step clamped from 0.54.
        const float speed = 0.06f;
        if (currentIngameProgress > maxProgress)
        {
            currentIngameProgress -= speed;
            if (currentIngameProgress < maxProgress)
            {
                currentIngameProgress = maxProgress;
            }
        }
        else if (currentIngameProgress < maxProgress)
        {
            currentIngameProgress += speed;
            if (currentIngameProgress > maxProgress)
            {
                currentIngameProgress = maxProgress;
            }
        }

        Vector2 size = rectTransformIngame.sizeDelta;
        size.x = currentIngameProgress * barWidthIngame;
        rectTransformIngame.sizeDelta = size;

        Vector3 rightPos = rectTransformIngame.anchoredPosition;
        rightPos.x += size.x;
        rectRightTransformIngame.anchoredPosition = rightPos;
    }

    /// <summary>
    /// UpdateProgress runs first so that the bar and stars use fresh values; gold stars show in
    /// normal mode and silver stars in easy mode, and starsSilverIngame must be at least as long as
    /// starsIngame.
    /// </summary>
    private void UpdateIngame()
    {
        UpdateProgress();
        UpdateIngameBar();

        for (int i = 0, iMax = starsIngame.Length; i < iMax; ++i)
        {
            starsIngame[i].enabled = (i < earnedStar && !MonoBehaviourSingleton<GameLogic>.instance.isEasyMode);
            starsSilverIngame[i].enabled = (i < earnedStar && MonoBehaviourSingleton<GameLogic>.instance.isEasyMode);
        }
    }

    /// <summary>
    /// In GE01 or multiplayer the previous earnedStar and maxProgress values are kept unchanged.
    /// </summary>
    private void UpdateProgress()
    {
        if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.GE01 || Multiplayer.instance.IsMultiplayerGame)
        {
            return;
        }

        earnedStar = MonoBehaviourSingleton<MissionHelper>.instance.GetCurrentVictoryStarNumber();
        float totalScore = (float)MonoBehaviourSingleton<StatisticsSystem>.instance.GetTotalScore();

        // A score of 1500 against a threshold of 3000 gives 0.5, and 4500 gives 1.5, which is
        // clamped to 1; a threshold of zero or less gives 0 and avoids the division.
        if (MonoBehaviourSingleton<Mission>.instance.thirdStarThreshold > 0)
        {
            maxProgress = totalScore / (float)MonoBehaviourSingleton<Mission>.instance.thirdStarThreshold;
        }
        else
        {
            maxProgress = 0.0f;
        }

        if (maxProgress > 1.0f)
        {
            maxProgress = 1.0f;
        }

        if (MetaGameSingleton<PlayerProfile>.instance.isDeveloperMode)
        {
            debugScoreText.text = totalScore.ToString();
        }
        else if (debugScoreText.text.Length > 0)
        {
            debugScoreText.text = string.Empty;
        }
    }

    /// <summary>
    /// Uses unscaled time so that the delay runs down even if the time scale is 0; after the delay
    /// the bar steps up by barSpeed, and a target lower than the current fill snaps it down on the
    /// first step.
    /// </summary>
    private void UpdateAnim()
    {
        if (currentStar == -1)
        {
            return;
        }

        if (animStartTimer > 0.0f)
        {
            animStartTimer -= Time.unscaledDeltaTime;
            return;
        }

        if (currentProgress != maxProgress)
        {
            currentProgress += barSpeed;
            if (currentProgress > maxProgress)
            {
                currentProgress = maxProgress;
            }
        }

        UpdateBar();
        UpdateCurrentStar();
    }

    /// <summary>
    /// After the loader opens in Load mode, the flag is set on GameInput so its next update is
    /// skipped for this UI event.
    /// </summary>
    public void OpenLoadMenu()
    {
        loadButton.GetComponent<MenuButton>().SetNormal();
        MonoBehaviourSingleton<LoadSaveUI2>.instance.Init(LoadSaveUI2.Mode.Load);
        MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    /// <summary>
    /// Only single-player, non-bonus missions without an active mod record lastEarnedStar and
    /// request the diary after a victory; every case then hides the panel and returns to the main
    /// menu.
    /// </summary>
    public void Next()
    {
        // Advance current progress mission

        // don't progress if there is a mod active
        if (!Multiplayer.instance.IsMultiplayerGame && !MetaGameSingleton<MetaGame>.instance.IsModActive() && !GameParams.IsBonusMission(MetaGameSingleton<MetaGame>.instance.currentMission))
        {
            MetaGameSingleton<PlayerProfile>.instance.lastEarnedStar = earnedStar;

            if ( MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory)
            {
                MetaGameSingleton<MetaGame>.instance.showDiary = true;
            }
        }
        SetActive(false);
        MetaGameSingleton<InGameUI>.instance.ReturnToMainMenuButtonEvent();
    }

    /// <summary>
    /// isActive mirrors the panel's active state, which ReplayGame and Next clear.
    /// </summary>
    internal void SetActive(bool state)
    {
        isActive = state;
        panel.SetActive(state);
    }

    /// <summary>
    /// Mouse and controller versions of the replay and load buttons are toggled so that only the
    /// set for the current input mode shows. Replay is offered outside multiplayer or in skirmish,
    /// and load only outside multiplayer.
    /// </summary>
    internal void UpdateControllerState()
    {
        MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);

        // Multiplayer supports bot replay
        bool isMultiplayerSkirmish = !Multiplayer.instance.IsMultiplayerGame || Multiplayer.instance.type == MultiplayerGameType.Skirmish;
        replayButton.SetActive(isMultiplayerSkirmish && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        loadButton.SetActive(!Multiplayer.instance.IsMultiplayerGame && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        replayButtonController.SetActive(isMultiplayerSkirmish && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        loadButtonController.SetActive(!Multiplayer.instance.IsMultiplayerGame && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
        replayButton.GetComponent<MenuButton>().SetNormal();
        loadButton.GetComponent<MenuButton>().SetNormal();

        selectBadge.SetActive(MonoBehaviourSingleton<Controller>.instance.isControllerMode);
    }

    internal void ClientUpdate()
    {
        // With no StatisticsSystem instance, nothing is updated.
        if (!MonoBehaviourSingleton<StatisticsSystem>.instance)
        {
            return;
        }

        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode && MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject == null)
        {
            SelectBadgeEvent(0);
        }

        UpdateIngame();
        UpdateAnim();

        PS4L1.enabled = MonoBehaviourSingleton<Controller>.instance.isControllerMode;
        PS4R1.enabled = MonoBehaviourSingleton<Controller>.instance.isControllerMode;

        // Controller navigation
        if (Multiplayer.instance.IsMultiplayerGame)
        {
            if (Input.GetKeyDown(KeyCode.JoystickButton4))
            {
                if (badge.activeSelf)
                {
                    OnTeamButton();
                }
                else if (summary.activeSelf)
                {
                    OnBadgeButton();
                }
                else
                {
                    OnSummaryButton();
                }
            }
            else if (Input.GetKeyDown(KeyCode.JoystickButton5))
            {
                if (badge.activeSelf)
                {
                    OnSummaryButton();
                }
                else if (summary.activeSelf)
                {
                    OnTeamButton();
                }
                else
                {
                    OnBadgeButton();
                }
            }
        }
        else
        {
            // With two tabs, either button toggles between badge and summary.
            if (Input.GetKeyDown(KeyCode.JoystickButton4) || Input.GetKeyDown(KeyCode.JoystickButton5))
            {
                if (badge.activeSelf)
                {
                    OnSummaryButton();
                }
                else
                {
                    OnBadgeButton();
                }
            }
        }
    }
}
