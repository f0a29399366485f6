/*
 * When the mission starts, sets Player1 up as the Allied United States with four kinds of air
 * support. Logs a warning with the name of each unit reported through OnAircraftCalledBack.
 */
using UnityEngine;

public class Simple : Mission
{
    internal override void OnStart()
    {
        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);

        SetAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 9, 9);
        SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 1, 1);
        SetAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 9, 9);
    }

    internal override void OnAircraftCalledBack(ServerUnit unit)
    {
        {
            Debug.LogWarningFormat("OnAircraftCalledBack: {0}", (object)unit.name);
        }

    }

   
}
