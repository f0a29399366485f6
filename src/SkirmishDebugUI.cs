/*
 * Runs a debug overlay for skirmish games that shows tabs of information about the two teams'
 * skirmish AIs. Each Update checks whether a GameLogic instance exists and its game is still
 * running, and compares that with isInitialized. A running game sets the overlay up once: it
 * caches each team's AI, selects all of their players and picks a tab. A finished or missing game
 * resets every tab and hides the overlay. Switching tabs resets the new tab and initializes it
 * with both cached AIs, and the filter popup edits SelectedPlayers and then refreshes the active
 * tab with a reset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Kite;
using Kite.UI;

public class SkirmishDebugUI : MonoBehaviourSingleton<SkirmishDebugUI>
{
	public enum Tabs
	{
		None,
		Summary,
		Group,
		ShopInfoTab,
		Events,
        AutoTest
	}
		
	[SerializeField]
    public Button filterButton;

    [SerializeField]
    public SkirmishDebugFilter filter;

    [SerializeField]
    public TabControl tabControl;

    [SerializeField]
	public SkirmishDebugTabBase defaultActiveTab;

    [SerializeField]
    public List<SkirmishDebugTabBase> tabContents = new List<SkirmishDebugTabBase>();

    [SerializeField]
    public ToggleButton shopInfoTab;

    [SerializeField]
    public ToggleButton autoTestTab;

    [SerializeField]
    public SkirmishDebugTooltip tooltip;

    [SerializeField]
    public Slider alphaSlider;

	public Tabs CurrentState { get; private set; }
	public bool IsShowing { get; set; }
	public GameType GameType { get { return Multiplayer.instance.lobbySettings.gameType; } }

	private SkirmishDebugTabBase activeTab { get; set; }

    public SkirmishDebugTabBase ActiveTab
    {
        get
        {
            return activeTab;
        }
        set
        {
            activeTab = value;
            // CurrentState follows the tab's type, or None for null, so filterButton must be
            // assigned before any tab is set; the Events tab hides the filter button.
            CurrentState = (activeTab == null ? Tabs.None : activeTab.type);
            filterButton.gameObject.SetActive(CurrentState != Tabs.Events);
        }
    }

	public List<Player> SelectedPlayers { get; set; }

    [SerializeField]
    public SkirmishDebugFilter.UnitGroupFilter unitGroupFilter;
    
    SkirmishAI team1SkirmishAI;
    SkirmishAI team2SkirmishAI;

    bool isInitialized;
    bool areComponentsInitialized;
    CanvasGroup canvasGroup;
    UnitGroup trackedUnitGroup;

    const string debugKeyPrefix = "KiteDebug_";
    const string alphaLevelKey = "SkirmishUIAlphaLevel";
	
	#region Functions

    void OnEnable()
    {
        IsShowing = true;
    }

    void OnDisable()
    {
        IsShowing = false;
    }

    void Update()
    {
        // The two branches below act only when the game state and isInitialized disagree, so setup
        // and teardown each happen once per transition rather than every frame.
        bool gameEnds = !MonoBehaviourSingleton<GameLogic>.instance || MonoBehaviourSingleton<GameLogic>.instance.isGameFinished;

        if (gameEnds && isInitialized)
        {
            // Hide deactivates this GameObject, so Update stops until Show reactivates it; the
            // cleared isInitialized then makes the next running game initialize again.
            Reset();
            Hide();
        }
        else if (!gameEnds && !isInitialized)
        {
            Initialize();
        }
    }

    void Initialize()
    {
        if (!areComponentsInitialized)
        {
            InitializeComponents();
        }
        
        // Find yields null for a team without a skirmish AI, and the null checks below let games
        // with one AI or none still build a player list.
        team1SkirmishAI = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Find(s => s.Team == TeamId.Team1);
        team2SkirmishAI = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Find(s => s.Team == TeamId.Team2);

        // The selection starts with every AI player of both teams, so the filter opens with
        // everything selected.
        SelectedPlayers = new List<Player>();
		if( team1SkirmishAI != null )
			SelectedPlayers.AddRange(team1SkirmishAI.AIPlayers);
		if( team2SkirmishAI != null )
			SelectedPlayers.AddRange(team2SkirmishAI.AIPlayers);

		// A tab chosen earlier survives re-initialization; only the first initialization falls
		// back to the default tab.
		if (ActiveTab == null)
            ActiveTab = defaultActiveTab;

        tooltip.HideTooltip();

        autoTestTab.gameObject.SetActive(MetaGameSingleton<MetaGame>.instance.autoTestState == AutoTestState.SkirmishTest);

        isInitialized = true;
    }

    void InitializeComponents()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        // -1 marks a missing preference: with nothing stored the alpha is 1, and a stored 0.4
        // gives 0.4.
        float alpha = PlayerPrefs.GetFloat(debugKeyPrefix + alphaLevelKey, -1);
        canvasGroup.alpha = alpha == -1 ? 1 : alpha;

        alphaSlider.value = canvasGroup.alpha;

        areComponentsInitialized = true;
    }
	
	public void Show()
	{
		gameObject.SetActive(true);

		// When any auto test is running, showing the overlay switches to the auto test tab unless
		// it is already on.
		if ((MetaGameSingleton<MetaGame>.instance.autoTestState != AutoTestState.Off) && !autoTestTab.isOn)
			autoTestTab.Toggle();
	}
		
	public void Hide()
	{
		gameObject.SetActive(false);
		filter.Hide();
        isInitialized = false;
    }

    void Refresh(bool resetBefore = false)
    {
        if (ActiveTab != null)
            ActiveTab.Refresh(resetBefore);
    }

    public void Reset()
    {
        foreach (SkirmishDebugTabBase content in tabContents)
            content.Reset();

        filter.Hide();
        isInitialized = false;
    }

	public void SetState(Tabs newState)
	{
		CurrentState = newState;
	}

    void OnTrackedUnitGroupChanged(UnitGroup newTrackedUnitGroup)
    {
        // When the group is null, the units of the previously tracked group are un-flagged instead.
        var isFlaggingUnits = newTrackedUnitGroup != null;
        // Passing null un-flags the previously tracked group, and passing a group flags that
        // group's units only.
        var group = isFlaggingUnits ? newTrackedUnitGroup : trackedUnitGroup;
        trackedUnitGroup = newTrackedUnitGroup;
        if (group == null)
            return;

        foreach (ServerUnit unit in group.units)
        {
            // marking debugged units
            if (isFlaggingUnits)
            {
                unit.state.outlineHighlightState |= UnitState.OutlineHighlightState.Debug;
            } else
            {
                unit.state.outlineHighlightState &= ~UnitState.OutlineHighlightState.Debug;
            }
        }
    }

    // Button Events

	public void OnFilterButton()
	{
		List<Player> allPlayers = new List<Player>();
		if( team1SkirmishAI != null )
			allPlayers.AddRange(team1SkirmishAI.AIPlayers);
		if( team2SkirmishAI != null )
			allPlayers.AddRange(team2SkirmishAI.AIPlayers);

		// Only the Group tab hands the unit group filter to the popup as well.
		if (CurrentState == Tabs.Group)
		{
			filter.Show(allPlayers, SelectedPlayers, unitGroupFilter, OnFilterSelected);
		}
		else
		{
			filter.Show(allPlayers, SelectedPlayers, OnFilterSelected);
		}
	}

	void OnFilterSelected()
	{
		Refresh(true);
	}
	
	public void OnTabChanged()
	{
        // The tab component is taken from the first object activated by the tab control's active
        // toggle, then reset and re-initialized with the cached AIs so it starts from a clean
        // state.
        ActiveTab = tabControl.activeTab.activate.First().GetComponent<SkirmishDebugTabBase>();
        ActiveTab.Reset();
        ActiveTab.Initialize(team1SkirmishAI, team2SkirmishAI);
		tooltip.HideTooltip();
	}
		
	public void OnAlphaSliderValueChanged()
	{
        // The clamp keeps the overlay at least 10% opaque, so a slider value of 0 gives an alpha
        // of 0.1.
        canvasGroup.alpha = Mathf.Clamp(alphaSlider.value, 0.1f, 1f);
    }

    public void OnCloseButton()
    {
        Hide();
    }

	#endregion
}
