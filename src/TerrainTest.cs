/*
 * Sets up a three-player mission: Player1 and Player3 are German on Team1, and Player2 is Allied
 * on Team2. Grants air support to Player1 and Player2. Reacts to unit deaths by calling Victory or
 * by playing a camera cut to the dead vehicle.
 */
using UnityEngine;

public class TerrainTest : Mission
{
    internal override void OnStart()
    {
        Debug.Log("Mission: StartGame\n");

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);

        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 100, 100);
        SetAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 100, 100);
        SetAirSupport(PlayerId.Player1, AircraftType.Recon, 100, 100);
        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 100, 100);

        SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 100, 100);
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
        base.OnUnitDied(unit);

        // Both checks run independently, so a ground vehicle named victorytank triggers Victory
        // and the camera cut.
        if(unit.name == "victorytank")
        {
            Victory();
        }

        if (unit.IsGroundVehicle())
        {
            EnableCameraCutsceneMode();
            // DisableCameraCutsceneMode is passed as the callback, pairing with the
            // EnableCameraCutsceneMode call just above.
            cutsceneCamera.MoveToPoint(unit.ServerPosition, 5, DisableCameraCutsceneMode);
        }
    }
}
