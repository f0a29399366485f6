/*
 * Keeps a scene singleton holding a unit array and one unit prototype.
 */
using UnityEngine;

public class Addon1_GE01_Helper : MonoBehaviourSingleton<Addon1_GE01_Helper>
{
    public Unit[] lilleBuildings;
    public UnitPrototype towerPrototype;


}
