/*
 * Holds inspector-edited unit color palettes for two color modes: four colors by alignment (own,
 * ally, enemy, neutral) and nine colors indexed by player. The static getters read the singleton
 * and pick a palette by the integer value of GameplaySettings.colorBlindMode, so each array needs
 * an entry for every mode value. ToogleColorMode and SetToDefault change colorMode and flag
 * UnitFeedbackBase to refresh outline and silhouette colors.
 */
using System;
using UnityEngine;

public class UIColorPalettes : MonoBehaviourSingleton<UIColorPalettes>
{    
    [Serializable]
    public struct FourColorModePalette
    {
        [SerializeField]
        public string name;

        [SerializeField]
        public Color ownUnitColor;

        [SerializeField]
        public Color allyUnitColor;

        [SerializeField]
        public Color enemyUnitColor;

        [SerializeField]
        public Color neutralUnitColor;

        public Color[] ColorsAsArray()
        {
            // The order is own, ally, enemy, neutral.
            return new Color[4] { ownUnitColor, allyUnitColor, enemyUnitColor, neutralUnitColor };
        }
    };

    /// <summary>
    /// COUNT is not a mode; ToogleColorMode uses it as the modulus.
    /// </summary>
    public enum ColorMode { Four = 0, Nine, COUNT };

    [Serializable]
    public struct NineColorModePalette
    {
        /// <summary>
        /// GetNeutralColorNineCMP reads index 8, the last of these nine slots, and
        /// GetUnitColorNineCMP indexes by player id.
        /// </summary>
        public const int colorCount = 9;

        [SerializeField]
        public string name;

        [SerializeField]
        public Color[] playerColors;
    };


    [SerializeField]
    public FourColorModePalette[] fourCMPalettes;

    [SerializeField]
    public NineColorModePalette[] nineCMPalettes;
    
    [SerializeField]
    public ColorMode colorMode;

    public static Color OwnUnitColorFourCMP
    {
        get
        {
            return MonoBehaviourSingleton<UIColorPalettes>.instance.fourCMPalettes[(int)GameplaySettings.colorBlindMode].ownUnitColor;
        }
    }

    public static Color AllyUnitColorFourCMP
    {
        get
        {
            return MonoBehaviourSingleton<UIColorPalettes>.instance.fourCMPalettes[(int)GameplaySettings.colorBlindMode].allyUnitColor;
        }
    }

    public static Color EnemyUnitColorFourCMP
    {
        get
        {
            return MonoBehaviourSingleton<UIColorPalettes>.instance.fourCMPalettes[(int)GameplaySettings.colorBlindMode].enemyUnitColor;
        }
    }

    public static Color NeutralUnitColorFourCMP
    {
        get
        {
            return MonoBehaviourSingleton<UIColorPalettes>.instance.fourCMPalettes[(int)GameplaySettings.colorBlindMode].neutralUnitColor;
        }
    }

    internal static Color GetUnitColorFourCMP(Unit.UnitAlignment alignment)
    {
        switch (alignment)
        {
            case Unit.UnitAlignment.Own: return OwnUnitColorFourCMP;
            case Unit.UnitAlignment.Allied: return AllyUnitColorFourCMP;
            case Unit.UnitAlignment.Neutral: return NeutralUnitColorFourCMP;
            case Unit.UnitAlignment.Enemy: return EnemyUnitColorFourCMP;
            // Any other alignment gets fully transparent Color.clear.
            default: return Color.clear;
        }
    }

    internal static Color GetUnitColorNineCMP(PlayerId pid)
    {
        return MonoBehaviourSingleton<UIColorPalettes>.instance.nineCMPalettes[(int)GameplaySettings.colorBlindMode].playerColors[(int)pid];
    }

    internal static Color GetNeutralColorNineCMP()
    {
        return MonoBehaviourSingleton<UIColorPalettes>.instance.nineCMPalettes[(int)GameplaySettings.colorBlindMode].playerColors[8];
    }

    internal void ToogleColorMode()
    {
        int cm = (int)colorMode;
        // With COUNT equal to 2 the mode alternates: Four (0) becomes Nine (1), and Nine becomes
        // (1 + 1) % 2 = 0, Four.
        cm = (cm + 1) % (int)ColorMode.COUNT;
        colorMode = (ColorMode)cm;

        UnitFeedbackBase.needOutlineAndSilhouetteColorUpdate = true;
    }

    internal void SetToDefault()
    {
        colorMode = ColorMode.Four;

        UnitFeedbackBase.needOutlineAndSilhouetteColorUpdate = true;
    }
}
