/*
 * Runs the loading screen. OnAwake finds its child elements by name, and Start picks a background
 * from the multiplayer state, mission, campaign or campaign pack. Every frame, Update stretches
 * the middle bar segment to MetaGame.loadProgress and moves the right cap to its end. FixedUpdate
 * either counts down to an automatic menu change when heading back to the main menu, or, once
 * loading reaches exactly 1, swaps the loading text for a continue prompt. After that it sets
 * isSpaceDown on Space or the controller button.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingUI : MonoBehaviourSingleton<LoadingUI>
{
    private Image background;
    private GameObject loadingText;
    private GameObject anyKeyText;
    private GameObject anim;

    private float barWidth;
    private GameObject loadMid;
    private RectTransform rectTransform;
    private GameObject loadRight;
    private RectTransform rectRightTransform;

    /// <summary>
    /// FixedUpdate ticks before the automatic menu change; at Unity's default 0.02 s step that is
    /// 1.2 seconds.
    /// </summary>
    private int counter = 60;

    internal bool autoContinue;
    internal bool isSpaceDown;
    internal bool loadSavedGame;

    /// <summary>
    /// Stays true until the continue prompt appears, so a key already held when loading finishes is
    /// ignored until it is released.
    /// </summary>
    private bool inputEventDisabled = true;

    protected override void OnAwake()
    {
        foreach (RectTransform trans in gameObject.transform.GetComponentsInChildren<RectTransform>(true))
        {
            if (trans.name == "Image")
                background = trans.gameObject.GetComponent<Image>();
            if (trans.name == "Loading")
                loadingText = trans.gameObject;
            else if (trans.name == "AnyKey")
                anyKeyText = trans.gameObject;
            else if (trans.name == "Anim")
                anim = trans.gameObject;
            else if (trans.name == "BarMid")
                loadMid = trans.gameObject;
            else if (trans.name == "BarRight")
                loadRight = trans.gameObject;
        }
        // The middle segment's authored width is taken as the full bar width that Update scales.
        rectTransform = loadMid.GetComponent<RectTransform>();
        barWidth = rectTransform.sizeDelta.x;
        rectRightTransform = loadRight.GetComponent<RectTransform>();
    }

    /// <summary>
    /// The first matching branch wins: multiplayer, then specific missions, then campaigns and
    /// packs. The Addon1 pack check therefore comes before the Pacific campaigns. If nothing
    /// matches, the authored sprite stays.
    /// </summary>
    private void Start()
    {
        if (Multiplayer.instance && Multiplayer.instance.IsMultiplayerGame)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_multiplayer");
        else if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.B01_Falais)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_germany");
        else if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.B02_BEL)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_allied");
        else if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.B03_DesertRaid)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_addon4_allied");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.AfricaAxis)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_addon4_axis");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.AfricaAllied)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_addon4_allied");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.FinlandFinn)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_addon3_finnish");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.FinlandSoviet)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_addon3_soviet"); 
        else if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon1)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_addon1_dunkirk");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.PacificJapan)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_addon2_pacific_japan");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.PacificUs)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_addon2_pacific_usa");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.Axis)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_germany");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.Allied)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_allied");
        else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.Soviet)
            background.sprite = Resources.Load<Sprite>("UI/LoadingUI/loading_soviet");

        // Returning to the main menu skips the prompt and starts the FixedUpdate countdown.
        if (MetaGameSingleton<MetaGame>.instance && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.BackToMainMenu)
            autoContinue = true;

        // With another player connected, the confirmation counts as already given.
        if (Multiplayer.instance && Multiplayer.instance.IsAnotherPlayerConnected)
            isSpaceDown = true;

        if (Localization.instance)
            Localization.instance.UpdateLanguage(gameObject);
    }

    private void Update()
    {
        // With loadProgress 0.5 and a bar width of 600, the middle segment becomes 300 wide, and
        // the right cap sits 300 units right of the segment's anchored position.
        Vector2 newSizeDelta = rectTransform.sizeDelta;
        if (MetaGameSingleton<MetaGame>.instance)
            newSizeDelta.x = MetaGameSingleton<MetaGame>.instance.loadProgress * barWidth;

        rectTransform.sizeDelta = newSizeDelta;
        Vector3 newAnchorPosition = rectTransform.anchoredPosition;
        newAnchorPosition.x += newSizeDelta.x;
        rectRightTransform.anchoredPosition = newAnchorPosition;
    }

    private void FixedUpdate()
    { 
        if (autoContinue)
        {
            counter--;
            // Testing for exactly 0 makes the menu change fire once; later ticks take the counter
            // below 0 and skip it.
            if (counter == 0)
            {
                // The debug menu takes priority, then the main menu for multiplayer or active
                // mods, otherwise the campaign menu.
                if (MetaGameSingleton<MetaGame>.instance.debugMainMenuEnabled)
                    MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenuDebug);
                else if (Multiplayer.instance.IsMultiplayerGame || MetaGameSingleton<MetaGame>.instance.IsModActive())
                    MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenu);
                else
                    MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.CampaignMenu);
            }
        }
        else
        {
            // Space counts while held, because this uses GetKey rather than GetKeyDown.
            bool isSpaceUp = Input.GetKey(KeyCode.Space) || Controller.instance.IsJoystick1Button0Up();
            // Waits while a saved game is loading or progress is not exactly 1. Input held before
            // the prompt is shown also blocks here.
            if (loadSavedGame || MetaGameSingleton<MetaGame>.instance.loadProgress != 1f || (inputEventDisabled && isSpaceUp))
                return;
            if (isSpaceUp)
            {
                isSpaceDown = true;
                MetaGameSingleton<CommonUI>.instance.PlayClickSound();
            }
            // The first tick at full progress without held input shows the prompt and enables
            // input, so a press on a later tick sets isSpaceDown.
            if (!anyKeyText.activeSelf)
            {
                loadingText.SetActive(false);
                anyKeyText.SetActive(true);
                anim.SetActive(false);
                inputEventDisabled = false;

                Text text = anyKeyText.GetComponent<Text>();

                // Controller mode shows the controller prompt and passes it through SliceTexts;
                // otherwise it shows the Space prompt.
                if (Controller.instance.isControllerMode)
                {
                    string textPromptCleared = Localization.instance.GetLocalizedText("pressXToContinue");
                    text.text = textPromptCleared;
                    MetaGameSingleton<CommonUI>.instance.SliceTexts(text);
                }
                else
                {
                    text.text = Localization.instance.GetLocalizedText("pressSpaceToContinue");
                }
            }
        }
    }
}
