/*
 * Drives the in-game unit information panel on each client frame. ClientUpdate counts the living
 * units that are selected or highlighted, picks a panel state (single unit, group, warship,
 * factory order, reinforcement or none), and then refreshes the matching sub-panel. ClientStart
 * must run first: it finds every child UI element by name, loads icon sprites into two name-keyed
 * dictionaries and builds a Bar record for each progress bar. Single-unit views rebuild icons,
 * names and slots only when a tracked value changes, but refresh their bars on every call; the
 * group view fills a fixed pool of slots, paged by tabs, from a list sorted by the configured
 * subtype order. Bars ease toward their targets, and flashing warnings share alpha values that are
 * pulsed at the end of ClientUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Kite;

public class InfoPanelUI : MonoBehaviourSingleton<InfoPanelUI>
{
	/// <summary>
	/// Current panel mode. Only SetState changes it, and the sub-panels are switched only on a
	/// transition, so the value must stay in step with which sub-panel is active.
	/// </summary>
	private InfoPanelState state = InfoPanelState.None;
    /// <summary>
    /// Seconds of unscaled time, counted from timer, that the None state waits before playing
    /// FadeOut. Unscaled time keeps the delay the same when the game's time scale changes.
    /// </summary>
    private const float fadeOutTime = 0.2f;

	/// <summary>
	/// Number of seat or slot widgets in the single panel; it sizes every per-slot array below, and
	/// ClientStart fills them in hierarchy order.
	/// </summary>
	private const int maxCrew = 12;
    /// <summary>
    /// Size of the group slot pool; ClientStart copies it into maxUnitInfo, which is also the
    /// number of units on one tab page.
    /// </summary>
    private const int maxMultiSelectUnit = 22;

	public Sprite background;
	/// <summary>
	/// Indexed by the owning player's country cast to int; seats is indexed by seat type and
	/// externalSupports by air-support id, the latter checked against its length before use.
	/// </summary>
	public Sprite[] backgrounds;
	public Sprite[] seats;
	public Sprite[] externalSupports;

	/// <summary>
	/// One HP bar per seat slot, filled by UpdateSeatPanel; bars holds one Bar per BarType value,
	/// indexed by (int)BarType.
	/// </summary>
	private Bar[] crewBar = new Bar[maxCrew];
	private Bar[] bars;

    public GameObject detailedPanel;
    public Text frontArmor;
    public Text backArmor;
    public Text topArmor;
    public Text leftSideArmor;
    public Text rightSideArmor;

	/// <summary>
	/// Zero-based tab page of the group view; SelectTab converts the one-based button number into
	/// it.
	/// </summary>
	internal int selectedTab = 0;
	/// <summary>
	/// Index into GameParams.UIParams.groupSelectionOrder naming the highlighted subtype; 0 means
	/// the first entry of that order.
	/// </summary>
	internal int selectedSubTypeIndex = 0;
	/// <summary>
	/// This class only reads and clears it: when true, UpdateGroupIcons rebuilds the sorted list,
	/// and UpdateSingle resets the tab and subtype index without clearing it.
	/// </summary>
	internal bool selectionChanged;
	/// <summary>
	/// Snapshot of the selected units, sorted by group order. It is refreshed only when
	/// selectionChanged is set, so between refreshes it can lag behind the live selection.
	/// </summary>
	private List<Unit> groupSelectedClientUnits = new List<Unit>();

	public Sprite missingIcon;
	public Sprite missiongGroupIcon;
	public Sprite heavyGunEquipmentIcon;
	public Sprite eliteIcon;
	public Sprite eliteIconMultiselect;
	public Sprite veteranIcon;
	public Sprite veteranIconMultiselect;
	public Sprite modulDamagedSprite;
	public Sprite modulDestroyedSprite;

	/// <summary>
	/// isProcessedBuyingOrder mirrors the local player's prepared order at a factory and is read in
	/// ClientUpdate. UpdateSingle compares it with the last value to force a redraw when it flips,
	/// and InfoPanelButtonEvent refuses to remove items while it is true.
	/// </summary>
	private bool lastIsProcessedBuyingOrder = false;
    private bool isProcessedBuyingOrder = false;

    /// <summary>
    /// Item count of the prepared order at the last factory redraw. A different count forces a
    /// redraw, and it decides how many slots show order icons.
    /// </summary>
    int preparedOrderItemCount = 0;

	/// <summary>
	/// Both dictionaries are keyed by the lowercased sprite name without its last four characters.
	/// icons supplies the large single-unit portrait; smallIcons supplies group slots, seat
	/// occupants, order items and warship modules.
	/// </summary>
	internal Dictionary<string, Sprite> smallIcons = new Dictionary<string, Sprite>();
	private Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

	internal List<Image> tabButtonsSelections = new List<Image>();

	private Unit unit;
	internal GameObject panel;
	private Text unitName;
	private Image unitIcon;
	private Image elite;
	private Image heavyMGImage;
	private Animator panelAnimator;
	private GameObject singlePanel;
	private GameObject groupPanel;
	private GameObject purchasePanel;
	private Text purchasePrice;
	private Text purchasePersonnel;
	/// <summary>
	/// True once FadeIn has played and until FadeOut plays; it keeps the animations from restarting
	/// on every frame.
	/// </summary>
	internal bool isActive;
	/// <summary>
	/// Unscaled time of the last UpdateSingle call that had a unit; the fade-out delay is measured
	/// from it.
	/// </summary>
	private float timer;
	private bool altKeyPressed;
	/// <summary>
	/// minUIHP is the smallest width fraction drawn in single-style states so that a nearly empty
	/// bar stays visible. flastHPLimit is the fraction at or below which the bar warning flashes,
	/// and below which a group slot flashes.
	/// </summary>
	private const float minUIHP = 0.12f;
	private const float flastHPLimit = 0.25f;
	/// <summary>
	/// Seat slots shown for the current unit. UpdateSeatPanel sets it and UpdateUnitInfo reads it.
	/// </summary>
	private int currentSeatNumber;
	private bool initialized;

	private Image engineStatus;
	private Image engineStatusDamaged;
	private Image trackStatus;
	private Image trackStatusDamaged;
	private Image gunStatus;
	private Image gunStatusDamaged;
	private Image crewStatus;
	private Image crewStatusDamaged;

	/// <summary>
	/// UpdateSingle compares each entry with the unit's crewState seat type and forces a redraw on
	/// the first difference.
	/// </summary>
	private SeatType[] targetUnitCrew = new SeatType[maxCrew];
	/// <summary>
	/// Start at -1 as "not read yet", so the first factory check that reads the player's real count
	/// and prestige finds a difference and counts it as a money change.
	/// </summary>
	private int localPlayerUnitCount = -1;
	private int localPlayerPrestige = -1;

	/// <summary>
	/// alpha moves between 0 and 1 by 0.05 per ClientUpdate call, which is 20 calls each way; it
	/// drives the bar warnings. groupAlpha moves between 0 and 0.6 by 0.015 per call, which is 40
	/// calls each way; it drives the group low-HP flash. Both rates are per call, not per second.
	/// </summary>
	private float flashSpeed = 0.05f;
	private Color alpha = new Color(1f, 1f, 1f, 0f);
	private float groupFlashMaxAlpha = 0.6f;
	private float groupFlashSpeed = 0.015f;
	private Color groupAlpha = new Color(1f, 1f, 1f, 0f);

	private Image[] crew = new Image[maxCrew];
	private Image[] crewBackground = new Image[maxCrew];
	private GameObject[] crewCounterBackground = new GameObject[maxCrew];
	private Text[] crewCounter = new Text[maxCrew];
	private Text[] crewText = new Text[maxCrew];
	private Image[] crewElite = new Image[maxCrew];
	private Image[] modulDamaged = new Image[maxCrew];
	/// <summary>
	/// Group slot pool, filled in ClientStart in GetComponentsInChildren order from children whose
	/// name contains "Unit".
	/// </summary>
	private UnitInfo[] unitInfos = new UnitInfo[maxMultiSelectUnit];

    /// <summary>
    /// Returns the subtype's position in the configured order; a subtype that is not listed gets
    /// int.MaxValue, so it sorts after every listed one.
    /// </summary>
    internal int GetGroupSelectionOrder(Subtype subStype)
    {
        int index = Array.IndexOf(GameParams.UIParams.groupSelectionOrder, subStype);
        return index >= 0 ? index : int.MaxValue;
    }

    /// <summary>
    /// Comparer for List.Sort, which is not stable, so units of the same subtype may change their
    /// relative order between rebuilds.
    /// </summary>
    int CompareByGroupSelectionOrder(Unit unit1, Unit unit2)
    {
        return GetGroupSelectionOrder(unit1.prototype.subtype).CompareTo(GetGroupSelectionOrder(unit2.prototype.subtype));
    }

    /// <summary>
    /// Moves to the next subtype that has at least one unit in the group list, trying at most as
    /// many steps as the order has entries. Running past the end wraps to 0 and stops there without
    /// checking. For example, with 4 entries, index 2 and units only of entry 0: index 3 is not
    /// found, index 4 wraps to 0 and the loop ends. The tab page then follows the new subtype.
    /// </summary>
    internal void SelectNextSubGroup()
    {
        for (int i = 0, count = GameParams.UIParams.groupSelectionOrder.Length; i < count; i++)
        {
            selectedSubTypeIndex++;
            if (selectedSubTypeIndex >= GameParams.UIParams.groupSelectionOrder.Length)
            {
                selectedSubTypeIndex = 0;
                break;
            }
            if (SearchUnitBySubStype(GameParams.UIParams.groupSelectionOrder[selectedSubTypeIndex]))
            {
                break;
            }
        }
        UpdateSelectedTab();
    }

    /// <summary>
    /// Steps the index backward. Reaching 0 stops at once. Going below 0 wraps to the last entry,
    /// which is then checked like any other. For example, from index 0 the index becomes -1, wraps
    /// to Length-1, and stops there if that subtype is present.
    /// </summary>
    internal void SelectPrevSubGroup()
    {
        for (int i = 0, count = GameParams.UIParams.groupSelectionOrder.Length; i < count; i++)
        {
            selectedSubTypeIndex--;
            if (selectedSubTypeIndex == 0)
            {
                break;
            }
            if (selectedSubTypeIndex < 0)
            {
                selectedSubTypeIndex = GameParams.UIParams.groupSelectionOrder.Length - 1;
            }
            if (SearchUnitBySubStype(GameParams.UIParams.groupSelectionOrder[selectedSubTypeIndex]))
            {
                break;
            }
        }
        UpdateSelectedTab();
    }

    /// <summary>
    /// Finds the first unit of the chosen subtype in the sorted list and shows its page. With 22
    /// slots per page, a first match at index 30 gives 30 / 22 = tab 1. If no unit matches, the tab
    /// is left unchanged.
    /// </summary>
    private void UpdateSelectedTab()
    {
        for (int i = 0, count = groupSelectedClientUnits.Count; i < count; i++)
        {
            if (groupSelectedClientUnits[i].prototype.subtype == GameParams.UIParams.groupSelectionOrder[selectedSubTypeIndex])
            {
                selectedTab = i / maxUnitInfo;
                break;
            }
        }
    }

    /// <summary>
    /// Reports whether any unit in the group list has the subtype at selectedSubTypeIndex; both
    /// callers set that index just before calling.
    /// </summary>
    private bool SearchUnitBySubStype(Subtype subtype)
    {
        for (int i = 0, count = groupSelectedClientUnits.Count; i < count; i++)
        {
            if (groupSelectedClientUnits[i].prototype.subtype == GameParams.UIParams.groupSelectionOrder[selectedSubTypeIndex])
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// One-time setup, guarded by initialized. Every later method reads the references cached here,
    /// so this must run before the first ClientUpdate. Transform.Find returns null for a missing
    /// child name, and the chained GetComponent call would then throw, so the prefab's child names
    /// must match these strings.
    /// </summary>
    internal void ClientStart()
	{
        if (initialized)
            return;
        initialized = true;

        // The page size for group tabs equals the pool length, so paging and the slot loops agree.
        maxUnitInfo = unitInfos.Length;

		panel = transform.Find("Panel").gameObject;
		panelAnimator = panel.GetComponent<Animator>();

		singlePanel = panel.transform.Find("Single").gameObject;
		unitName = singlePanel.transform.Find("Name").GetComponent<Text>();
        unitIcon = singlePanel.transform.Find("Icon").GetComponent<Image>();
        elite = singlePanel.transform.Find("SingleElite").GetComponent<Image>();
        heavyMGImage = singlePanel.transform.Find("SingleHeavyMG").GetComponent<Image>();

		var crewGO = singlePanel.transform.Find("Crew").gameObject;
		int i = 0;
        // Only children named "Member" fill the slots, in hierarchy order. There can be at most
        // maxCrew of them, or the array writes go out of range.
        foreach (Transform member in crewGO.transform)
        {
            if (member.name == "Member")
            {
                crew[i] = member.GetComponent<Image>();
                crewBackground[i] = member.transform.Find("MemberSlot").GetComponent<Image>();
                crewCounterBackground[i] = member.transform.Find("CountBack").gameObject;
                crewCounter[i] = crewCounterBackground[i].transform.Find("CountText").GetComponent<Text>();
				crewBar[i] = new Bar();
				// Starts full, so the first update eases from 1 unless the unit changed.
				crewBar[i].barGUI = crewBar[i].current = 1;
				crewBar[i].gameObject = crew[i].transform.Find("Hp").gameObject;
				crewBar[i].image = crewBar[i].gameObject.transform.Find("Bar").GetComponent<Image>();
				crewBar[i].barRect = crewBar[i].gameObject.transform.Find("Bar").GetComponent<RectTransform>();
				// The bar's full authored size; drawn widths are this x multiplied by the shown
				// fraction.
				crewBar[i].sizeDelta = crewBar[i].image.GetComponent<RectTransform>().sizeDelta;
				crewText[i] = member.gameObject.transform.Find("Text").GetComponent<Text>();
                crewElite[i] = member.transform.Find("Elite_crew").GetComponent<Image>();
                modulDamaged[i] = member.transform.Find("Damaged").GetComponent<Image>();
                i++;
			}
		}

		unitIcon = singlePanel.transform.Find("Icon").GetComponent<Image>();
		unitIcon = singlePanel.transform.Find("Icon").GetComponent<Image>();

		engineStatus = singlePanel.transform.Find("EngineStatus").GetComponent<Image>();
		engineStatusDamaged = engineStatus.transform.Find("EngineStatusDamaged").GetComponent<Image>();

		trackStatus = singlePanel.transform.Find("TrackStatus").GetComponent<Image>();
		trackStatusDamaged = trackStatus.transform.Find("TrackStatusDamaged").GetComponent<Image>();

		gunStatus = singlePanel.transform.Find("GunStatus").GetComponent<Image>();
		gunStatusDamaged = gunStatus.transform.Find("GunStatusDamaged").GetComponent<Image>();

		crewStatus = singlePanel.transform.Find("CrewStatus").GetComponent<Image>();
		crewStatusDamaged = crewStatus.transform.Find("CrewStatusDamaged").GetComponent<Image>();

		// When two sets hold the same key, the first one loaded wins, so these calls give base
		// sets priority over the addon sets loaded after them.
		AddSprites("UI/InGameUI/Units/infopanel_ge_units");
		AddSprites("UI/InGameUI/Units/infopanel_al_units");
		AddSprites("UI/InGameUI/Units/infopanel_su_units");
		AddSprites("UI/InGameUI/Units/infopanel_misc");
		AddSmallSprites("UI/InGameUI/Units/infopanel_multi");

		AddSprites("UI/InGameUI/Units/addon1_infopanel_ge_units");
		AddSprites("UI/InGameUI/Units/addon1_infopanel_al_units");
		AddSprites("UI/InGameUI/Units/addon1_infopanel_misc");
		AddSmallSprites("UI/InGameUI/Units/addon1_infopanel_multi");

		AddSprites("UI/InGameUI/Units/addon2_infopanel_jp_units");
		AddSprites("UI/InGameUI/Units/addon2_infopanel_us_units");
		AddSprites("UI/InGameUI/Units/addon2_infopanel_misc");
		AddSmallSprites("UI/InGameUI/Units/addon2_infopanel_multi");
		AddSprites("UI/InGameUI/Units/addon2_infopanel_bm_units");
		AddSmallSprites("UI/InGameUI/Units/addon2_infopanel_ship");

		AddSprites("UI/InGameUI/Units/addon3_infopanel_fn_units");
		AddSprites("UI/InGameUI/Units/addon3_infopanel_su_units");
		AddSprites("UI/InGameUI/Units/addon3_infopanel_misc");
		AddSmallSprites("UI/InGameUI/Units/addon3_infopanel_multi");

		AddSprites("UI/InGameUI/Units/addon4_infopanel_ge_units");
		AddSprites("UI/InGameUI/Units/addon4_infopanel_al_units");
		AddSprites("UI/InGameUI/Units/addon4_infopanel_misc");
		AddSmallSprites("UI/InGameUI/Units/addon4_infopanel_multi");

		// Enum.GetValues returns the values in value order, so index i equals (int)BarType and
		// matches how bars is indexed. Each enum name must match a child of the single panel.
		int count = Enum.GetValues(typeof(BarType)).Length;
		bars = new Bar[count];
		for (i = 0; i < count; i++)
		{
			bars[i] = new Bar();
			bars[i].barGUI = bars[i].current = 1;
			string name = Enum.GetValues(typeof(BarType)).GetValue(i).ToString();
			bars[i].gameObject = singlePanel.transform.Find(name).gameObject;
			bars[i].image = bars[i].gameObject.transform.Find("Bar").GetComponent<Image>();
			bars[i].text = bars[i].gameObject.transform.Find("Text").GetComponent<Text>();
			bars[i].barRect = bars[i].gameObject.transform.Find("Bar").GetComponent<RectTransform>();
			bars[i].warningImage = bars[i].gameObject.transform.Find("Warning").GetComponent<Image>();
			bars[i].warningRect = bars[i].gameObject.transform.Find("Warning").GetComponent<RectTransform>();
			bars[i].sizeDelta = bars[i].image.GetComponent<RectTransform>().sizeDelta;
		}
		// Neutral background until a unit or group sets a country background.
		panel.GetComponent<Image>().sprite = background;

        groupPanel = panel.transform.Find("Group").gameObject;

        purchasePanel = singlePanel.transform.Find("Purchase").gameObject;
        purchasePrice = purchasePanel.transform.Find("Price").transform.Find("Text").GetComponent<Text>();
        purchasePersonnel = purchasePanel.transform.Find("Personnel").transform.Find("Text").GetComponent<Text>();

		// Includes inactive children. UpdateGroupIcons reads all maxUnitInfo entries, so the group
		// panel needs exactly maxMultiSelectUnit matching children, with none extra.
		var rectTransforms = groupPanel.GetComponentsInChildren<RectTransform>(true);
		int index = 0;
		foreach (var rt in rectTransforms)
		{
			if (rt.name.IndexOf("Unit", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				unitInfos[index] = new UnitInfo();
				unitInfos[index].gameObject = rt.gameObject;
				unitInfos[index].image = rt.gameObject.transform.Find("Icon").GetComponent<Image>();
                unitInfos[index].firstUpdate = true;
				unitInfos[index].hpBar = new Bar();
				unitInfos[index].hpBar.barGUI = unitInfos[index].hpBar.current = 1;
				unitInfos[index].hpBar.gameObject = rt.gameObject.transform.Find("Hp").gameObject;
				unitInfos[index].hpBar.image = unitInfos[index].hpBar.gameObject.transform.Find("Bar").GetComponent<Image>();
				unitInfos[index].hpBar.barRect = unitInfos[index].hpBar.gameObject.transform.Find("Bar").GetComponent<RectTransform>();
				unitInfos[index].hpBar.sizeDelta = unitInfos[index].hpBar.image.GetComponent<RectTransform>().sizeDelta;
                unitInfos[index].shieldBar = new Bar();
                // The shield starts empty, unlike HP, because it shows only the part of hp above
                // 1.
                unitInfos[index].shieldBar.barGUI = unitInfos[index].shieldBar.current = 0;
                unitInfos[index].shieldBar.gameObject = rt.gameObject.transform.Find("Shield").gameObject;
                unitInfos[index].shieldBar.image = unitInfos[index].shieldBar.gameObject.transform.Find("Bar").GetComponent<Image>();
                unitInfos[index].shieldBar.barRect = unitInfos[index].shieldBar.gameObject.transform.Find("Bar").GetComponent<RectTransform>();
                unitInfos[index].shieldBar.sizeDelta = unitInfos[index].shieldBar.image.GetComponent<RectTransform>().sizeDelta;
                unitInfos[index].flash = rt.gameObject.transform.Find("GroupWarnings").Find("Multiflash").GetComponent<Image>();
                unitInfos[index].maintenance = rt.gameObject.transform.Find("GroupWarnings").Find("MultiflashMaintenance").GetComponent<Image>();
                unitInfos[index].suffer = rt.gameObject.transform.Find("GroupWarnings").Find("MultiflashSuffer").GetComponent<Image>();
				unitInfos[index].selected = rt.gameObject.transform.Find("Selected").GetComponent<Image>();
                unitInfos[index].equipment = rt.gameObject.transform.Find("Equipment").GetComponent<Image>();
                unitInfos[index].equipment.sprite = heavyGunEquipmentIcon;
                unitInfos[index].elite = rt.gameObject.transform.Find("Elite").GetComponent<Image>();

                index++;
			}
		}
		// Hidden until SetState chooses Group.
		groupPanel.SetActive(false);

		// Tab i shows the label i + 1 and stands for page i; its Selected image becomes the
		// highlight.
		var tabs = groupPanel.transform.Find("Tabs").GetComponentsInChildren<Button>().ToList();
		for (int i_ = 0, count_ = tabs.Count; i_ < count_; i_++)
		{
			tabButtonsSelections.Add(tabs[i_].transform.Find("Selected").GetComponent<Image>());
			tabButtonsSelections[i_].gameObject.transform.parent.Find("Text").GetComponent<Text>().text = (i_ + 1).ToString();
			tabButtonsSelections[i_].enabled = false;
		}
		selectedTab = 0;
	}

	/// <summary>
	/// Click on single-panel slot num. It does nothing while the tutorial disables unloading. In
	/// the factory state it removes order item num unless the order is already processed.
	/// Otherwise, if seat num holds a unit index other than -1 that resolves to a client unit, it
	/// issues an unload command for that occupant.
	/// </summary>
	public void InfoPanelButtonEvent(int num)
	{
		if (MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled())
		{
			return;
		}
		if (unit)
		{
			if (state == InfoPanelState.FactoryPanel)
			{
                if (!isProcessedBuyingOrder)
                {
                    // The command carries the local player and the item index to remove; clearing
                    // the pending input command follows the removal.
                    MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.RemoveBoughtUnit, (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer, num);
                    MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);
                }
			}
			else
			{
				if (unit.state.crewState[num].unit != -1)
				{
					Unit crewUnit;
					if (MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.state.crewState[num].unit, out crewUnit))
					{
                        MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadUnit, crewUnit, CommandFlags.None, false);
					}
                    // The pending command is cleared even when the occupant index does not resolve
                    // to a client unit.
                    MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);
				}
			}
        }
    }

    /// <summary>
    /// Click on the portrait moves the camera to the unit's server-side position.
    /// </summary>
    public void InfoPanelIconButtonEvent()
    {
        if (unit)
        {
            MonoBehaviourSingleton<CameraControl>.instance.position = unit.ServerPosition;
        }
    }

    /// <summary>
    /// Click on group slot num. Shift removes that unit from the selection. Otherwise every active
    /// unit is deselected except the clicked one, and, with Ctrl held, except already-selected
    /// units of the same subtype. For example, with three tanks and two infantry selected,
    /// Ctrl-clicking a tank slot keeps the three tanks and drops the infantry.
    /// </summary>
    public void InfoPanelMultiSelectButtonEvent(int num)
    {
        Unit unitMultiSelected = unitInfos[num].unit;
        if (unitMultiSelected)
        {
            // Joystick button 4 counts as Shift for controller play.
            bool shiftPressed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4);
            bool ctrlPressed = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (shiftPressed)
            {
                unitMultiSelected.isSelected = false;
            }
            else
            foreach (Unit unit_ in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
            {
                if (unit_ == unitMultiSelected || (ctrlPressed && unit_.prototype.subtype == unitMultiSelected.prototype.subtype && unit_.isSelected))
                {
                    unit_.isSelected = true;
                }
                else
                {
                    unit_.isSelected = false;
                }
            }
        }
    }

    /// <summary>
    /// Loads every sprite under the resource path into icons. A sprite named "Tank1_ico" is keyed
    /// as "tank1"; a name shorter than four characters makes Substring throw. An existing key is
    /// kept, so the first loaded sprite with that key wins.
    /// </summary>
    private void AddSprites(string resName)
    {
        var sprites = Resources.LoadAll<Sprite>(resName);
        for (int i = 0, count = sprites.Length; i < count; i++)
        {
            string name = sprites[i].name.Substring(0, sprites[i].name.Length - 4).ToLower();
            if (!icons.ContainsKey(name))
            {
                icons.Add(name, sprites[i]);
            }
        }
    }

    /// <summary>
    /// Same keying and first-wins rule as AddSprites, but into smallIcons.
    /// </summary>
    private void AddSmallSprites(string resName)
    {
        var sprites = Resources.LoadAll<Sprite>(resName);
        for (int i = 0, count = sprites.Length; i < count; i++)
        {
            string name = sprites[i].name.Substring(0, sprites[i].name.Length - 4).ToLower();
            if (!smallIcons.ContainsKey(name))
            {
                smallIcons.Add(name, sprites[i]);
            }
        }
    }

    /// <summary>
    /// Runs only on a real transition, so per-frame calls with the same state cost nothing. For
    /// None it leaves the sub-panels as they are and lets the fade hide them. In non-single states
    /// the cached unit is dropped, so the next single view counts as a unit change and redraws
    /// fully. The group background follows the local player's country.
    /// </summary>
    private void SetState(InfoPanelState newState)
    {
        if (state != newState)
        {
            state = newState;
            if (state != InfoPanelState.None)
            {
                singlePanel.SetActive(state == InfoPanelState.Single || state == InfoPanelState.Warship || state == InfoPanelState.FactoryPanel || state == InfoPanelState.Reinforcement);
                groupPanel.SetActive(state == InfoPanelState.Group);
                for (int i = 0; i < maxCrew; i++)
                {
                    crewElite[i].enabled = false;
                }

                if (state != InfoPanelState.Single && state != InfoPanelState.Warship && state != InfoPanelState.FactoryPanel && state != InfoPanelState.Reinforcement)
                {
                    unit = null;
                }
                if (state == InfoPanelState.Group)
                {
                    panel.GetComponent<Image>().sprite = backgrounds[(int)MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().country];
                }
            }
        }
    }

    /// <summary>
    /// Lowercased prototype name, the same form as the sprite dictionary keys.
    /// </summary>
    private string GetPrototypeName(Unit unit)
    {
        string name = unit.prototype.name.ToString().ToLower();
        return name;
    }

    /// <summary>
    /// Fills the group slots for the current tab page. The sorted list is rebuilt only when
    /// selectionChanged is set, and then the tab is clamped to the last page. Slots past the end of
    /// the list are hidden. A slot's icon is reloaded only when its unit changes, while bars and
    /// warning images refresh on every call.
    /// </summary>
    private void UpdateGroupIcons()
    {
        if (!isActive)
        {
            panelAnimator.Play("FadeIn");
        }
        isActive = true;


        if (selectionChanged)
        {
            groupSelectedClientUnits.Clear();
            groupSelectedClientUnits.AddRange(MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits);
            groupSelectedClientUnits.Sort(CompareByGroupSelectionOrder);
            selectionChanged = false;
            // Clamp example: 30 units with 22 per page gives ceil(30 / 22) - 1 = 1, so a saved tab
            // of 2 becomes 1.
            if (selectedTab > 0 && groupSelectedClientUnits.Count > 0)
            {
                int maxTab = Mathf.CeilToInt((float)groupSelectedClientUnits.Count / (float)maxUnitInfo) - 1;
                if (selectedTab > maxTab)
                {
                    selectedTab = maxTab;
                }
            }
        }

        Subtype selectedSubType = GameParams.UIParams.groupSelectionOrder[selectedSubTypeIndex];

        // Tab 1 starts at unit 22. With 30 units, slots 0 to 7 show units 22 to 29 and slots 8 to
        // 21 are hidden.
        int tabFirstUnit = selectedTab * maxUnitInfo;
        for (int i = 0, count = maxUnitInfo; i < count; i++)
        {
            if (tabFirstUnit >= groupSelectedClientUnits.Count)
            {
				if(unitInfos[i].gameObject.activeSelf)
				{
					unitInfos[i].gameObject.SetActive(false);
				}
                continue;
            }
            Unit groupUnit = groupSelectedClientUnits[tabFirstUnit++];
            var info = unitInfos[i];
            if (!info.gameObject.activeSelf)
            {
                info.gameObject.SetActive(true);
            }
            // Icon fallback order: the unit's own small icon, then a default building icon (with
            // an Addon4 variant) for buildings and destructibles, then the generic group icon.
            // Setting firstUpdate makes the bar text refresh for the new unit.
            if (groupUnit != info.unit)
            {
                info.unit = groupUnit;
                string name = GetPrototypeName(groupUnit);
                if (smallIcons.ContainsKey(name))
                {
                    info.image.sprite = smallIcons[name];
                }
                else if ((groupUnit.prototype.type == UnitType.Building) || (groupUnit.prototype.type == UnitType.Destructible))
                {
                    if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4)
                    {
                        info.image.sprite = smallIcons["def_addon4_building"];
                    } 
                    else
                    {
                        info.image.sprite = smallIcons["def_building"];
                    }
                }
                else
                {
                    info.image.sprite = missiongGroupIcon;
                }
                UpdateUnitSpecialEquipment(groupUnit, info.equipment);
				info.hpBar.firstUpdate = true;
            }

            // For buildings the shown value comes from the last HP seen on the server model
            // instead of the client state.
            float hp = groupUnit.state.hp;
            if (groupUnit.IsBuilding())
            {
                hp = groupUnit.serverUnit.serverModel.lastSeenHP;
            }
            UpdateBar(info.hpBar, hp, groupUnit.GetFullHP(), false);
            // Both bars get the same hp. The shield call subtracts 1 and shows only the remainder,
            // so hp 1.3 draws a 0.3 shield and hp of 1 or less hides it.
            UpdateBar(info.shieldBar, hp, groupUnit.GetFullHP(), false, true);
            // UpdateBar multiplies hp by GetFullHP to get the shown value, so hp is a fraction
            // here; below 0.25 the slot flashes with the shared group alpha.
            if (hp < flastHPLimit)
            {
                info.flash.enabled = true;
                info.flash.color = groupAlpha;
            } else {
                info.flash.enabled = false;
            }
            info.maintenance.enabled = info.unit.state.trackDamaged || info.unit.state.engineDamaged || info.unit.state.gunDamaged;
            info.suffer.enabled = info.unit.state.isSuffering;
			// Highlights every slot of the chosen subtype; Subtype.None highlights nothing.
			info.selected.enabled = (info.unit.prototype.subtype == selectedSubType) && (selectedSubType != Subtype.None);
            // The badge shows for elite units and for special-forces soldiers; the elite sprite is
            // used when the unit is elite, otherwise the veteran sprite.
            info.elite.enabled = info.unit.state.elite || Utils.HasAnyFlag<AuxiliaryType>(groupUnit.prototype.auxType, AuxiliaryType.SpecialForcesSoldier);
            if (info.elite.enabled)
            {
                if (info.unit.state.elite)
                    info.elite.sprite = eliteIconMultiselect;
                else
                    info.elite.sprite = veteranIconMultiselect;
            }
        }

        // Controller mode hides every tab button. Otherwise one tab is shown per page and the
        // selected one is highlighted; for example, 30 units with 22 per page shows 2 tabs.
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            for (int i = 0, count = tabButtonsSelections.Count; i < count; i++)
            {
                if (tabButtonsSelections[i].transform.parent.gameObject.activeSelf)
                    tabButtonsSelections[i].transform.parent.gameObject.SetActive(false);
            }
        }
        else
        {
            int tabsCount = Mathf.CeilToInt((float)groupSelectedClientUnits.Count / (float)maxUnitInfo);
            for (int i = 0, count = tabButtonsSelections.Count; i < count; i++)
            {
                bool setValue = i < tabsCount;
                if (tabButtonsSelections[i].transform.parent.gameObject.activeSelf != setValue)
                    tabButtonsSelections[i].transform.parent.gameObject.SetActive(setValue);
                tabButtonsSelections[i].enabled = selectedTab == i;
            }
        }
    }

    /// <summary>
    /// Buttons pass one-based numbers; tab 1 maps to page 0.
    /// </summary>
    public void SelectTab(int index) {
        selectedTab = index - 1;
    }

    /// <summary>
    /// Counts living active units that are selected or highlighted. ClientUpdate shows one unit
    /// when the count is 1 and the group when it is above 1.
    /// </summary>
    internal int GetSelectAndHightlightUnitNumber()
    {
        int n = 0;
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
        {
            if (unit.isDead)
                continue;
            if (unit.isSelected || unit.isHighlighted)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// First living unit in the selection that still has isSelected set, or null if none does.
    /// </summary>
    private Unit GetSingleSelectedUnit()
    {
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
        {
            if (!unit.isDead)
            {
                if (unit.isSelected)
                {
                    return unit;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Per-frame entry point. It picks a state, runs the matching update, then advances both flash
    /// pulses. It must run after ClientStart.
    /// </summary>
    internal void ClientUpdate()
    {
		profileInfoPanelUIUpdate.Begin();

        int shownCount = GetSelectAndHightlightUnitNumber();
        // && binds tighter than ||. Single view applies when exactly one unit is shown; or when,
        // in controller mode, the camera has exactly one target; or when a unit is under the
        // pointer and either controller mode is off or the camera has at most one target.
        if (shownCount == 1 || (MonoBehaviourSingleton<CameraControl>.instance.targetUnits.Count == 1 && (MonoBehaviourSingleton<Controller>.instance.isControllerMode)) || MonoBehaviourSingleton<GameInput>.instance.targetUnit != null && (!MonoBehaviourSingleton<Controller>.instance.isControllerMode || MonoBehaviourSingleton<CameraControl>.instance.targetUnits.Count <= 1))
		{
            // A hovered unit replaces the selection unless the selected unit is a factory, so the
            // order view stays up while the pointer moves.
            Unit u = GetSingleSelectedUnit();
			Unit mouseTarget = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
            if (mouseTarget)
            {
                if (u == null || u.prototype.factoryType == FactoryType.None)
                    u = mouseTarget;
            }
            // The checks run in this order: an operational factory, then an operational zeppelin
            // that has a unit group, then a warship, and anything else is a plain unit.
            if (u != null && u.prototype.factoryType != FactoryType.None && u.IsOperationalInCurrentGameMode())
			{
				SetState(InfoPanelState.FactoryPanel);
                // Cached here so that UpdateSingle and the slot buttons act on the same processed
                // flag.
                isProcessedBuyingOrder = u.state.preparedOrderByPlayer[(int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer].isProcessed;
			}
            else if (u != null && u.IsZeppelin() && u.state.unitGroup && u.IsOperationalInCurrentGameMode())
            {
                SetState(InfoPanelState.Reinforcement);
            }
            else if (u != null && u.IsWarship())
            {
                SetState(InfoPanelState.Warship);
            }
            else
            {
				SetState(InfoPanelState.Single);
            }
        }
        else if (shownCount > 1)
        {
            SetState(InfoPanelState.Group);
        }
        else
        {
            SetState(InfoPanelState.None);
        }

        switch (state)
        {
			case InfoPanelState.None:
				{
					// Fades out only after fadeOutTime has passed since the last single-unit
					// update, so brief gaps in the selection do not flicker the panel.
					if (isActive && Time.unscaledTime - timer > fadeOutTime)
					{
						isActive = false;
						panelAnimator.Play("FadeOut");
					}
					break;
				}

			case InfoPanelState.Single:
            case InfoPanelState.FactoryPanel:
            case InfoPanelState.Reinforcement:
                UpdateSingle();
				break;

			case InfoPanelState.Group:
				UpdateGroupIcons();
				break;

            case InfoPanelState.Warship:
                UpdateSingle();
                break;

            default:
				break;
        }

        // alpha is clamped at 0 and 1 and its step is reversed there. groupAlpha only has its step
        // reversed, without clamping, so it can pass a bound by up to one step.
        alpha.a += flashSpeed;
        if (alpha.a >= 1.0f)
        {
            alpha.a = 1;
            flashSpeed = -flashSpeed;
        }
        else if (alpha.a <= 0.0f)
        {
            alpha.a = 0;
            flashSpeed = -flashSpeed;
        }

        groupAlpha.a += groupFlashSpeed;
        if (groupAlpha.a <= 0 || groupAlpha.a >= groupFlashMaxAlpha)
        {
            groupFlashSpeed = -groupFlashSpeed;
        }

		profileInfoPanelUIUpdate.End();
    }

    /// <summary>
    /// Refreshes the single-style panel. The full rebuild runs only when the unit, order, money,
    /// Alt key or seat layout changed, or when the panel was inactive; bars refresh on every call.
    /// A hovered unit replaces the selection only while the pointer is not over UI.
    /// </summary>
    private void UpdateSingle()
    {
        Unit uSel = GetSingleSelectedUnit();
		Unit mouseTarget = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
        if (mouseTarget && !MetaGameSingleton<InGameUI>.instance.CheckUIHit())
        {
            if (uSel == null || uSel.prototype.factoryType == FactoryType.None)
            {
                uSel = mouseTarget;
            }
        }
        bool unitChanged = false;
        if (selectionChanged)
        {
            // A new selection resets the subtype index and tab, but the flag stays set for
            // UpdateGroupIcons to consume.
            selectedSubTypeIndex = 0;
            selectedTab = 0;
        }

        if (uSel != null)
        {
            timer = Time.unscaledTime;
            bool update = false;
            bool altUpdate = false;
            bool localMoneyChanged = false;
            // An inactive panel also counts as a change, so re-showing it redraws everything and
            // the bars jump straight to their values.
            unitChanged = unit != uSel || !isActive;
            if (unitChanged)
            {
                unit = uSel;
                update = true;
            }

            // Factory redraw triggers are a change in the order's item count, a flip of the
            // processed flag, and a change in the local player's unit count or prestige. The count
            // and prestige matter because they drive the warning colours.
            if (state == InfoPanelState.FactoryPanel)
            {
                if (uSel.prototype.factoryType != FactoryType.None && !unitChanged)
                    update = preparedOrderItemCount != uSel.state.preparedOrderByPlayer[(int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer].items.Count;

                if (isProcessedBuyingOrder != lastIsProcessedBuyingOrder || unit == null)
				{
					altUpdate = true;
                    lastIsProcessedBuyingOrder = isProcessedBuyingOrder;
				}

                var lp = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
                if (lp != null)
                {
                    int unitCountCheck = lp.ClientGetUnitCount();
                    int prestigeCheck = lp.prestige;

                    if (unitCountCheck != localPlayerUnitCount || prestigeCheck != localPlayerPrestige)
                    {
                        localPlayerUnitCount = unitCountCheck;
                        localPlayerPrestige = prestigeCheck;
                        localMoneyChanged = true;
                    }
                }
			}
			else if(altKeyPressed != MonoBehaviourSingleton<GameInput>.instance.altKeyPressed)
			{
				altUpdate = true;
				altKeyPressed = MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
			}
			else if(!update)
			{
				for (int i = 0, count = targetUnitCrew.Length; i < count; i++)
				{
					if(targetUnitCrew[i] != unit.state.crewState[i].seatType)
					{
						update = true;
						break;
					}
				}
			}

			if (!isActive || update || altUpdate || localMoneyChanged)
			{
				panelAnimator.Play("FadeIn");
				if (!isActive)
				{
					panelAnimator.Play("FadeIn");
				}
				isActive = true;

                var lp = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
                var team = MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(lp.ident);
				string name = GetPrototypeName(unit);
				// Once a train or boat order is processed, the portrait shows the locomotive or
				// heavy landing craft instead of the factory.
				if (state == InfoPanelState.FactoryPanel && isProcessedBuyingOrder)
				{
                    if (unit.prototype.factoryType == FactoryType.CTFArmor)
                        name = MultiplayerPrototype.instance.trainSetup.locomotive.name.ToString().ToLower();
                    else if (unit.prototype.factoryType == FactoryType.CTFArmorBoat)
                        name = MultiplayerPrototype.instance.heavyLandingCraft.name.ToString().ToLower();
				}

				if (icons.ContainsKey(name))
				{
					unitIcon.sprite = icons[name];
				}
                else if (unit.prototype.type == UnitType.Building)
                {
                    if (MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4)
                    {
                        unitIcon.sprite = icons["def_addon4_building"];
                    } 
                    else
                    {
                        unitIcon.sprite = icons["def_building"];
                    }
                }
				else
				{
					unitIcon.sprite = missingIcon;
				}

                // A zeppelin whose reinforcement is not yet dispensed for the local team is tinted
                // with its group's message colour; every other portrait resets to white.
                if (unit.IsZeppelin() && MultiplayerPrototype.instance && unit.unitGroup != null && !unit.unitGroup.reinforcementDispensed[(int)team])
                    unitIcon.color = MultiplayerPrototype.instance.GetReinforcementMessageColor(unit.unitGroup.reinforcementGroupIndex);
                else
                    unitIcon.color = Color.white;

				elite.enabled = unit.state.elite || Utils.HasAnyFlag<AuxiliaryType>(unit.prototype.auxType, AuxiliaryType.SpecialForcesSoldier);
                if (elite.enabled)
                {
                    if (unit.state.elite)
                        elite.sprite = eliteIcon;
                    else
                        elite.sprite = veteranIcon;
                }

				// The heavy-MG badge shows only for infantry carrying a heavy gun.
				heavyMGImage.enabled = unit.serverUnit.IsInfantry() && unit.state.resources.heavyGun != HeavyGunType.None;

				// The localized display name is used when it exists, otherwise the prototype name;
				// elite units get a localized suffix.
				if (unit.prototype.feedback.localizedName.Length > 0)
				{
					unitName.text = MonoBehaviourSingleton < Localization > .instance.GetLocalizedText(unit.prototype.feedback.localizedName);
				}
				else
				{
					unitName.text = MonoBehaviourSingleton < Localization > .instance.GetLocalizedText(unit.prototype.name);
				}

				if (unit.state.elite)
				{
					unitName.text += " ( " + MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Elite") + " ) ";
				}

				// Makes every bar rewrite its text on the UpdateUnitInfo call that follows.
				for (int i = 0; i < bars.Length; i++)
				{
					bars[i].firstUpdate = true;
				}

				// Each order item fills slot i with its icon, so an order may hold at most maxCrew
				// items. Manpower counts the prototype's crew plus any extra crew prototypes.
				if (state == InfoPanelState.FactoryPanel)
				{
                    int totalPrice = 0;
                    int totalUnitmanpower = 0;

                    var preparedOrder = unit.state.preparedOrderByPlayer[(int)lp.ident];
                    if (preparedOrder != null)
                    {
                        for (int i = 0, count = preparedOrder.items.Count; i < count; i++)
                        {
                            var itemPrepared = preparedOrder.items[i];
                            string orderName = itemPrepared.prototype.name.ToString().ToLower();
                            if (smallIcons.ContainsKey(orderName))
                            {
                                crew[i].sprite = smallIcons[orderName];
                            }
                            else
                            {
                                crew[i].sprite = missiongGroupIcon;
                            }
                            crewElite[i].enabled = false;
                            modulDamaged[i].enabled = false;

                            totalPrice += itemPrepared.price;
                            totalUnitmanpower += itemPrepared.prototype.crewNumber + itemPrepared.crewPrototypes.Length;
                        }

                        preparedOrderItemCount = preparedOrder.items.Count;
                    }
                    
                    // One seat background is shown for a normal factory, and as many as
                    // maxUnitsByTrain for a train factory.
                    int maxSeats = 1;
                    if (unit.prototype.factoryType == FactoryType.CTFArmor)
                        maxSeats = MultiplayerPrototype.instance.maxUnitsByTrain;
		            for (int i = 0; i < maxCrew; i++)
					{
                        crew[i].enabled = (i < preparedOrderItemCount);
						crewBackground[i].enabled = (i < maxSeats);
                        if (crewCounterBackground[i].activeSelf)
						    crewCounterBackground[i].SetActive(false);
                        if (crewBar[i].gameObject.activeSelf)
							crewBar[i].gameObject.SetActive(false);
					}

                    if (!purchasePanel.activeSelf)
                        purchasePanel.SetActive(true);
                    purchasePrice.text = totalPrice.ToString();
                    purchasePersonnel.text = totalUnitmanpower.ToString();

                    // Personnel turns red when the unit limit minus (current units + order
                    // manpower) is 0 or less, and yellow at 5 or less; with a limit of 100, 90
                    // units and 6 manpower the margin is 4, so yellow. Price uses prestige minus
                    // total price in the same way with 50: prestige 300 against a price of 260
                    // leaves 40, so yellow.
                    int moneyCheck = localPlayerPrestige;
                    int personnelCheck = localPlayerUnitCount + totalUnitmanpower;

                    if (MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit - personnelCheck <= 0)
                        purchasePersonnel.color = Color.red;
                    else if (MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit - personnelCheck <= 5)
                        purchasePersonnel.color = Color.yellow;
                    else
                        purchasePersonnel.color = Color.white;

                    if (moneyCheck - totalPrice <= 0)
                        purchasePrice.color = Color.red;
                    else if (moneyCheck - totalPrice <= 50)
                        purchasePrice.color = Color.yellow;
                    else
                        purchasePrice.color = Color.white;
				}
                else if (state == InfoPanelState.Reinforcement)
                {
                    var ug = unit.state.unitGroup;
                    List<MultiplayerGeneral.ReinforcementUIElement> uiElements = null;
                    int uiElementsCount = 0;
                    if (ug && !ug.reinforcementDispensed[(int)team])
                    {
                        var refType = ug.reinforcement;
                        var refCategory = ug.reinforcementCategory;
                        uiElements = MultiplayerPrototype.instance.generals[lp.safeGeneralIndex].GetReinforcementUIList(refType, refCategory, MonoBehaviourSingleton<GameLogic>.instance.playerCount);
                        uiElementsCount = uiElements?.Count ?? 0;
                    }

                    for (int i = 0; i < maxCrew; i++)
                    {
                        crewElite[i].enabled = false;
                        modulDamaged[i].enabled = false;

                        if (i < uiElementsCount)
                        {
                            if (uiElements[i].unit == null)
                            {
                                // An id outside externalSupports leaves the slot's previous sprite
                                // in place.
                                int id = (int)uiElements[i].airSupport;
                                if (id < externalSupports.Length)
                                {
                                    crew[i].sprite = externalSupports[id];
                                }
                            }
                            else
                            {
                                string orderName = uiElements[i].unit.name.ToString().ToLower();
                                if (smallIcons.ContainsKey(orderName))
                                {
                                    crew[i].sprite = smallIcons[orderName];
                                }
                                else
                                {
                                    crew[i].sprite = missiongGroupIcon;
                                }
                            }
                            if (!crewCounterBackground[i].activeSelf)
                                crewCounterBackground[i].SetActive(true);
                            crewCounter[i].text = uiElements[i].count.ToString();
                        }
                        else if (crewCounterBackground[i].activeSelf)
                        {
                            crewCounterBackground[i].SetActive(false);
                        }

                        crew[i].enabled = i < uiElementsCount;
                        crewBackground[i].enabled = true;
                        if (crewBar[i].gameObject.activeSelf)
                            crewBar[i].gameObject.SetActive(false);
                    }

                    if (purchasePanel.activeSelf)
                        purchasePanel.SetActive(false);
                }
                else
				{
					if (purchasePanel.activeSelf)
						purchasePanel.SetActive(false);

                    if (state == InfoPanelState.Warship)
                    {
                        UpdateWarshipModules();
                    }
                    else
                    {
                        UpdateSeatPanel();
                    }
				}

                // The armor detail appears only for ground vehicles that are not warships while
                // Alt is held. Each face shows the prototype armor plus the extra armor when the
                // unit has armor, and both side faces use the same side value.
                if (altKeyPressed && unit.IsGroundVehicle() && !unit.IsWarship())
                {
                    if(!detailedPanel.activeSelf)
                    {
                        detailedPanel.SetActive(true);
                    }
                    frontArmor.text = (unit.prototype.frontArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.frontArmor : 0)).ToString();
                    backArmor.text = (unit.prototype.backArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.backArmor : 0)).ToString();
                    leftSideArmor.text = (unit.prototype.sideArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.sideArmor : 0)).ToString();
                    rightSideArmor.text = (unit.prototype.sideArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.sideArmor : 0)).ToString();
                    topArmor.text = (unit.prototype.topArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.topArmor : 0)).ToString();
                }
                else if(detailedPanel.activeSelf)
                {
                    detailedPanel.SetActive(false);
                }

                // Neutral units keep the default background; all others use the background for the
                // owner's country.
                var alignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
                bool neutral = (alignment == Unit.UnitAlignment.Neutral);
                if (neutral)
                {
                    panel.GetComponent<Image>().sprite = background;
                }
                else
                {
                    panel.GetComponent<Image>().sprite = backgrounds[(int)(MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(unit.state.player).country)];
                }
            }
            // Runs on every call even without a rebuild, so the bars keep tracking live values.
            UpdateUnitInfo(unitChanged);
        }
    }

    /// <summary>
    /// Refreshes bars, seat visibility and status icons for the cached unit. For a non-targetable
    /// unit the HP and shield maxima become 0, which hides them, and the invulnerable bar gets the
    /// full HP instead, drawn full. AP and HE ammo pass absolute counts through UpdateBarValue.
    /// </summary>
    private void UpdateUnitInfo(bool unitChanged)
    {
        float hp = unit.state.hp;
        if (unit.IsBuilding())
        {
            hp = unit.serverUnit.serverModel.lastSeenHP;
        }
        UpdateBar(bars[(int)BarType.Hp], hp, unit.IsTargetable() ? unit.GetFullHP() : 0, unitChanged);
        UpdateBar(bars[(int)BarType.Shield], hp, unit.IsTargetable() ? unit.GetFullHP() : 0, unitChanged, true);
        UpdateBar(bars[(int)BarType.InvulnerableHp], 1, unit.IsTargetable() ? 0 : unit.GetFullHP(), unitChanged);
		UpdateBarValue(bars[(int)BarType.AP], unit.GetAPAmmoCount(), unit.GetMaxAPAmmo(), unitChanged);
		UpdateBarValue(bars[(int)BarType.HE], unit.GetHEAmmoCount(), unit.GetMaxtHEAmmo(), unitChanged);
        UpdateBar(bars[(int)BarType.Bullet], unit.state.resources.ammoBullet, unit.AmmoBullet, unitChanged);
        UpdateBar(bars[(int)BarType.Fuel], unit.state.resources.fuel, unit.prototype.fuel, unitChanged);
        UpdateBar(bars[(int)BarType.SupplyAmmo], unit.state.resources.supply.ammo, unit.prototype.supply.ammo, unitChanged);
        UpdateBar(bars[(int)BarType.SupplyFuel], unit.state.resources.supply.fuel, unit.prototype.supply.fuel, unitChanged);
        UpdateBar(bars[(int)BarType.SupplyParts], unit.state.resources.supply.parts, unit.prototype.supply.parts, unitChanged);
        UpdateBar(bars[(int)BarType.Medicine], unit.state.resources.supply.medicine, unit.prototype.supply.medicine, unitChanged);
        UpdateBar(bars[(int)BarType.Flame], unit.state.resources.ammoFlame, unit.prototype.ammoFlame, unitChanged);

        int currentNumber = unit.GetCrewNumber();
        int soldierCount = unit.state.storedCrewMember;

        Unit.UnitAlignment alignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
        bool isOnLocalPlayerTeam = alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Allied;

        // Trenches show no crew status.
        if (unit.GetUnitType() == UnitType.Trench)
        {
            currentNumber = 0;
        }

        // Seat slots are managed here only in the plain single view: the first currentSeatNumber
        // slots are shown, and only for own or allied units.
        if (state != InfoPanelState.FactoryPanel && state != InfoPanelState.Reinforcement && state != InfoPanelState.Warship)
        {
            for (int i = 0, count = maxCrew; i < count; i++)
            {
                crew[i].enabled = (i < currentSeatNumber) && isOnLocalPlayerTeam;
                crewBackground[i].enabled = crew[i].enabled;
                if (crewCounterBackground[i].activeSelf)
                    crewCounterBackground[i].SetActive(false);
            }
        }

        // Engine and track icons show for vehicles with a valid driver state that are neither
        // infantry nor warships; the gun icon also needs a primary weapon. Each damaged overlay
        // follows its own flag alone.
        bool show = unit.state.currentDriverState.IsValid() && unit.prototype.type != UnitType.Infantry && !unit.IsWarship() ? true : false;

        engineStatus.enabled = show;
        engineStatusDamaged.enabled = unit.state.engineDamaged;

        trackStatus.enabled = show;
        trackStatusDamaged.enabled = unit.state.trackDamaged;

        gunStatus.enabled = show && unit.GetPrimaryWeapon() != null;
        gunStatusDamaged.enabled = unit.state.gunDamaged;

        // The crew icon shows when the unit has crew slots; its damaged overlay shows when fewer
        // soldiers are stored than that number. Dug holes are excluded from both.
        crewStatus.enabled = currentNumber > 0 && !(unit.prototype.auxType == AuxiliaryType.DiggedHole);
        crewStatusDamaged.enabled = soldierCount < currentNumber && !(unit.prototype.auxType == AuxiliaryType.DiggedHole);

        if (unit.IsWarship())
        {
            UpdateWarshipModulesText();
        }
    }

    /// <summary>
    /// Set once in ClientStart from the slot pool size.
    /// </summary>
    private int maxUnitInfo = 0;
    /// <summary>
    /// The smallest drawn fraction for a non-zero value, so a small remainder is still visible.
    /// </summary>
    private const float minBarSize = 0.04f;

    /// <summary>
    /// current is a fraction and the shown value is current * max: hp 0.5 with 400 full HP shows
    /// "200 / 400".
    /// </summary>
    private void UpdateBar(Bar bar, float current, float max, bool unitChanged, bool shield = false)
    {
        UpdateBar(bar, current, current * max, max, unitChanged, shield);
    }

    /// <summary>
    /// Converts an absolute count into a fraction: 6 of 20 gives 0.3 and the text "6 / 20". A max
    /// of 0 makes the fraction non-finite, but while a unit is cached the core method hides the bar
    /// first.
    /// </summary>
    private void UpdateBarValue(Bar bar, float currentValue, float max, bool unitChanged, bool shield = false)
    {
        UpdateBar(bar, currentValue / max, currentValue, max, unitChanged, shield);
    }

    /// <summary>
    /// Core bar update. It hides bars with max 0, and for units not owned by the local player it
    /// hides everything except the two HP bars, unless the unit is an infantry supply depot.
    /// Warships show only the HP bar. The text updates only when the value changes, and the drawn
    /// width eases toward the target.
    /// </summary>
    private void UpdateBar(Bar bar, float current, float currentValue, float max, bool unitChanged, bool shield = false)
    {
        if (unit)
        {
            if (max == 0 || (bar != bars[(int)BarType.Hp] && bar != bars[(int)BarType.InvulnerableHp] && unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer && !unit.IsInfantrySupplyDepot()))
            {
                if (bar.gameObject.activeSelf)
                    bar.gameObject.SetActive(false);
                return;
            }
        }

        if (unit && unit.IsWarship() && bar != bars[(int)BarType.Hp])
        {
            if (bar.gameObject.activeSelf)
                bar.gameObject.SetActive(false);
            return;
        }

        int currentInInt = Mathf.RoundToInt(currentValue);
        // The text is rebuilt only when the fraction changes or firstUpdate is set; the
        // invulnerable bar shows no text.
        if (bar.current != current || bar.firstUpdate)
        {
            bar.current = current;
            if (bar == bars[(int)BarType.InvulnerableHp])
                bar.text.text = string.Empty;
            else if (bar.text)
                bar.text.text = currentInInt + " / " + (int)max;
            bar.firstUpdate = false;
        }

        // For a shield, only the amount above 1 is drawn; at 1 or below the bar hides. Its text
        // has already been written with the full value by this point.
        if (shield)
        {
            current = current - 1f;
            if (current <= 0)
            {
                if (bar.gameObject.activeSelf)
                    bar.gameObject.SetActive(false);
                return;
            }
        }

        current = Mathf.Clamp01(current);

        // A unit change snaps the width; otherwise it moves 0.06 per call. Going from 1.0 to 0.7
        // takes five calls: 0.94, 0.88, 0.82, 0.76, 0.70.
        if (unitChanged)
        {
            bar.barGUI = current;
        }
        else if (bar.barGUI > current)
        {
            bar.barGUI -= 0.06f;
            if (bar.barGUI < current)
            {
                bar.barGUI = current;
            }
        }
        else if (bar.barGUI < current)
        {
            bar.barGUI += 0.06f;
            if (bar.barGUI > current)
            {
                bar.barGUI = current;
            }
        }

        // A value that rounds to 0 draws nothing; any other value draws at least minBarSize.
        if (currentInInt == 0)
        {
            bar.barGUI = 0;
        }
        else if (bar.barGUI < minBarSize)
        {
            bar.barGUI = minBarSize;
        }

        // In these states the width is at least minUIHP unless barGUI is 0: a barGUI of 0.05 on a
        // 200-wide bar draws 24. Non-shield bars at or below 0.25 overlay a warning of the same
        // width using the pulsing alpha. Reinforcement and group bars use the plain width.
        if (state == InfoPanelState.Single || state == InfoPanelState.FactoryPanel || state == InfoPanelState.Warship) // hp display workaround to show somethings
        {
            Vector2 sizeDelta = new Vector2(bar.sizeDelta.x * (Mathf.Max(bar.barGUI, minUIHP)), bar.sizeDelta.y);
            if (bar.barGUI == 0)
                sizeDelta.x = 0;
            bar.barRect.sizeDelta = sizeDelta;
            if (bar.warningRect)
            {
                if (bar.barGUI <= flastHPLimit && !shield)
                {
                    bar.warningRect.sizeDelta = sizeDelta;
                    bar.warningImage.color = alpha;
                    bar.warningImage.enabled = true;
                }
                else
                {
                    bar.warningImage.enabled = false;
                }
            }
        }
        else
        {
            bar.barRect.sizeDelta = new Vector2(bar.sizeDelta.x * bar.barGUI, bar.sizeDelta.y);
        }

        if (!bar.gameObject.activeSelf)
            bar.gameObject.SetActive(true);
    }

    /// <summary>
    /// The equipment badge shows when the unit carries a heavy gun, except on a deployed heavy gun
    /// itself.
    /// </summary>
    private void UpdateUnitSpecialEquipment(Unit unit, Image equipmentImage)
    {
        bool isDeployedHeavyGun = unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun;
        equipmentImage.enabled = (unit.state.resources.heavyGun != HeavyGunType.None) && !isDeployedHeavyGun;
    }

    /// <summary>
    /// Fills the single panel's seats, capped at maxCrew; the loop reads crewState for every one of
    /// the maxCrew slots. A seat whose unit index resolves to a client unit shows that occupant's
    /// icon, elite badge and HP bar; an empty seat shows its seat-type sprite. The texts are
    /// cleared because warships reuse them.
    /// </summary>
    private void UpdateSeatPanel()
    {
        int maximum = Mathf.Min(unit.GetSeatNumbers(), maxCrew);
        currentSeatNumber = maximum;
        int counter = 0;

        for (int i = 0, count = maxCrew; i < count; i++)
        {
            crewText[i].text = string.Empty;
            Unit u;
            if (MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.state.crewState[i].unit, out u))
            {
                string name = u.prototype.name.ToString().ToLower();
                counter++;
                if (smallIcons.ContainsKey(name))
                {
                    crew[i].sprite = smallIcons[name];
                }
                else
                {
                    crew[i].sprite = missiongGroupIcon;
                }

                if (!crewBar[i].gameObject.activeSelf)
                    crewBar[i].gameObject.SetActive(true);
                crewElite[i].enabled = u.state.elite || Utils.HasAnyFlag<AuxiliaryType>(u.prototype.auxType, AuxiliaryType.SpecialForcesSoldier);
                if (crewElite[i].enabled)
                {
                    if (u.state.elite)
                        crewElite[i].sprite = eliteIconMultiselect;
                    else
                        crewElite[i].sprite = veteranIconMultiselect;
                }
                UpdateBar(crewBar[i], u.state.hp, u.GetFullHP(), false);
            }
            else
            {
                crew[i].sprite = seats[(int)unit.state.crewState[i].seatType];
                if (crewBar[i].gameObject.activeSelf)
                    crewBar[i].gameObject.SetActive(false);
                crewElite[i].enabled = false;
                modulDamaged[i].enabled = false;
            }
        }
        // Occupants beyond the seat count still widen the visible range, so none of them is
        // hidden.
        if (currentSeatNumber < counter)
        {
            currentSeatNumber = counter;
        }
    }
    /// <summary>
    /// Returns the next module index after currState, among the 6 module entries, whose maximum is
    /// above 0 and that is visible on the UI, or 6 when there is none. With modules 0 and 3
    /// visible, the calls go -1 to 0, 0 to 3, and 3 to 6.
    /// </summary>
    private int GetNextVisibleState(int currState)
    {
        currState++;
        for (; currState < 6; currState++)
        {
            if (unit.state.moduleState[currState].maxNumber > 0 && unit.prototype.moduleMap[currState].visibleOnUI)
            {
                break;
            }
        }
        return currState;
    }

    /// <summary>
    /// Visible modules fill slots from 0 in order, at most six of them. Slots 6, 7 and 8 are
    /// reserved for fighters, bombers and torpedo bombers when the prototype carries them. With
    /// three visible modules, slots 0 to 2 show modules, 3 to 5 stay hidden and 6 shows fighters if
    /// the prototype carries any.
    /// </summary>
    private void UpdateWarshipModules()
    {
        int state = GetNextVisibleState(-1);
        for (int i = 0, count = maxCrew; i < count; i++)
        {
            bool show = false;
            crewElite[i].enabled = false;
            modulDamaged[i].enabled = false;

            if (state < 6)
            {
                string name = unit.prototype.moduleMap[state].id.ToLower();
                if (smallIcons.ContainsKey(name))
                {
                    crew[i].sprite = smallIcons[name];
                }
                else
                {
                    crew[i].sprite = missiongGroupIcon;
                }

                state = GetNextVisibleState(state);
                show = true;
            }
            else if (i == 6 && unit.prototype.navalFighterCount > 0)
            {
                crew[i].sprite = smallIcons["air_fighter"];
                show = true;
            }
            else if (i == 7 && unit.prototype.navalBomberCount > 0)
            {
                crew[i].sprite = smallIcons["air_fighterbomber"];
                show = true;
            }
            else if (i == 8 && unit.prototype.navalTorpedoBomberCount > 0)
            {
                crew[i].sprite = smallIcons["air_torpedobomber"];
                show = true;
            }
            else
            {
                show = false;
            }
            crew[i].enabled = show;
            crewBackground[i].enabled = show;
            if (crewBar[i].gameObject.activeSelf)
            {
                crewBar[i].gameObject.SetActive(false);
            }
            if (crewCounterBackground[i].activeSelf)
            {
                crewCounterBackground[i].SetActive(false);
            }
        }
    }

    /// <summary>
    /// Writes the texts for the same slot layout as UpdateWarshipModules: each module shows
    /// "current / max", and each air slot shows "on mission / aboard / total", so 2 on mission and
    /// 4 aboard gives "2 / 4 / 6".
    /// </summary>
    private void UpdateWarshipModulesText()
    {
        int state = GetNextVisibleState(-1);
        for (int i = 0, count = maxCrew; i < count; i++)
        {
            if (state < 6)
            {
                crewText[i].text = unit.state.moduleState[state].currentNumber + " / " + unit.state.moduleState[state].maxNumber;
                bool isDamaged = unit.state.moduleState[state].currentNumber < unit.state.moduleState[state].maxNumber;
                // The damage overlay is touched only when its visibility changes. A destroyed
                // module, with current at 0, gets the destroyed sprite and any other damaged
                // module gets the damaged sprite.
                if(modulDamaged[i].enabled != isDamaged)
                {
                    modulDamaged[i].enabled = isDamaged;
                    if (isDamaged)
                    {
                        if(unit.state.moduleState[state].currentNumber == 0)
                        {
                            modulDamaged[i].sprite = modulDestroyedSprite;
                        }
                        else
                        {
                            modulDamaged[i].sprite = modulDamagedSprite;
                        }
                    }
                }
                state = GetNextVisibleState(state);
            }
            else if (i == 6 && unit.prototype.navalFighterCount > 0)
            {
                crewText[i].text = unit.state.navalFightersOnMission + " / " + unit.state.resources.navalFighter + " / " + (unit.state.navalFightersOnMission + unit.state.resources.navalFighter);
            }
            else if (i == 7 && unit.prototype.navalBomberCount > 0)
            {
                crewText[i].text = unit.state.navalBombersOnMission + " / " + unit.state.resources.navalBomber + " / " + (unit.state.navalBombersOnMission + unit.state.resources.navalBomber);
            }
            else if (i == 8 && unit.prototype.navalTorpedoBomberCount > 0)
            {
                crewText[i].text = unit.state.navalTorpedoBombersOnMission + " / " + unit.state.resources.navalTorpedoBomber + " / " + (unit.state.navalTorpedoBombersOnMission + unit.state.resources.navalTorpedoBomber);
            }
            else
            {
                crewText[i].text = string.Empty;
                modulDamaged[i].enabled = false;
            }
        }
    }

    /// <summary>
    /// Panel modes chosen by ClientUpdate; Single, Warship, FactoryPanel and Reinforcement share
    /// the single sub-panel.
    /// </summary>
    private enum InfoPanelState
	{
		None,
		Single,
		Group,
        Warship,
        FactoryPanel,
        Reinforcement,
    }

    /// <summary>
    /// Each name must match a child of the single panel, and the declaration order sets each
    /// value's index in bars.
    /// </summary>
    public enum BarType
	{
		Hp,
		Shield,
		InvulnerableHp,
		Fuel,
		AP,
		HE,
		Bullet,
		SupplyAmmo,
		SupplyFuel,
		SupplyParts,
		Medicine,
        Flame,
    }

	/// <summary>
	/// Profiler section that brackets each ClientUpdate call.
	/// </summary>
	private static Profiler.Section profileInfoPanelUIUpdate = new Profiler.Section("InfoPanelUI.Update", Profiler.Frame.Client);

	/// <summary>
	/// barGUI is the drawn fraction that eases toward its target; current is the last target, used
	/// to detect text changes; sizeDelta is the full authored size used to scale the width.
	/// </summary>
	private class Bar
	{
		internal float barGUI;
		internal float current;
		internal bool firstUpdate;
		internal GameObject gameObject;
		internal Image image;
		internal RectTransform barRect;
		internal Text text;
		internal Image warningImage;
		internal RectTransform warningRect;
		internal Vector2 sizeDelta;
	}

	/// <summary>
	/// unit is the unit last shown in the slot; comparing it with the next unit decides whether the
	/// slot's icon is reloaded.
	/// </summary>
	private class UnitInfo
	{
		internal Unit unit;
		internal bool firstUpdate;
		internal GameObject gameObject;
		internal Image image;
		internal Bar hpBar;
		internal Bar shieldBar;
		internal Image flash;
		internal Image maintenance;
		internal Image suffer;
		internal Image selected;
        internal Image equipment;
        internal Image elite;
    }
}
