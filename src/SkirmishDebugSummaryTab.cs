using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This tab is responsible for displaying the summary of skirmish information. Extends the base class.
/// </summary>
public class SkirmishDebugSummaryTab : SkirmishDebugDominationTabBase {
    public GameObject autoTestSummary;
    public Text levelLabel;
    public InputField randomSeedInput;

    public override void Refresh(bool resetBefore = false) {
        base.Refresh(resetBefore);

        // The auto test panel is refreshed each frame and shown only while an automated skirmish
        // test runs.
        EnableAutoTestSummary(MetaGameSingleton<MetaGame>.instance.autoTestState == AutoTestState.SkirmishTest);

        foreach(var player in SelectedPlayers) {            
            // Passing null selects the default row prototype.
            SkirmishDebugRow playerSummaryRow = AddUpdateRow(player.ident.ToString(), player.GetSkirmishSummary(), null);  // Update  all player rows along with all the skirmish AIs summaries.            
            UpdatePlayerRow(player, playerSummaryRow);

            // Player colors in the player summary row
            Color rowColor = UIColorPalettes.GetUnitColorNineCMP(player.ident);
            // Same faint player colour as the shop tab; it overrides the alternating background.
            rowColor = new Color(rowColor.r, rowColor.g, rowColor.b, 0.15f);       //Color the background soft using the player color
            playerSummaryRow.SetBackgroundColor(rowColor);
        }

        SortRowsByPlayer();
    }

    /// <summary>
    /// Shows and updates the auto test summary, if the flag is set.
    /// </summary>
    /// <param name="doEnable">Flag indicating whether to enable and update the summary or not.</param>
    private void EnableAutoTestSummary(bool doEnable) {
        autoTestSummary.SetActive(doEnable);
        if(doEnable) {
            levelLabel.text = SkirmishAutoTestManager.GetMissionSummaryString();
            randomSeedInput.text = MonoBehaviourSingleton<GameLogic>.instance.randomSeed.ToString();
        }
    }
}
