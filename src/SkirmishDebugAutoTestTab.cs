/*
 * Debug tab showing the auto-test mission summary and the game's current random seed, filled on
 * enable and on each refresh.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkirmishDebugAutoTestTab : SkirmishDebugTabBase
{
    public Text levelLabel;
    public InputField randomSeedInput;

    private void OnEnable()
    {
        Refresh();
    }

    public override void Refresh(bool resetBefore = false)
    {
        base.Refresh(resetBefore);
        levelLabel.text = SkirmishAutoTestManager.GetMissionSummaryString();
        randomSeedInput.text = GameLogic.instance.randomSeed.ToString();
    }
}
