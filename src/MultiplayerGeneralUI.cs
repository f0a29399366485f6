/*
 * Holds display summaries of generals in a ScriptableObject: each entry pairs a GID with general
 * UI data, named and localized unit counts, and skill types.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "GeneralUI.asset", menuName = "Kite/Multiplayer General Asset UI", order = 0)]
public class MultiplayerGeneralUI : ScriptableObject
{
    [System.Serializable]
    public class UnitData
    {
        public string name;
        public string localizedName;
        public int count;
    }

    [System.Serializable]
    public class GeneralData
    {
        public int GID;
        public MultiplayerGeneral.UIData uiInfo;
        public UnitData[] units;
        public SkillType[] skills;
    }

    public GeneralData[] generals;
}
