/*
 * Serializable holder for unit prototypes: one array for paratroopers and one array for aircraft.
 */
using UnityEngine;

[System.Serializable]
public class AircraftPrototypes
{
    public UnitPrototype[] paratroopers;

    [Tooltip("Fighter, TacBomber, Recon, HeavyBomber, ParatropperCarrier")]

    public UnitPrototype[] airplanes = new UnitPrototype[8];
}
