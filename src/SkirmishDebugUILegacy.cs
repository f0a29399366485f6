/*
 * Draws an IMGUI debug overlay for the skirmish AIs of up to two teams. Its tabs cover stats,
 * recent events and airstrikes, shop purchases and deliveries, and log entries, and a draw mode
 * puts group lines in the scene. A State value picks the tab: CycleState steps through the states,
 * tab buttons set one directly, and the component turns itself off whenever the state is Off.
 * Update keeps a growing per-team cache of every pending delivery it has seen, so the shop tab can
 * still show orders after they finish. Each OnGUI pass lays out rows with a shared cursor: setting
 * RowCount moves currentY, and each draw method places labels at currentY and then increments
 * RowCount, so one frame's row total sizes the window and scroll area of the next.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class SkirmishDebugUILegacy : MonoBehaviourSingleton<SkirmishDebugUILegacy>
{
    // Constants
    const int xMin = 100;
    const int xMax = 1200;

    /// <summary>
    /// Team1 values sit at odd indices and Team2 values at even indices from 2 up; OnGUI relies on
    /// this parity to pick the team, and CycleState wraps from Team2_Logs back to Off.
    /// </summary>
    enum State { Off, Team1_Info, Team2_Info, Team1_Draw, Team2_Draw, Team1_RecentEvents, Team2_RecentEvents, Team1_ShopEvents, Team2_ShopEvents, Team1_Logs, Team2_Logs }

    // Properties
    public int RowCount
    {
        // Moves the layout cursor to the top of the given row, e.g. RowCount 3 puts currentY at
        // 60; code that sets currentY directly, as DrawTabs does, leaves the two out of step until
        // the next set.
        set
        {
            rowCount = value;

            currentY = rowCount * rowHeight;
        }
        get
        {
            return rowCount;
        }
    }

    /// <summary>
    /// Each enable runs OnEnable, which picks the Team1 stats tab, or Team2's when there is no
    /// Team1 AI.
    /// </summary>
    State state;

    Vector2 scrollPosition;
    /// <summary>
    /// Y position, in pixels, where the next row is drawn.
    /// </summary>
    int currentY = 4;
    int windowWidth = 1116;
    SkirmishAI team1SkirmishAI;
    SkirmishAI team2SkirmishAI;
    Texture2D textBackground;
    const string separator = "___________________________________________________________________________________________________________________________________________________";
    /// <summary>
    /// Deliveries reported as pending in the latest Update.
    /// </summary>
    private List<ServerUnit.DeliveryInfo> currentTeam1Deliveries;
    private List<ServerUnit.DeliveryInfo> currentTeam2Deliveries;
    /// <summary>
    /// Every delivery ever seen pending for the team; entries are never removed, so the shop tab
    /// can show finished orders, which are those missing from the current list.
    /// </summary>
    private List<ServerUnit.DeliveryInfo> cachedTeam1Deliveries = new List<ServerUnit.DeliveryInfo>();
    private List<ServerUnit.DeliveryInfo> cachedTeam2Deliveries = new List<ServerUnit.DeliveryInfo>();
    // Can only display fullRows on screen without scrolling, the rest you need to scroll down
    const int fullRows = 26;
    /// <summary>
    /// Height of one row in pixels; it is also the y of the window box, so the box starts one row
    /// down.
    /// </summary>
    const int rowHeight = 20;
    /// <summary>
    /// Added to heights as a small bottom margin, and reused as the horizontal gap between tab
    /// buttons.
    /// </summary>
    const int topMargin = 2;
    int rowCount = 0;
    bool showCompletedDeliveries = true;
    bool showBuyingInfoDetails = true;
    /// <summary>
    /// The box starts this far left of xMin, so labels at xMin sit inset inside it.
    /// </summary>
    const int sidePadding = 8;
    /// <summary>
    /// Subtracted from the box height to size the scroll view.
    /// </summary>
    const int topPadding = 20;

    void OnEnable()
    {
        // Builds the 1x1 half-transparent black background texture only once; Apply uploads the
        // pixel.
        if (!textBackground)
        {
            textBackground = new Texture2D(1, 1);
            textBackground.SetPixel(0, 0, new Color(0, 0, 0, 0.5f));
            textBackground.Apply();
        }

        // Either lookup can be null when that team has no skirmish AI, which hides that team's
        // tabs.
        team1SkirmishAI = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Find(s => s.Team == TeamId.Team1);
        team2SkirmishAI = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Find(s => s.Team == TeamId.Team2);
        state = team1SkirmishAI == null ? State.Team2_Info : State.Team1_Info;
    }

    void Start()
    {
        // Unity calls OnEnable before Start, so this overrides the tab OnEnable picked and keeps
        // the overlay hidden until CycleState turns it on.
        state = State.Off;
        enabled = false;
    }

    void Update()
    {
        // Turns the component off on the frame after the Close tab sets Off, which stops both
        // Update and OnGUI.
        enabled = state != State.Off;

        // Only NormalSkirmishAI exposes pending deliveries; for other AI types the current list is
        // not refreshed.
        if (team1SkirmishAI is NormalSkirmishAI)
        {
            currentTeam1Deliveries = ((NormalSkirmishAI)team1SkirmishAI).GetPendingDeliveries();
            // Appends only deliveries not already cached, so the cache holds each delivery once
            // and keeps it after it leaves the pending list.
            cachedTeam1Deliveries.AddRange(currentTeam1Deliveries.Where(d => !cachedTeam1Deliveries.Contains(d)));
        }
        if (team2SkirmishAI is NormalSkirmishAI)
        {
            currentTeam2Deliveries = ((NormalSkirmishAI)team2SkirmishAI).GetPendingDeliveries();
            cachedTeam2Deliveries.AddRange(currentTeam2Deliveries.Where(d => !cachedTeam2Deliveries.Contains(d)));
        }
    }

    public void CycleState()
    {
        // Steps to the next of the enum's 11 values, e.g. Team2_Logs (10) gives 11 % 11 = 0, which
        // is Off.
        state = (State)(((int)state + 1) % Enum.GetValues(typeof(State)).Length);
        enabled = state != State.Off;
    }

    void OnGUI()
    {
        if (state == State.Off)
        {
            return;
        }

        // Sizes the box from last frame's RowCount, because the count is reset below; the row
        // count plus two is clamped to 9..28 rows, so 5 rows gives 9*20+2 = 182 pixels and 40 rows
        // gives 28*20+2 = 562.
        int viewportHeight = rowHeight * Mathf.Clamp(RowCount + 2, 9, fullRows + 2) + topMargin;
        // Content height of last frame's rows; when it exceeds the viewport, the scroll view lets
        // the user scroll.
        int scrollableViewableHeightArea = rowHeight * RowCount + topMargin;

        Rect outerRect = new Rect(xMin - sidePadding, rowHeight, windowWidth, viewportHeight);
        GUI.Box(outerRect, textBackground);

        // Resets the cursor for this frame; DrawTabs then draws at y 4 and ends on row 1, so
        // content inside the scroll view starts at y 20.
        RowCount = 0;
        DrawTabs();

        // Controls inside the scroll view use coordinates relative to its rect, which sits at x
        // 12, so content drawn at xMin appears at x 112 on screen.
        Rect scrollViewRect = new Rect(outerRect.x - 80, outerRect.y, outerRect.width, outerRect.height - topPadding);
        // Adds 50 pixels of scrollable space below the last row.
        int scrollableViewableArea = scrollableViewableHeightArea + 50;
        // The content is 20 pixels narrower than the view, so no horizontal scrollbar appears.
        Rect scrollableArea = new Rect(0, 0, scrollViewRect.width - 20, scrollableViewableArea);
        scrollPosition = GUI.BeginScrollView(scrollViewRect, scrollPosition, scrollableArea);

        // Checked again because pressing Close in DrawTabs sets Off during this same pass; every
        // early exit still calls EndScrollView to balance BeginScrollView.
        if (state == State.Off)
        {
            GUI.EndScrollView();
            return;
        }

        // Odd states are Team1 tabs and even states are Team2 tabs, e.g. Team2_ShopEvents (8)
        // picks team2SkirmishAI.
        SkirmishAI currentSkirmishAI = ((int)state % 2) == 0 ? team2SkirmishAI : team1SkirmishAI;
        if (currentSkirmishAI == null)
        {
            GUI.EndScrollView();
            return;
        }

        switch (state)
        {
            case State.Team1_Info:
            case State.Team2_Info:
                DrawTeamInfo(currentSkirmishAI);
                break;
            case State.Team1_Draw:
            case State.Team2_Draw:
                // Draws through Debug.DrawLine rather than the GUI, so this tab leaves the panel
                // empty apart from the tabs.
                DrawTeamLines();
                break;
            case State.Team1_RecentEvents:
            case State.Team2_RecentEvents:
                DrawRecentEvents(currentSkirmishAI);
                break;
            case State.Team1_ShopEvents:
            case State.Team2_ShopEvents:
                // The as cast yields null for AI types other than NormalSkirmishAI, and the shop
                // and log drawers then show nothing.
                DrawShopInfo(currentSkirmishAI as NormalSkirmishAI);
                break;
            case State.Team1_Logs:
            case State.Team2_Logs:
                DrawSkirmishAILogs(currentSkirmishAI as NormalSkirmishAI);
                break;
        }

        GUI.EndScrollView();
    }

    void DrawTabs()
    {
        // Tabs are placed directly at y 4 while RowCount is 0; the increment at the end moves the
        // cursor to row 1.
        currentY = 4;

        // Row 1
        int columnX = xMin;
        GUI.skin.label.fontStyle = FontStyle.Bold;
        GUI.skin.label.alignment = TextAnchor.UpperLeft;

        bool hasTeam1 = team1SkirmishAI != null;
        bool hasTeam2 = team2SkirmishAI != null;

        // A tab appears only for a team that has an AI; the Draw states have no tab and are
        // reached only through CycleState.
        if (hasTeam1)
        {
            DrawTabButton("T1 Stats", State.Team1_Info, ref columnX);
        }
        if (hasTeam2)
        {
            DrawTabButton("T2 Stats", State.Team2_Info, ref columnX);
        }

        if (hasTeam1)
        {
            DrawTabButton("T1 Events", State.Team1_RecentEvents, ref columnX);
        }
        if (hasTeam2)
        {
            DrawTabButton("T2 Events", State.Team2_RecentEvents, ref columnX);
        }

        if (hasTeam1)
        {
            DrawTabButton("T1 Shop", State.Team1_ShopEvents, ref columnX);
        }
        if (hasTeam2)
        {
            DrawTabButton("T2 Shop", State.Team2_ShopEvents, ref columnX);
        }

        if (hasTeam1)
        {
            DrawTabButton("T1 Logs", State.Team1_Logs, ref columnX);
        }
        if (hasTeam2)
        {
            DrawTabButton("T2 Logs", State.Team2_Logs, ref columnX);
        }

        DrawTabButton("Close", State.Off, ref columnX);
        GUI.skin.label.fontStyle = FontStyle.Normal;
        RowCount++;
    }

    private void DrawTabButton(string text, State state, ref int columnX)
    {
        // Width grows with the label at 10 pixels per character, e.g. "T1 Stats" is 80 wide and
        // the next tab starts 82 further right.
        int width = text.Length * 10;
        // Color the whole row controls
        bool currentRowIsSelected = this.state == state;
        // Saves the background colour so the tint affects only this button.
        Color defaultColor = GUI.backgroundColor;

        GUI.backgroundColor = currentRowIsSelected ? Color.green : Color.black;
        if (GUI.Button(new Rect(columnX, currentY, width, rowHeight), text))
        {
            // The parameter shadows the field, so this.state is the field; a click switches tabs,
            // and Close sets Off.
            this.state = state;
        }
        GUI.backgroundColor = defaultColor;
        columnX += width + topMargin;
    }

    void DrawTeamLines()
    {
        // Loops over all AIs rather than the selected one, keeping only the team of the current
        // Draw state.
        for (int i = 0, count = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Count; i < count; i++)
        {
            SkirmishAI skirmishAI = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs[i];
            if ((skirmishAI.Team == TeamId.Team1 && state != State.Team1_Draw) ||
                (skirmishAI.Team == TeamId.Team2 && state != State.Team2_Draw))
            {
                continue;
            }

            // Only ClassicSkirmishAI exposes allGroups; other AI types draw nothing.
            ClassicSkirmishAI classicAI = skirmishAI as ClassicSkirmishAI;
            if (classicAI == null)
            {
                continue;
            }

            for (int j = 0, ct = classicAI.allGroups.Count; j < ct; j++)
            {
                UnitGroup group = classicAI.allGroups[j].unitGroup;
                if (group != null)
                {
                    // Lines run from each member to the group centre: green when the unit is not
                    // joining, yellow while joining in the group, red for any other joining state.
                    foreach (ServerUnit unit in group.units)
                    {
                        UnitGroup.UnitJoiningState state = group.GetJoiningState(unit.clientUnit);
                        Color color = state == UnitGroup.UnitJoiningState.None ? Color.green : Color.red;
                        if (state == UnitGroup.UnitJoiningState.JoiningInGroup)
                        {
                            color = Color.yellow;
                        }
                        Debug.DrawLine(unit.ServerPosition, group.center, color);
                    }
                    // Units still joining the group are drawn with the same colouring.
                    foreach (ServerUnit unit in group.joiningUnits)
                    {
                        UnitGroup.UnitJoiningState state = group.GetJoiningState(unit.clientUnit);
                        Color color = state == UnitGroup.UnitJoiningState.None ? Color.green : Color.red;
                        if (state == UnitGroup.UnitJoiningState.JoiningInGroup)
                        {
                            color = Color.yellow;
                        }
                        Debug.DrawLine(unit.ServerPosition, group.center, color);

                    }
                }
            }
        }
    }

    void DrawTeamInfo(SkirmishAI skirmishAI)
    {
        // Fixed column positions and widths for the stats table; the four widths sum to 1000, the
        // span passed to DrawPlayersInfo.
        int column1X = xMin;
        int w1 = 300;

        int column2X = 400;
        int w2 = 400;

        int column3X = 800;
        int w3 = 250;

        int column4X = 1050;
        int w4 = 50;

        GUI.skin.label.fontStyle = FontStyle.Bold;
        GUI.skin.label.alignment = TextAnchor.UpperLeft;
        GUI.Label(new Rect(column1X, currentY, w1, rowHeight), "Group name");
        GUI.Label(new Rect(column2X, currentY, w2, rowHeight), "Command");
        GUI.Label(new Rect(column3X, currentY, w3, rowHeight), "Unit counts");
        GUI.Label(new Rect(column4X, currentY, w4, rowHeight), "Helped group");

        RowCount++;

        GUI.skin.label.fontStyle = FontStyle.Normal;

        // Shows the count of all active client units in the game, not only this team's, on the row
        // after the header.
        GUI.Label(new Rect(column1X, currentY, w1, rowHeight), "Unit Count:");
        GUI.Label(new Rect(column2X, currentY, w2, rowHeight), MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count.ToString());
        DrawPlayersInfo(skirmishAI, column1X, w1 + w2 + w3 + w4);

        for (int i = 0, ct = skirmishAI.GetGroupCount(); i < ct; i++)
        {
            // Each group's texts come back through out parameters; the command column shows the
            // target name in brackets after the command.
            skirmishAI.GetGroupInfoText(i, out string groupname, out string command, out string targetName, out string unitCounts, out string assistant);

            GUI.Label(new Rect(column1X, currentY, w1, rowHeight), groupname);
            GUI.Label(new Rect(column2X, currentY, w2, rowHeight), command + " (" + targetName + ")");
            GUI.Label(new Rect(column3X, currentY, w3, rowHeight), unitCounts);
            GUI.Label(new Rect(column4X, currentY, w4, rowHeight), assistant);

            RowCount++;
        }
    }

    private void DrawPlayersInfo(SkirmishAI skirmishAI, int x, int width)
    {
        GUI.backgroundColor = Color.gray;
        GUI.skin.label.fontStyle = FontStyle.Bold;
        // Splits the AI's summary text on newlines and drops empty entries, so a trailing newline
        // adds no row.
        string[] infoLines = skirmishAI.GetSkirmishInfoText().Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

        // Moves off the row the caller may have used, e.g. the unit count row in DrawTeamInfo,
        // before drawing one "AI: " row per line.
        RowCount++;
        foreach (string infoLine in infoLines)
        {
            GUI.Label(new Rect(x, currentY, width, rowHeight), "AI: " + infoLine);
            RowCount++;
        }
        GUI.skin.label.fontStyle = FontStyle.Normal;
    }

    void DrawRecentEvents(SkirmishAI currentSkirmishAI)
    {
        if (currentSkirmishAI == null)
        {
            return;
        }

        // Columns start at 100, 600 and 800, giving widths 500, 200 and 300, a 1000 pixel span for
        // full-width rows.
        int col1offset = xMin;
        int col2offset = 600;
        int col3offset = 800;
        int col1w = col2offset - col1offset;
        int col2w = col3offset - col2offset;
        int col3w = 300;

        DrawPlayersInfo(currentSkirmishAI, col1offset, col1w + col2w + col3w);
        GUI.Label(new Rect(col1offset, currentY, col1w + col2w + col3w, rowHeight), separator);
        // One increment moves past the separator and the second leaves a blank row.
        RowCount++;
        RowCount++;

        // Header
        GUI.skin.label.fontStyle = FontStyle.Bold;
        GUI.Label(new Rect(col1offset, currentY, col1w, rowHeight), "EVENT TYPE");
        GUI.Label(new Rect(col2offset, currentY, col2w, rowHeight), "INTERESTED");
        GUI.Label(new Rect(col3offset, currentY, col3w, rowHeight), "IS BEING HANDLED");
        GUI.skin.label.fontStyle = FontStyle.Normal;

        RowCount++;

        // Lists only recent events the AI's team is interested in; each gets a bold row, then one
        // row per reaction.
        foreach (SkirmishEvent recentEvent in MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager.RecentEvents.Where(re => re.IsTeamInterested(currentSkirmishAI.Team)))
        {
            GUI.skin.label.fontStyle = FontStyle.Bold;
            GUI.Label(new Rect(col1offset, currentY, col1w, rowHeight), recentEvent.EventType.ToString());
            GUI.skin.label.fontStyle = FontStyle.Normal;
            GUI.Label(new Rect(col2offset, currentY, col2w, rowHeight), recentEvent.TrackingPlayerCount.ToString());
            GUI.Label(new Rect(col3offset, currentY, col3w, rowHeight), recentEvent.IsBeingHandled.ToString());
            RowCount++;
            foreach (SkirmishEventReaction reaction in recentEvent.Reactions)
            {
                // Reactions start at the second column and span 800 pixels across the rest of the
                // row.
                GUI.Label(new Rect(col2offset, currentY, col1w + col3w, rowHeight), reaction.ToString());
                RowCount++;
            }
        }

        RowCount++;
        GUI.Label(new Rect(col1offset, currentY, col1w + col2w + col3w, rowHeight), separator);
        RowCount++;

        // Header 2
        GUI.skin.label.fontStyle = FontStyle.Bold;
        // The first column is split in half, 250 pixels each, for the airstrike type and its
        // reason.
        GUI.Label(new Rect(col1offset, currentY, col1w / 2, rowHeight), "AIRSTRIKE");
        GUI.Label(new Rect(col1offset + (col1w / 2), currentY, col1w / 2, rowHeight), "REASON");
        GUI.Label(new Rect(col2offset, currentY, col2w, rowHeight), "TARGET POSITION");
        GUI.Label(new Rect(col3offset, currentY, col3w, rowHeight), "TIME SINCE DISPATCH");
        GUI.skin.label.fontStyle = FontStyle.Normal;

        RowCount++;
        GUI.Label(new Rect(col1offset, currentY, col1w + col2w + col3w, rowHeight), separator);
        RowCount++;

        try
        {
            foreach (SkirmishAI.AirstrikeInfo info in currentSkirmishAI.pendingAirstrikes)
            {
                GUI.skin.label.fontStyle = FontStyle.Bold;
                // The type label gets the full 500 width, but the reason label starts halfway
                // across it.
                GUI.Label(new Rect(col1offset, currentY, col1w, rowHeight), info.Type.ToString());
                GUI.skin.label.fontStyle = FontStyle.Normal;
                GUI.Label(new Rect(col1offset + (col1w / 2), currentY, col1w / 2, rowHeight), info.DebugDescription);
                GUI.Label(new Rect(col2offset, currentY, col2w, rowHeight), info.TargetPosition.ToString());
                // N0 shows the time with no decimals and with group separators.
                GUI.Label(new Rect(col3offset, currentY, col3w, rowHeight), info.TimeSinceDispatch.ToString("N0"));

                RowCount++;
            }
        }
        catch
        {
            // This catch is required because modifying the list causes an exception while rendering.
            // Unity's GUI list suppressed exceptions which cause an infinite loop.
        }
    }

    void DrawShopInfo(NormalSkirmishAI skirmishAI)
    {
        if (skirmishAI == null)
        {
            return;
        }

        // The order time column at 800 sits between the Units column and the tier button column at
        // 950.
        int col1offset = xMin;
        int col2offset = 400;
        int col3offset = 950;
        int orderTimeOffset = 800;
        int col1w = 300;
        int col2w = 400;
        int col3w = 150;

        // Toggles return the new value each frame, so the choices persist in the fields between
        // frames.
        showCompletedDeliveries = GUI.Toggle(new Rect(col1offset, currentY, col1w + col2w, rowHeight), showCompletedDeliveries, "Show Completed Orders");
        showBuyingInfoDetails = GUI.Toggle(new Rect(orderTimeOffset, currentY, 300, rowHeight), showBuyingInfoDetails, "Show Buying Details");
        RowCount++;

        GUI.skin.label.fontStyle = FontStyle.Bold;
        GUI.skin.label.alignment = TextAnchor.UpperLeft;
        GUI.Label(new Rect(col1offset, currentY, col1w, rowHeight), "Dest Group");
        GUI.Label(new Rect(col2offset, currentY, col2w, rowHeight), "Units");
        GUI.Label(new Rect(orderTimeOffset, currentY, col3w, rowHeight), "Order Time");
        RowCount++;

        // Once a tier tooltip has been shown, later players' tier buttons are not drawn this
        // frame, so only one tooltip box can appear.
        bool showTooltip = false;
        foreach (Player player in skirmishAI.AIPlayers)
        {
            // Leaves a blank row before each player.
            RowCount++;

            GUI.skin.label.fontStyle = FontStyle.Bold;
            // Position of the player's current tier in its purchase tier list; IndexOf gives -1
            // when the tier is not in the list.
            int index = player.DominationAIBehaviour.purchaseTiers.IndexOf(skirmishAI.GetCurrentTierForPlayer(player));
            // Finds the general whose GID matches the player's general id, to show its name.
            int generalIndex = Array.FindIndex(MultiplayerPrototype.instance.generals, g => g.GID == player.mpGeneralID);
            MultiplayerGeneral currentGeneral = MultiplayerPrototype.instance.generals[generalIndex];
            string text = string.Format("{0}, {1} with Prestige {2}, Air Budget {3}.", player.playerName, currentGeneral.name, player.PrestigeAvailable, player.dominationAirSupport.CurrentBudget);

            string tooltip = skirmishAI.GetCurrentTierCalculationString(player, true);
            if (!showTooltip)
            {
                // IMGUI puts the tooltip of the control under the mouse into GUI.tooltip, so
                // hovering this button shows the tier calculation text in a 100 pixel box below
                // it.
                GUI.Button(new Rect(col3offset, currentY, col3w, rowHeight), new GUIContent("Tier " + index, tooltip));
                showTooltip = !string.IsNullOrEmpty(GUI.tooltip);
                if (showTooltip)
                {
                    GUI.Box(new Rect(col3offset, currentY + rowHeight, col3w, 100), GUI.tooltip);
                    GUI.tooltip = null;
                }
            }

            GUI.Label(new Rect(col1offset, currentY, col1w + col2w + col3w + 1050, rowHeight), text);
            RowCount++;

            if (showBuyingInfoDetails)
            {
                // The player's buying preferences, drawn indented 20 pixels under the summary
                // line.
                string buyingInfo = skirmishAI.buyingPreferenceInfos[player].ToString();
                GUI.Label(new Rect(col1offset + 20, currentY, col1w + col2w + col3w + 1050, rowHeight), buyingInfo);
                RowCount++;
            }

            List<ServerUnit.DeliveryInfo> deliveries = skirmishAI.Team == TeamId.Team1 ? currentTeam1Deliveries : currentTeam2Deliveries;
            List<ServerUnit.DeliveryInfo> cachedDeliveries = skirmishAI.Team == TeamId.Team1 ? cachedTeam1Deliveries : cachedTeam2Deliveries;
            // Joins the pending list with the cache and drops duplicates; Update already copies
            // every pending delivery into the cache.
            var unionDeliveries = deliveries.Union(cachedDeliveries);

            // Keeps deliveries with an entry for this player and lists pending ones first, since
            // false sorts before true; within each group, the delivery with the latest earliest
            // order time comes first.
            var orderedDeliveries = unionDeliveries.Where(d => d.HasDeliveryForPlayer(player)).OrderBy(d => !deliveries.Contains(d)).ThenByDescending(d => d.deliveries.Min(del => del.OrderTime));

            // Count enumerates the query; an empty result is logged on every frame the tab is
            // drawn.
            if (orderedDeliveries.Count() == 0)
            {
                Debug.Log("There are no deliveries for player " + player.ident);
            }
            foreach (var delivery in orderedDeliveries)
            {
                bool isActive = deliveries.Contains(delivery);
                // A delivery missing from the current pending list counts as completed; it is
                // skipped when the toggle is off and drawn gray otherwise.
                if (!showCompletedDeliveries && !isActive)
                {
                    continue;
                }
                // A delivery may hold entries for several players; only this player's entries are
                // listed.
                foreach (var info in delivery.deliveries.Where(del => del.OrderingPlayer == player))
                {
                    GUI.skin.label.fontStyle = FontStyle.Normal;
                    GUI.contentColor = isActive ? Color.white : Color.gray;

                    GUI.Label(new Rect(col1offset, currentY, col1w, rowHeight), info.groupToAddAfterUnload.name);
                    GUI.Label(new Rect(col2offset, currentY, col2w, rowHeight), info.ToString());
                    // Shows the order time as minutes and seconds, e.g. 125.7 becomes 2:05, since
                    // the cast truncates before dividing.
                    GUI.Label(new Rect(orderTimeOffset, currentY, col3w, rowHeight), string.Format("{0}:{1:00}", (int)info.OrderTime / 60, (int)info.OrderTime % 60));
                    RowCount++;
                }
            }

            // Resets the content colour after each player so gray does not carry over to later
            // labels.
            GUI.contentColor = Color.white;
        }
    }

    void DrawSkirmishAILogs(NormalSkirmishAI skirmishAI)
    {
        if (skirmishAI == null)
        {
            return;
        }

        int col1offset = xMin;
        int col1w = 300;

        // One 300 pixel row per log entry, in the order the AI stores them.
        foreach (string skirmishAILogEntry in skirmishAI.logEntries)
        {
            GUI.Label(new Rect(col1offset, currentY, col1w, rowHeight), skirmishAILogEntry);
            RowCount++;
        }
    }
}
