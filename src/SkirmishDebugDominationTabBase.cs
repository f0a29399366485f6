/*
 * Base for debug tabs that keep one row per player, group those rows under team headers, and show
 * a tier-calculation tooltip when a row label is hovered. Rows are stored through UpdatePlayerRow
 * and reordered by SortRowsByPlayer, and the hover handlers find the player back from a label
 * through the same map.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SkirmishDebugDominationTabBase : SkirmishDebugTabBase
{
    protected Dictionary<Player, SkirmishDebugRow> playerRows = new Dictionary<Player, SkirmishDebugRow>();
    public Vector2 tooltipOffset;
    public RectTransform team1Header;
    public RectTransform team2Header;

    /// <summary>
    /// Label whose hover opened the current tooltip, so leaving any other label keeps it open.
    /// </summary>
    protected GameObject labelWithTooltip;

    public override void Reset()
    {
        base.Reset();
        playerRows.Clear();
        labelWithTooltip = null;
    }

    /// <summary>
    /// Adds the row, or replaces the one already stored for this player.
    /// </summary>
    protected void UpdatePlayerRow(Player player, SkirmishDebugRow row)
    {
        if (playerRows.ContainsKey(player))
        {
            playerRows[player] = row;
        }
        else
        {
            playerRows.Add(player, row);
        }
    }

    protected virtual void SortRowsByPlayer()
    {
        team1Header.gameObject.SetActive(false);
        team2Header.gameObject.SetActive(false);
        // Shared with ActivateTeamHeader by ref, so headers and rows take consecutive slots. With
        // Team1 players A and B and Team2 player C, the order becomes header 1, A, B, header 2, C
        // (slots 0 to 4).
        int siblingIndex = 0;
        foreach (Player player in playerRows.OrderBy(p => p.Key.team).Select(p => p.Key))
        {
            ActivateTeamHeader(player, ref siblingIndex);
            if (playerRows.ContainsKey(player))
            {
                playerRows[player].GetComponent<RectTransform>().SetSiblingIndex(siblingIndex++);
            }
        }
    }

    protected void ActivateTeamHeader(Player player, ref int siblingIndex)
    {
        // Any team other than Team1 uses the team 2 header. A header that is already shown returns
        // early, so it is placed only before the first row of its team.
        GameObject teamHeader = (player.team == TeamId.Team1) ? team1Header.gameObject : team2Header.gameObject;
        if (teamHeader.activeSelf)
        {
            return;
        }
        teamHeader.SetActive(true);
        teamHeader.transform.SetSiblingIndex(siblingIndex++);
    }

    protected Player GetPlayerByRowLabel(GameObject label)
    {
        // Expects the label to be a direct child of its row; the reverse lookup scans the map and
        // gives null for a row not in it.
        var selectedRow = label.transform.parent.gameObject.GetComponent<SkirmishDebugRow>();
        if (playerRows.ContainsValue(selectedRow))
        {
            return playerRows.Where(pr => pr.Value == selectedRow).Select(pr => pr.Key).FirstOrDefault();
        }
        return null;
    }

    protected Vector2 GetTooltipPositionByRowLabel(GameObject label)
    {
        var labelRect = label.GetComponent<RectTransform>();
        return new Vector2(labelRect.position.x + tooltipOffset.x, labelRect.position.y + tooltipOffset.y);
    }

    public void OnTierLabel_MouseEnter(GameObject label)
    {
        var player = GetPlayerByRowLabel(label);
        if (player == null)
        {
            return;
        }

        // The tooltip shows only for the Normal game type, whose AI is cast to NormalSkirmishAI.
        if (Multiplayer.instance.lobbySettings.gameType == GameType.Normal)
        {
            var tierCalcHelpString = (player.SkirmishAI as NormalSkirmishAI).GetCurrentTierCalculationString(player, true);
            SkirmishDebugUI.instance.tooltip.ShowTooltip(tierCalcHelpString, GetTooltipPositionByRowLabel(label));
            labelWithTooltip = label;
        }
    }

    public void OnTooltipTrigger_MouseExit(GameObject label)
    {
        if (labelWithTooltip == label)
        {
            SkirmishDebugUI.instance.tooltip.HideTooltip();
        }
    }
}
