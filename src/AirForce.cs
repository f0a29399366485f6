/*
 * Asset created from the editor menu that pairs a year and month with a set of aircraft
 * prototypes.
 */
using UnityEngine;


[CreateAssetMenu(fileName = "AirForce.asset", menuName = "Lumenworks/Air Force Asset", order = 10)]
public class AirForce : ScriptableObject
{
    public int year;
    public int month;
    public AircraftPrototypes airForce;

}
