/// <summary>
/// Mission setup. On start it sets two entries of the shared settings array. It puts players 1 and
/// 3 on team 1 as German and player 2 on team 2 as Allied, turns on two profile skills, and gives
/// player 1 air and artillery support. Each server update after that forces setting 56 back to zero
/// whenever it is nonzero.
/// </summary>
public class Feri : Mission
{
    public Unit[] units;

    public Feri()
    {
    }

    internal override void OnStart()
    {
        SettingsUI.settingsArray[63].value = 1f;
        SettingsUI.settingsArray[56].value = 0f;
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        MetaGameSingleton<PlayerProfile>.instance.activeSkills[37] = 1;
        MetaGameSingleton<PlayerProfile>.instance.activeSkills[63] = 1;
        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 3, 10);
        SetAirSupport(PlayerId.Player1, AircraftType.Recon, 3, 10);
        SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 3, 10);
        SetAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 3, 10);
        // The public units array is handed over as player 1's artillery units.
        ConfigureArtillerySupport(PlayerId.Player1, 40, 2, units);
        SetArtillerySupport(PlayerId.Player1, 3);
    }

    protected override void OnServerUpdate()
    {
        if (SettingsUI.settingsArray[56].value == 0f)
            return;
        SettingsUI.settingsArray[56].value = 0;
    }
}
