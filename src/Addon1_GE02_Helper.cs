/*
 * Singleton component that only holds three arrays of Unit references.
 */
using UnityEngine;

public class Addon1_GE02_Helper : MonoBehaviourSingleton<Addon1_GE02_Helper>
{
    public Unit[] obj1Buildings;
    public Unit[] obj2Buildings;
    public Unit[] obj3Buildings;
}
