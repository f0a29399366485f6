/*
 * Holds twelve serializable lists of unit prototypes, four per side, covering default, infantry,
 * tank and support. The sides are German, Allied and Russian. Each list is created empty at
 * construction, so a fresh instance never holds a null list.
 */
using System.Collections.Generic;

[System.Serializable]
public class StartingUnits
{
    public List<UnitPrototype> germanDefault = new List<UnitPrototype>();
    public List<UnitPrototype> germanInfantry = new List<UnitPrototype>();
    public List<UnitPrototype> germanTank = new List<UnitPrototype>();
    public List<UnitPrototype> germanSupport = new List<UnitPrototype>();
    public List<UnitPrototype> alliedDefault = new List<UnitPrototype>();
    public List<UnitPrototype> alliedInfantry = new List<UnitPrototype>();
    public List<UnitPrototype> alliedTank = new List<UnitPrototype>();
    public List<UnitPrototype> alliedSupport = new List<UnitPrototype>();
    public List<UnitPrototype> russianDefault = new List<UnitPrototype>();
    public List<UnitPrototype> russianInfantry = new List<UnitPrototype>();
    public List<UnitPrototype> russianTank = new List<UnitPrototype>();
    public List<UnitPrototype> russianSupport = new List<UnitPrototype>();
}
