/*
 * Holds a Unity asset's lists of unit entries, each pairing a name with a localized name. There is
 * one list per faction, and one per faction and category (infantry, tank, support).
 */
using System.Collections.Generic;
using UnityEngine;

public class MultiplayerUnitsPrototype : ScriptableObject
{
    public List<UnitData> germanUnits = new List<UnitData>();
    public List<UnitData> alliedUnits = new List<UnitData>();
    public List<UnitData> russianUnits = new List<UnitData>();
    /// <summary>
    /// The category lists sit beside the whole-faction lists, and nothing here keeps the two in
    /// step.
    /// </summary>
    public List<UnitData> germanInfantryUnits = new List<UnitData>();
    public List<UnitData> germanTankUnits = new List<UnitData>();
    public List<UnitData> germanSupportUnits = new List<UnitData>();
    public List<UnitData> alliedInfantryUnits = new List<UnitData>();
    public List<UnitData> alliedTankUnits = new List<UnitData>();
    public List<UnitData> alliedSupportUnits = new List<UnitData>();
    public List<UnitData> russianInfantryUnits = new List<UnitData>();
    public List<UnitData> russianTankUnits = new List<UnitData>();
    public List<UnitData> russianSupportUnits = new List<UnitData>();

    /// <summary>
    /// Serializable, so Unity saves entries inside the asset's lists.
    /// </summary>
    [System.Serializable]
    public class UnitData
    {
        public string name;
        public string localizedName;
    }
}
