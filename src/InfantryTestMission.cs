/*
 * Grants Player1 recon air support, with both limits at 10, when the mission starts.
 */
using UnityEngine;

public class InfantryTestMission : Mission
{
    internal override void OnStart()
    {
        SetAirSupport(PlayerId.Player1, AircraftType.Recon, 10, 10);
    }
}
