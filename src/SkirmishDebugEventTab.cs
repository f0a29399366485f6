/*
 * Debug tab listing, for one selectable team, the recent skirmish events that team is interested
 * in and that team's pending airstrikes, with redraws throttled by refreshFrequency. Each redraw
 * adds or updates a row per item, then removes every row that pass did not produce. The team
 * button flips the team and forces an immediate redraw.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class SkirmishDebugEventTab : SkirmishDebugTabBase
{
    public SkirmishDebugRow eventRowProto;
    public SkirmishDebugRow airstrikeRowProto;
    public RectTransform eventHeader;
    public RectTransform airstrikeHeader;
    public Text teamSelectorLabel;

    private TeamId selectedTeam = TeamId.Team1;
    public TeamId SelectedTeam
    {
        get { return selectedTeam; }
        // Setting the same team does nothing; a change updates the label and calls Refresh(true),
        // which redraws at once.
        private set
        {
            if (selectedTeam == value)
            {
                return;
            }
            selectedTeam = value;
            teamSelectorLabel.text = selectedTeam.ToString();
            Refresh(true);
        }
    }

    private float timeSinceLastRefresh;
    public float refreshFrequency = 1f;

    private void OnEnable()
    {
        eventRowProto.gameObject.SetActive(false);
        airstrikeRowProto.gameObject.SetActive(false);
        // Primes the timer so the first Refresh after enabling redraws instead of waiting a full
        // period.
        timeSinceLastRefresh = refreshFrequency;
        teamSelectorLabel.text = selectedTeam.ToString();
    }

    public override void Refresh(bool resetBefore = false)
    {
        if (resetBefore)
        {
            timeSinceLastRefresh = refreshFrequency;
        }
        base.Refresh(resetBefore);

        // One frame's deltaTime is added per call. If Refresh runs once per frame at 50 frames per
        // second with refreshFrequency 1, a redraw happens about every 50 calls, and the counter
        // restarts at zero after each.
        timeSinceLastRefresh += Time.deltaTime;
        if (timeSinceLastRefresh >= refreshFrequency)
        {
            var currentSkirmishAI = selectedTeam == TeamId.Team1 ? team1SkirmishAI : team2SkirmishAI;
            DrawRecentEvents(currentSkirmishAI);
            timeSinceLastRefresh = 0;
        }
    }

    private void DrawRecentEvents(SkirmishAI currentSkirmishAI)
    {
        // Without an AI for the chosen team or an event manager, nothing is drawn and the existing
        // rows stay.
        if (currentSkirmishAI == null || GameLogic.instance.skirmishEventManager == null)
        {
            return;
        }

        var currentEventRows = new Dictionary<SkirmishDebugRow, SkirmishEvent>();
        foreach (var recentEvent in GameLogic.instance.skirmishEventManager.RecentEvents.Where(re => re.IsTeamInterested(currentSkirmishAI.Team)))
        {
            var reactions = recentEvent.Reactions.Count > 0 ? recentEvent.Reactions.FirstOrDefault().ToString() : "-";
            // The key passed to AddUpdateRow is the event's hash code as text; the last column
            // shows the first reaction, or "-" when there is none.
            var eventRow = AddUpdateRow(recentEvent.GetHashCode().ToString(), new object[] { recentEvent.EventType, recentEvent.TrackingPlayerCount, reactions }, eventRowProto);
            currentEventRows.Add(eventRow, recentEvent);
        }
        eventHeader.gameObject.SetActive(currentEventRows.Count > 0);

        var currentAirstrikeRows = new Dictionary<SkirmishDebugRow, SkirmishAI.AirstrikeInfo>();
        foreach (var airstrikeInfo in currentSkirmishAI.pendingAirstrikes)
        {
            // Dispatch time uses the N0 format: group separators and no decimals.
            var airstrikeRow = AddUpdateRow(airstrikeInfo.GetHashCode().ToString(), new object[] { airstrikeInfo.Type, airstrikeInfo.DebugDescription, airstrikeInfo.TargetPosition.ToString(), airstrikeInfo.TimeSinceDispatch.ToString("N0") }, airstrikeRowProto);
            currentAirstrikeRows.Add(airstrikeRow, airstrikeInfo);
        }
        airstrikeHeader.gameObject.SetActive(currentAirstrikeRows.Count > 0);

        DisposeOfDeprecatedEvents(currentEventRows, currentAirstrikeRows);
    }

    private void DisposeOfDeprecatedEvents(Dictionary<SkirmishDebugRow, SkirmishEvent> currentEventRows, Dictionary<SkirmishDebugRow, SkirmishAI.AirstrikeInfo> currentAirstrikeRows)
    {
        // The list is built in full before any RemoveRow call; rows for events no longer recent,
        // for the other team, or for airstrikes no longer pending go here.
        var rowsToRemove = rows.Values.Where(r => !currentEventRows.ContainsKey(r) && !currentAirstrikeRows.ContainsKey(r)).ToList();
        foreach (var r in rowsToRemove)
        {
            RemoveRow(r);
        }
    }

    public void OnTeamSelectorButton()
    {
        SelectedTeam = SelectedTeam == TeamId.Team1 ? TeamId.Team2 : TeamId.Team1;
    }
}
