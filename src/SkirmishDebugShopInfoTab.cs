using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Represents a skirmish Debug tab that shows information about the purchases and deliveries of the Domination AI.
/// </summary>
public class SkirmishDebugShopInfoTab : SkirmishDebugDominationTabBase {

    public enum RowType { 
        PlayerInfo,
        DeliveryInfo
    }

    public SkirmishDebugRow playerSummaryRowProto;
    public Toggle completedDeliveriesToggle;

    /// <summary>
    /// Completed deliveries are shown by default, which matches a toggle that starts checked.
    /// </summary>
    private bool showCompletedDeliveries = true;
    private List<ServerUnit.DeliveryInfo> currentTeam1Deliveries;
    private List<ServerUnit.DeliveryInfo> currentTeam2Deliveries;
    /// <summary>
    /// The shop list drops deliveries once they complete; this cache keeps every delivery ever seen
    /// so completed ones can still be listed until Reset.
    /// </summary>
    private List<ServerUnit.DeliveryInfo> cachedTeam1Deliveries = new List<ServerUnit.DeliveryInfo>();    //List containing deliveries once removed from the ShopBehaviour list
    private List<ServerUnit.DeliveryInfo> cachedTeam2Deliveries = new List<ServerUnit.DeliveryInfo>();

    private Dictionary<PlayerId, SkirmishDebugRow> playerInfoRows     = new Dictionary<PlayerId, SkirmishDebugRow>();   //ID and information about the player.    
    private Dictionary<SkirmishDebugRow, PlayerId> deliveryInfoRows   = new Dictionary<SkirmishDebugRow, PlayerId>();   //IDs of the players ordering the deliveries and the individual delivery row

    private void OnEnable() {
        completedDeliveriesToggle.gameObject.SetActive(true);
    }

    private void OnDisable() {
        completedDeliveriesToggle.gameObject.SetActive(false);
    }

    public override void Refresh(bool resetBefore = false) {
        base.Refresh(resetBefore);
        
        UpdateDeliveries();     //Get delivery lists from AI. Cache them temporarly.

        NormalSkirmishAI skirmishAI = null;
        foreach(var player in SelectedPlayers) {
            skirmishAI = player.SkirmishAI as NormalSkirmishAI;

            if(skirmishAI == null) {
                // A player without a NormalSkirmishAI is skipped; the other players' rows are
                // still updated and sorted.
                continue;
            }

            // Player info row
            int currentTier = player.DominationAIBehaviour.purchaseTiers.IndexOf(skirmishAI.GetCurrentTierForPlayer(player));

            // Assumes the player's general exists in generals; if FindIndex returns -1, the
            // indexing below throws.
            int idx = Array.FindIndex(MultiplayerPrototype.instance.generals, g => { return g.GID == player.mpGeneralID; });
            MultiplayerGeneral general = MultiplayerPrototype.instance.generals[idx];

            string currentTargetGroup = "-";
            string currentCandidatePreference = "-";
            if(skirmishAI.buyingPreferenceInfos.ContainsKey(player) && skirmishAI.buyingPreferenceInfos[player].CurrentCandidate != null) {
                currentCandidatePreference = skirmishAI.buyingPreferenceInfos[player].CurrentCandidate.unitPreference.type.ToString() + 
                    " (" + skirmishAI.buyingPreferenceInfos[player].CurrentCandidate.unitPreference.quality + ")";
                currentTargetGroup = skirmishAI.buyingPreferenceInfos[player].CurrentCandidateTargetGroupName;
            }

            object[] playerRecordValues = new object[] { player.playerName, general.name, player.PrestigeAvailable, currentTier, currentTargetGroup, currentCandidatePreference };
            SkirmishDebugRow playerSummaryRow = AddUpdateRow(player.ident.ToString(), playerRecordValues, player, RowType.PlayerInfo, playerSummaryRowProto);            
            Color rowColor = UIColorPalettes.GetUnitColorNineCMP(player.ident);
            // Alpha 0.15 keeps the player colour faint enough for white label text to stay
            // readable, and it overrides the alternating background set when the row was created.
            rowColor = new Color(rowColor.r, rowColor.g, rowColor.b, 0.15f);       //Color the background soft using the player color
            playerSummaryRow.SetBackgroundColor(rowColor);        
            UpdatePlayerRow(player, playerSummaryRow);


            // Team value 0 selects the team 1 lists; any other team value uses team 2.
            var currentTeamDeliveries = (int)skirmishAI.Team == 0 ? currentTeam1Deliveries : currentTeam2Deliveries;
            var cachedDeliveries      = (int)skirmishAI.Team == 0 ? cachedTeam1Deliveries : cachedTeam2Deliveries;

            // If UpdateDeliveries never assigned the current list for this team, it is still null
            // and reading Count throws.
            if(currentTeamDeliveries.Count == 0 && cachedDeliveries.Count == 0) {
                continue;
            }

            var existingDeliveriesForThePlayer = currentTeamDeliveries.Union(cachedDeliveries)        // Merge the ShopBehaviour list with the cached delivery list.
                                                                      .Where(d => d.HasDeliveryForPlayer(player))
                                                                      .OrderBy(d => !currentTeamDeliveries.Contains(d))
                                                                      .ThenByDescending(d => d.deliveries.Min(del => del.OrderTime));
                                                            //Currently active deliveries are found in the shop behaviour's list and come first. 
                                                            //Then sort by min OrderTime, newest first.

            if(existingDeliveriesForThePlayer.Count() == 0) {
                Debug.Log("There are no deliveries for player " + player.ident);
            }

            // Create delivery rows for each delivery that contains deliveries for the player
            foreach(var playerDelivery in existingDeliveriesForThePlayer) {
                bool doShowDelivery = currentTeamDeliveries.Contains(playerDelivery);            // Pending deliveries are always shown, completed ones only if the toggle is checked.                                          
                int deliveryIndex = 0;

                foreach(var delivery in playerDelivery.deliveries.Where(del => del.OrderingPlayer == player)) { // Each delivery row corresponds to one delivery

                    object[] deliveryRecordValues = new object[] { 
                        delivery.ToString(),
                        delivery.groupToAddAfterUnload,
                        String.Format("{0}:{1:00}", (int)delivery.OrderTime / 60, (int)delivery.OrderTime % 60)
                    };

                    // The row id combines the player, the delivery info, the order time and the
                    // position of the delivery, so deliveries ordered at the same time keep their own rows.
                    string deliveryRowID = String.Format("{0}_{1}_{2}_{3}", player.ident, cachedDeliveries.IndexOf(playerDelivery), delivery.OrderTime, deliveryIndex++);
                    SkirmishDebugRow deliveryRow = AddUpdateRow(deliveryRowID, deliveryRecordValues, player, RowType.DeliveryInfo, rowProto);
                    // A delivery row is visible if it is still pending, or if completed deliveries
                    // are enabled; completed rows are greyed.
                    bool fitsFilter = doShowDelivery || showCompletedDeliveries;

                    deliveryRow.gameObject.SetActive(fitsFilter);
                    if(fitsFilter) {
                        deliveryRow.SetLabelColor(doShowDelivery? Color.white : Color.gray);
                    }
                }
            }
        }
        SortRowsByPlayer();
    }

    /// <summary>
    /// Resets the skirmish debug tab. Led back to its initial state. Removes all rows.
    /// </summary>
    public override void Reset() {
        base.Reset();
        deliveryInfoRows.Clear();
        playerInfoRows.Clear();
        cachedTeam1Deliveries.Clear();
        cachedTeam2Deliveries.Clear();
    }

    /// <summary>
    /// Adds a row to the skirmish debug table. 
    /// The rowID has to be a unique string. 
    /// The record objects must correspond to the labels and fill the according labels.
    /// </summary>
    /// <param name="rowID">Unique string that determines the row to update.</param>
    /// <param name="records">Arbitrary objects that will be converted to their string representation and displayed in the row.</param>
    /// <param name="type">Type of the row. Specifies the Dictionary to save this row in.</param>
    /// <param name="rowProto">Optional parameter for a slightly adjusted row prototype.</param>
    /// <returns>The row created or updated by the method.</returns>
    protected virtual SkirmishDebugRow AddUpdateRow(string rowID, object[] records, Player player, RowType type, SkirmishDebugRow rowProto = null) {
        SkirmishDebugRow row = AddUpdateRow(rowID, records, rowProto);

        switch(type) {
            case RowType.PlayerInfo:            //Player Header Rows
                // A player's row is registered only the first time; later refreshes update the
                // same row through the rows dictionary.
                if(!playerInfoRows.ContainsKey(player.ident)) {
                    playerInfoRows.Add(player.ident, row);
                }
                break;
            case RowType.DeliveryInfo:          //Delivery Info Rows
                // Delivery rows are kept in insertion order, which SortRowsByPlayer relies on when
                // it reverses them.
                if(!deliveryInfoRows.ContainsKey(row)) {
                    deliveryInfoRows.Add(row, player.ident);
                }
                break;
        }
        return row;
    }

    /// <summary>
    /// Sorts the rows in the overview table according to their team, 
    /// not their order of being added. Will group them by player first. 
    /// Each player's info row comes first, followed by the player's delivery rows in reverse order of being added.
    /// </summary>
    protected override void SortRowsByPlayer() {        
        // Sibling indexes are assigned in a running count: team header, then each player's info
        // row, then that player's delivery rows, so the order on screen follows the team.
        var index = 0;
        team1Header.gameObject.SetActive(false);
        team2Header.gameObject.SetActive(false);

        foreach(var player in playerRows.OrderBy(p => p.Key.team).Select(p => p.Key)) {
            ActivateTeamHeader(player, ref index);            

            var playerID = player.ident;            //Sort player Info Rows first
            if(playerInfoRows.ContainsKey(playerID) && playerInfoRows[playerID] != null) {
                playerInfoRows[playerID].GetComponent<RectTransform>().SetSiblingIndex(index++);
            }
            
            var playerDeliveryRows = deliveryInfoRows
                                    .Where(dr => dr.Value == playerID)     //Select rows corresponding to the same player
                                    .Select(dr => dr.Key);

            // Rows are first added newest first, so reversing them puts the oldest orders at the
            // top.
            foreach(var deliveryRow in playerDeliveryRows.Reverse()) {     //Reverse to make older orders show up in the top.
                // A row destroyed by a base Reset still compares as null through Unity's
                // overloaded equality.
                if(deliveryRow == null) {
                    Debug.LogError("The delivery row is null. Why?");
                    continue;
                }

                deliveryRow.GetComponent<RectTransform>().SetSiblingIndex(index++);     //Sort the rows of each player by the OrderTime.
            }
        }
    }

    /// <summary>
    /// Synchronizes the cache list of Delivery Info with the lists contained within the SkirmishAI.
    /// Adds pending delivery infos that are not cached yet to the cached list.
    /// </summary>
    private void UpdateDeliveries() {       
        var dominationAITeam1 = team1SkirmishAI as NormalSkirmishAI;
        if(dominationAITeam1 != null) {
            currentTeam1Deliveries = dominationAITeam1.GetPendingDeliveries();            
            // Only deliveries not already cached are appended, so repeated refreshes do not create
            // duplicates.
            cachedTeam1Deliveries.AddRange(currentTeam1Deliveries.Where(d => !cachedTeam1Deliveries.Contains(d)));
        }
        var dominationAITeam2 = team2SkirmishAI as NormalSkirmishAI;
        if(dominationAITeam2 != null) {
            currentTeam2Deliveries = dominationAITeam2.GetPendingDeliveries();
            cachedTeam2Deliveries.AddRange(currentTeam2Deliveries.Where(d => !cachedTeam2Deliveries.Contains(d)));
        }       
    }

    /// <summary>
    /// Shows the buying preference info of the AI of the corresponding player the given label is assigned to.
    /// </summary>
    /// <param name="label">Label the mouse entered.</param>
    public void OnCompositionLabel_MouseEnter(GameObject label) {
        var player = GetPlayerByRowLabel(label);
        if(player == null) {
            return;
        }

        // Assumes the player has a NormalSkirmishAI; otherwise the cast result throws.
        // Without an entry in buyingPreferenceInfos no tooltip is shown.
        var preferenceInfos = (player.SkirmishAI as NormalSkirmishAI).buyingPreferenceInfos;
        if(!preferenceInfos.ContainsKey(player)) {
            return;
        }
        string buyingPreferenceInfos  = (preferenceInfos[player]).ToString();

        MonoBehaviourSingleton<SkirmishDebugUI>.instance.tooltip.ShowTooltip(buyingPreferenceInfos, GetTooltipPositionByRowLabel(label));

        // Remembered so the tooltip can be linked to the label that opened it.
        this.labelWithTooltip = label;
    }

    /// <summary>
    /// Callback listener of the toggle for showing completed deliveries. 
    /// Flips the Boolean stating if the completed deliveries should be displayed.
    /// </summary>
    public void OnCompletedDeliveryToggleValueChanged() {
        showCompletedDeliveries = completedDeliveriesToggle.isOn;
    }
}
