/*
 * Defines two Unity property attributes that describe when a field, property, class or struct is
 * hidden in the inspector. Both classes only store data. The condition is held in parallel arrays:
 * source field names, a ConditionMode per field, groups of reference values, and a reference mode
 * per group. The range variant adds readonly min and max bounds.
 */
using System;

/// <summary>
/// Each Not mode equals its base mode plus 4: And 1 gives AndNot 5, and Or 2 gives OrNot 6.
/// </summary>
public enum ConditionMode
{
    And = 1,
    AndNot = 5,
    Or = 2,
    OrNot = 6,
    BitwiseOr = 8,
};

/// <summary>
/// Conditionally hides a field in the inspector
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
public class ConditionalHideAttribute : UnityEngine.PropertyAttribute
{
    /// <summary>
    /// The defaults give one empty source name, mode And, and one null reference-value group. The
    /// single-field constructors therefore leave referenceValues[0] null unless ReferenceValue or
    /// ReferenceValues is set.
    /// </summary>
    public string[] conditionalSourceFields = { "" };
    public ConditionMode[] conditionModes = { ConditionMode.And };
    public int[][] referenceValues = new int[1][];
    public ConditionMode[] referenceModes = new ConditionMode[1];

    public bool HideInInspector = false;
    public bool AutoLevel = false;

    public ConditionalHideAttribute(string conditionalSourceField)
    {
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = false;
    }

    public ConditionalHideAttribute(string conditionalSourceField, bool hideInInspector)
    {
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = hideInInspector;
    }

    public ConditionalHideAttribute(string conditionalSourceField, bool hideInInspector, bool inverse)
    {
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = hideInInspector;
        // Field initializers run per instance, so writing conditionModes[0] changes only this
        // attribute's own array.
        if (inverse) conditionModes[0] = ConditionMode.AndNot;
    }

    /// <summary>
    /// Each reference value becomes a one-element group, so {3, 7} becomes {{3}, {7}}. The
    /// multi-field constructors also set HideInInspector to true.
    /// </summary>
    public ConditionalHideAttribute(string[] conditionalSourceFields, ConditionMode[] conditionModes, int[] referenceValues, ConditionMode[] referenceModes)
    {
        this.conditionalSourceFields = conditionalSourceFields;
        this.conditionModes = conditionModes;
        this.referenceValues = new int[referenceValues.Length][];
        for (int i = 0, c = referenceValues.Length; i < c; i++)
        {
            this.referenceValues[i] = new int[] { referenceValues[i] };
        }
        this.referenceModes = referenceModes;
        this.HideInInspector = true;
    }

    /// <summary>
    /// The flat values are split into groups by the counters; for example, values {1, 2, 3} with
    /// counters {2, 1} give {{1, 2}, {3}}. The counters must sum to referenceValues.Length, or the
    /// copy runs past the array.
    /// </summary>
    public ConditionalHideAttribute(string[] conditionalSourceFields, ConditionMode[] conditionModes, int[] referenceValues, int[] referenceValueCounters, ConditionMode[] referenceModes)
    {
        this.conditionalSourceFields = conditionalSourceFields;
        this.conditionModes = conditionModes;
        this.referenceValues = new int[referenceValueCounters.Length][];
        int rvName = 0;
        for (int i = 0, c = referenceValueCounters.Length; i < c; i++)
        {
            this.referenceValues[i] = new int[referenceValueCounters[i]];
            for (int j = 0, d = referenceValueCounters[i]; j < d; j++)
            {
                this.referenceValues[i][j] = referenceValues[rvName];
                rvName++;
            }
        }
        this.referenceModes = referenceModes;
        this.HideInInspector = true;
    }
    /// <summary>
    /// These properties let attribute usages set values by name. Only the setters matter: the
    /// getters return constants rather than the stored data, except ReferenceValues, which returns
    /// the first group.
    /// </summary>
    public int ReferenceValue { get { return 0; } set { referenceValues = new int[][] { new int[] { value } }; } }
    public int[] ReferenceValues { get { return referenceValues[0]; } set { referenceValues = new int[][] { value }; } }
    public ConditionMode ReferenceMode { get { return ConditionMode.Or; } set { referenceModes = new ConditionMode[] { value }; } }
    /// <summary>
    /// Rewrites only the first mode, overwriting whatever the constructor put there.
    /// </summary>
    public bool Inverse { get { return false; } set { if (value) conditionModes[0] = ConditionMode.AndNot; else conditionModes[0] = ConditionMode.And; } }
}

/// <summary>
/// Conditionally hides a field in the inspector
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
public class ConditionalHideRangeAttribute : UnityEngine.PropertyAttribute
{
    /// <summary>
    /// Set once by each constructor and independent of the hide conditions.
    /// </summary>
    public readonly float min;
    public readonly float max;
    public string[] conditionalSourceFields = { "" };
    public ConditionMode[] conditionModes = { ConditionMode.And };
    public int[][] referenceValues = new int[1][];
    public ConditionMode[] referenceModes = new ConditionMode[1];

    public bool HideInInspector = false;
    public bool AutoLevel = false;

    public ConditionalHideRangeAttribute(float min, float max, string conditionalSourceField)
    {
        this.min = min;
        this.max = max;
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = false;
    }

    public ConditionalHideRangeAttribute(float min, float max, string conditionalSourceField, bool hideInInspector)
    {
        this.min = min;
        this.max = max;
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = hideInInspector;
    }

    public ConditionalHideRangeAttribute(float min, float max, string conditionalSourceField, bool hideInInspector, bool inverse)
    {
        this.min = min;
        this.max = max;
        this.conditionalSourceFields = new string[] { conditionalSourceField };
        this.HideInInspector = hideInInspector;
        if (inverse) conditionModes[0] = ConditionMode.AndNot;
    }

    public int ReferenceValue { get { return 0; } set { referenceValues = new int[][] { new int[] { value } }; } }
}
