/*
 * Holds the serializable settings that drive the skirmish AI: unit preferences per group, event
 * parameters, purchase tiers and, for domination mode, an air-support budget and tier selection.
 * DominationModeAirSupport tracks a budget that grows with prestige, is capped by a threshold
 * chosen from the number of real flags the AI owns, and is spent on air-support purchases.
 * GetCurrentTier turns flag, prestige and unit counts into ratios clamped to 0–1, combines them
 * into one tier value, and uses the capture-the-flag tier thresholds to choose one configured
 * purchase tier.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using Kite;

[System.Serializable]
public class DominationUnitPreference
{
    public SkirmishOrderPrototype.SkirmishUnitType type;
    public SkirmishOrderPrototype.SkirmishUnitQuality quality;
    [Range(0, 10)]
    public int weight = 1;

    /// <summary>
    /// COUNT means no scout type has been chosen yet.
    /// </summary>
    private SkirmishOrderPrototype.SkirmishUnitType randomScoutType = SkirmishOrderPrototype.SkirmishUnitType.COUNT;

    /// <summary>
    /// For RandomScout the type is drawn on the first call and reused until RandomizeScoutType runs
    /// again; other types are returned as set.
    /// </summary>
    public SkirmishOrderPrototype.SkirmishUnitType GetUnitType()
    {
        if(type == SkirmishOrderPrototype.SkirmishUnitType.RandomScout)
        {
            if(randomScoutType == SkirmishOrderPrototype.SkirmishUnitType.COUNT)
            {
                RandomizeScoutType();
            }

            return randomScoutType;
        }

        return type;
    }

    /// <summary>
    /// Does nothing unless type is RandomScout.
    /// </summary>
    public void RandomizeScoutType()
    {
        if(type != SkirmishOrderPrototype.SkirmishUnitType.RandomScout)
        {
            return;
        }

        // Values 51 to 99 pick Infantry (transporter trucks count as infantry) and the rest pick
        // LightTank, so the split is not exactly even.
        randomScoutType = (SkirmishOrderPrototype.SkirmishUnitType)(Kite.ServerRandom.Range(0, 100) > 50 ? (int)SkirmishOrderPrototype.SkirmishUnitType.Infantry : (int)SkirmishOrderPrototype.SkirmishUnitType.LightTank);
    }
}

[CreateAssetMenu(fileName = "EventList.asset", menuName = "Kite/Skirmish AI Event List asset", order = 0)]
public class SkirmishAIEventList : ScriptableObject
{
    [Tooltip("When a skirmish event's weight is below this value, the AI won't react to it.")]
    public int airSupportTreshold = 50;

    [Tooltip("You can specify custom event parameters for the various AI events.")]
    public List<SkirmishEventParams> eventParams = new List<SkirmishEventParams>();

    /// <summary>
    /// Returns the first entry with a matching eventType; when none matches, List.Find returns the
    /// default value of SkirmishEventParams.
    /// </summary>
    public SkirmishEventParams GetEventParamsByType(SkirmishEventType eventType)
    {
        SkirmishEventParams ep = eventParams.Find((p) => p.eventType == eventType);

        return ep;
    }
}

[CreateAssetMenu(fileName = "AIPurchaseTier.asset", menuName = "Kite/Multiplayer AI Purchase Tier Asset", order = 0)]
public class SkirmishAIPurchaseTier : ScriptableObject
{
    public SkirmishAIPurchasePreference[] preferredUnits;
}

public class SkirmishAIPurchasePreference
{
    /// <summary>
    /// Type of multiplayer prototype. Like a tank.
    /// </summary>
    public SkirmishOrderPrototype.SkirmishUnitType unitType;

    /// <summary>
    /// Quality of the unit we want to purchase. (e.g. heavy tank)
    /// </summary>
    public SkirmishOrderPrototype.SkirmishUnitQuality quality;
}

[System.Serializable]
public class SkirmishBaseAIBehaviour
{
    public SkirmishAIEventList eventList;

    [System.Serializable]
    public class EventParams
    {
        [Tooltip("What kind of event is this? (Should be unique).")]
        public SkirmishEventType eventType;
        [Tooltip("How long this event should hang around compared to the default event lifetime?")]
        public float lifetimeMultiplier;
        [Tooltip("The weight of the event compared to other events. (Default is 100.)")]
        public int randomWeightMin = 100;
        [Tooltip("The weight of the event compared to other events. (Default is 100.)")]
        public int randomWeightMax = 100;
    }
}

[System.Serializable]
public class DominationAIBehaviour : SkirmishBaseAIBehaviour
{
    [System.Serializable]
    public class PurchaseTierAIDescriptor
    {
        public List<DominationUnitPreference> mainGroupPreferences = new List<DominationUnitPreference>();
        public List<DominationUnitPreference> defenderGroupPreferences = new List<DominationUnitPreference>();
        public List<DominationUnitPreference> scoutGroupPreferences = new List<DominationUnitPreference>();
        public List<DominationUnitPreference> supportGroupPreferences = new List<DominationUnitPreference>();
    }

    public DominationModeAirSupportParams dominationAirSupportParams;

    [System.Serializable]
    public class DominationModeAirSupportParams
    {
        [Tooltip("How much prestige should the AI collect before starting to increment the air budget threshold.")]
        public int prestigeToCollectBeforeAirBudgetActivation;
        /// <summary>
        /// Indexed by owned real flags minus one; flag counts past the end use the last entry.
        /// </summary>
        [Tooltip("Determines the air budget treshold by the number of flags controlled.")]
        public int[] flagBudgetTresholds;
        [Tooltip("Whether the AI uses air support.")]
        public bool usesAirSupport = true;
        [Tooltip("Determines how fast prestige points will be added to the air budget. E.g. 100 means after every prestige point earnedone prestige goes to the budget, while 25 means only after every 4 prestige points will 1 point be added to the budget."), Range(1, 100)]
        public int airBudgetIncrementRatio = 50;
    }

    /// <summary>
    /// Tracks the air budget for one AI. CurrentBudgetThreshold reads owned flags from the AI
    /// passed to the constructor, which is kept only when it is a NormalSkirmishAI.
    /// </summary>
    public class DominationModeAirSupport
    {
        private int remainderPrestige = 0;

        private DominationModeAirSupportParams parameters;

        private NormalSkirmishAI dominationAI;

        public DominationModeAirSupport(DominationModeAirSupportParams airSupportParameters, SkirmishAI skirmishAI)
        {
            this.parameters = airSupportParameters;
            this.dominationAI = skirmishAI as NormalSkirmishAI;
        }


        /// <summary>
        /// False when the parameters turn air support off or define no flag thresholds.
        /// </summary>
        public bool UsesAirSupport
        {
            get
            {
                return parameters.usesAirSupport && parameters.flagBudgetTresholds.Length > 0;
            }
        }

        /// <summary>
        /// The current air budget. Affected by captured points, prestige points, and will be removed when a purchase occurs.
        /// </summary>
        public int CurrentBudget { get; private set; }

        /// <summary>
        /// Actual threshold. Based on owned flags.
        /// </summary>
        public int CurrentBudgetThreshold
        {
            get
            {
                // With thresholds [10, 20, 30]: no owned flags gives 0, 2 flags gives 20, and 5
                // flags gives the last entry, 30.
                if (dominationAI.NumOfOwnedRealFlags == 0 || parameters.flagBudgetTresholds.Length == 0)
                {
                    return 0;
                }

                if (parameters.flagBudgetTresholds.Length >= dominationAI.NumOfOwnedRealFlags)
                {
                    return parameters.flagBudgetTresholds[dominationAI.NumOfOwnedRealFlags - 1];
                }

                return parameters.flagBudgetTresholds.Last();
            }
        }

        /// <summary>
        /// Adds overflowAmount to the budget directly, then converts prestige at one budget point
        /// per 100 / airBudgetIncrementRatio prestige. With ratio 50 the step is 2:
        /// remainderPrestige 1 plus 4 new prestige gives 5, so the budget rises by 2 and 1 is
        /// carried over. Each addition is clamped to the current threshold, so any excess is
        /// discarded.
        /// </summary>
        public void AddPrestige(int prestigeAmount, int overflowAmount)
        {
            if (overflowAmount > 0)
            {
                CurrentBudget = Mathf.Clamp(CurrentBudget + overflowAmount, 0, CurrentBudgetThreshold);
            }

            // Integer division: ratio 100 gives a step of 1, ratio 30 a step of 3, ratio 1 a step
            // of 100.
            int residualRequiredForPrestige = (100 / parameters.airBudgetIncrementRatio);
            int totalPrestigeToSpend = remainderPrestige + prestigeAmount;
            int totalIncrements = totalPrestigeToSpend / residualRequiredForPrestige;

            if (totalIncrements > 0)
            {
                remainderPrestige = totalPrestigeToSpend % residualRequiredForPrestige;

                CurrentBudget = Mathf.Clamp(CurrentBudget + totalIncrements, 0, CurrentBudgetThreshold);
            }
        }

        /// <summary>
        /// Writes only while loggingEnabled is set, which it is by default.
        /// </summary>
        private void Log(string message)
        {
            if (!loggingEnabled)
                return;

            Debug.Log("[SkirmishAirSupport] " + message);
        }

        /// <summary>
        /// Without canExpandBudget a price above the budget is refused and only logged. With it the
        /// whole budget is spent and the shortfall is taken from the player's prestige: budget 30
        /// and price 50 empty the budget and call AddPrestige(-20).
        /// </summary>
        public void OnAirSupportPurchase(Player player, int price, bool canExpandBudget = false)
        {
            if (CurrentBudget < price && !canExpandBudget)
            {
                Log("Couldn't afford air support. Limit " + CurrentBudgetThreshold + ", price: " + price);
                return;
            }

            if (canExpandBudget)
            {
                int remainder = price - CurrentBudget;
                CurrentBudget = 0;
                player.AddPrestige(-remainder);
            }
            else
            {
                CurrentBudget -= price;
            }

            Log("Bought new air support. New limit: " + CurrentBudgetThreshold);
        }

        public void OnFlagCountChanged() // reduce current budget to new capacity if needed
        {
            // Only lowers the budget; a higher threshold leaves it unchanged until AddPrestige
            // adds more.
            if (CurrentBudget > CurrentBudgetThreshold)
            {
                CurrentBudget = CurrentBudgetThreshold;
            }
        }

        bool loggingEnabled = true;
    }

    public List<PurchaseTierAIDescriptor> purchaseTiers = new List<PurchaseTierAIDescriptor>();

    /// <summary>
    /// Weights for each ratio in GetCurrentTier; each ratio is multiplied by its weight before
    /// clamping, and the sum of the weights divides the total.
    /// </summary>
    [System.Serializable]
    public struct TierRequirementMultipliers
    {
        public float globalFlagRatio;
        public float flagRatio;
        public float prestigeRatio;
        public float unitRatio;
    }

    public TierRequirementMultipliers tierRequirementMultipliers;

    /// <summary>
    /// The loop leaves currCategoryIdx at the last threshold not above tier: with thresholds [0,
    /// 0.3, 0.6], tier 0.45 gives index 1 and tier 0.7 gives index 2, while a tier below the first
    /// threshold gives 0. purchaseTiers must hold at least one entry, since an index past its end
    /// falls back to Last().
    /// </summary>
    public PurchaseTierAIDescriptor GetCurrentTier(int playerFlagCount, int mapFlagCount, int playerPrestige, int playerUnitCount)
    {
        float flagRatio = GetFlagRatioValue(playerFlagCount, mapFlagCount);
        float globalFlagValue = GetGlobalFlagValue(playerFlagCount, mapFlagCount);
        float prestigeRatio = GetPrestigeRatioValue(playerPrestige);
        float unitRatio = GetUnitRatioValue(playerUnitCount);
        float tier = GetTierValue(flagRatio, globalFlagValue, prestigeRatio, unitRatio);

        int currCategoryIdx = 0;
        for (int i = 0; i < MultiplayerPrototype.instance.captureTheFlag.tierThresholds.Length; i++)
        {
            var treshold = MultiplayerPrototype.instance.captureTheFlag.tierThresholds[i];
            currCategoryIdx = i;
            if (treshold > tier)
            {
                currCategoryIdx = (i > 0 ? i - 1 : 0);
                break;
            }
        }

        // A count greater than index + 1 selects that element; otherwise the last tier is used,
        // which is the same element when the count equals index + 1.
        PurchaseTierAIDescriptor purchaseTier = purchaseTiers.Count > currCategoryIdx + 1 ? purchaseTiers.ElementAt(currCategoryIdx) : purchaseTiers.Last();

        return purchaseTier;
    }


    /// <summary>
    /// Recomputes the same values as GetCurrentTier and formats each to two decimals, on one line
    /// or one per line.
    /// </summary>
    public string GetCurrentTierDescription(int playerFlagCount, int mapFlagCount, int playerPrestige, int playerUnitCount, bool multiLine = false)
    {
        float flagRatio = GetFlagRatioValue(playerFlagCount, mapFlagCount);
        float globalFlagValue = GetGlobalFlagValue(playerFlagCount, mapFlagCount);
        float prestigeRatio = GetPrestigeRatioValue(playerPrestige);
        float unitRatio = GetUnitRatioValue(playerUnitCount);
        float tier = GetTierValue(flagRatio, globalFlagValue, prestigeRatio, unitRatio);

        string desc = multiLine ? "FR {0:N2}\nGFR {1:N2}\nPR {2:N2}\nUR {3:N2}\nTotal {4:N2}." :
                                  "FR {0:N2} - GFR {1:N2} - PR {2:N2} - UR {3:N2} - Total {4:N2}.";

        return string.Format(desc, flagRatio, globalFlagValue, prestigeRatio, unitRatio, tier);
    }

    /// <summary>
    /// E.g. 3 of 10 flags with weight 1 gives 0.3; weight 2 gives 0.6, and results above 1 are
    /// clamped.
    /// </summary>
    private float GetFlagRatioValue(int playerFlagCount, int mapFlagCount)
    {
        float flagRatio = (float)playerFlagCount / mapFlagCount * tierRequirementMultipliers.flagRatio;
        return Mathf.Clamp(flagRatio, 0f, 1f);
    }

    /// <summary>
    /// Both counts are capped at globalFlagMax, so large maps are measured against that cap: with a
    /// cap of 5, 3 of 12 flags gives 3 / 5 = 0.6 before the weight.
    /// </summary>
    private float GetGlobalFlagValue(int playerFlagCount, int mapFlagCount)
    {
        float mapFlagValue = mapFlagCount >= MultiplayerPrototype.instance.captureTheFlag.globalFlagMax ? MultiplayerPrototype.instance.captureTheFlag.globalFlagMax : mapFlagCount;
        float playerFlagValue = Mathf.Clamp(playerFlagCount, 0f, MultiplayerPrototype.instance.captureTheFlag.globalFlagMax);
        float globalFlagRatio = playerFlagValue / mapFlagValue;
        float globalFlagValue = globalFlagRatio * tierRequirementMultipliers.globalFlagRatio;

        return Mathf.Clamp(globalFlagValue, 0f, 1f);
    }

    /// <summary>
    /// Prestige as a fraction of maxPrestige, weighted and clamped to 0–1.
    /// </summary>
    private float GetPrestigeRatioValue(int playerPrestige)
    {
        float prestigeRatio = (float)playerPrestige / MultiplayerPrototype.instance.captureTheFlag.maxPrestige * tierRequirementMultipliers.prestigeRatio;
        return Mathf.Clamp(prestigeRatio, 0f, 1f);
    }

    /// <summary>
    /// Units as a fraction of globalUnitMax, weighted and clamped to 0–1.
    /// </summary>
    private float GetUnitRatioValue(int playerUnitCount)
    {
        float unitRatio = (float)playerUnitCount / MultiplayerPrototype.instance.captureTheFlag.globalUnitMax * tierRequirementMultipliers.unitRatio;
        return Mathf.Clamp(unitRatio, 0f, 1f);
    }

    /// <summary>
    /// Divides the sum of the clamped values by the sum of the weights, so with all weights 1 and
    /// values 0.5, 0.2, 0.4 and 0.3 the tier is 1.4 / 4 = 0.35.
    /// </summary>
    private float GetTierValue(float flagRatioValue, float globalFlagValue, float prestigeRatioValue, float unitRatioValue)
    {
        float sum = tierRequirementMultipliers.flagRatio + tierRequirementMultipliers.globalFlagRatio + tierRequirementMultipliers.prestigeRatio + tierRequirementMultipliers.unitRatio;
        return (flagRatioValue + globalFlagValue + prestigeRatioValue + unitRatioValue) / sum;
    }
}
