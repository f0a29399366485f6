using UnityEngine;
using UnityEngine.Networking;

public class ScriptingInfo : Mission
{
    public UnitPrototype tankProto;
    /// <summary>
    /// Goes up once per server update and is set back to 0 every 20 frames, so it never grows
    /// large.
    /// </summary>
    internal ulong serverFrameCount;    // about 20 Hz
    // Seconds passed since the mission has started.
    // You can start countdown whenever it is needed
    // So you don't have to carry about starting after the briefing
    internal ulong missionTimerSec;
    internal UnitGroup coreGroup;
    internal UnitGroup otherGroup;

    // Use this function to prepare your script.
    // You can use it to find references to different things
    // You can call functions from FunctList functions (see below)
    internal override void OnStart()
    {
        Debug.Log("ScriptingInfo(Mission singleton), OnStart\n");
        year = 1940;
        month = 5;
        // Score thresholds for the second and third star.
        secondStarThreshold = 5000;
        thirdStarThreshold = 10000;
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        // Player3 is on Player1's team, so units moved to it stay friendly.
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);
        SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player2, Country.Germany);
        SetPlayerCountry(PlayerId.Player3, Country.GreatBritain);
    }

    // Server performs updating logic about 20 times per second
    protected override void OnServerUpdate()
    {
        // Update server frame counter
        serverFrameCount++;
        // 20 frames make about one second at 20 Hz.
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            // Seconds counter. It is just aothe example how to use variables
            missionTimerSec++;
            Debug.Log("Seconds passed: " + missionTimerSec + "\n");
            // Every second
        }
    }

    // This function is called after any mission chatter (voiced dialog)
    internal override void OnChatterEnded()
    {
    }

    // This function is called when ANY unit enters lication.
    // Location is just a marked part of a map where you can place unit(s)
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
    }

    // Use FunctList just to make your script more clear, in fact it is not necessary

    // You can FunctList any function and call it from other functions.
    // For example you have a lot of code which you use in different places in the scenario.

    // This is a list of function which can be used in common way
    // Example: it contains sometimes used functions
    void FunctList_Mission()
    {
        // Find references
        coreGroup = GetUnitGroup("G_player1_Core");
        otherGroup = GetUnitGroup("G_other");
        // Give air support for Player1
        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 0, 0);
        // Gives the core group to Player1; the same call is also shown inside objective logic.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
        ChangeToNextWeather(20f);
    }

    // This is a list of function which can be used in common way
    // Example: it contains sometimes used functions
    void FunctList_UnitGroup()
    {
        // Add partner
        coreGroup.AddPartnerGroup(otherGroup);
        // Remove partner
        coreGroup.RemovePartnerGroup(otherGroup);
        // Surrender
        // If a player completely surrender (or abandon), his opponent gets victory.
        coreGroup.Surrender();
    }
}

// Objectives may be nested. It means you can create new objectives during a current objective.
public class ScriptingInfo_Obj1 : ObjectiveLogic
{
    // Use this function to prepare your script.
    // You can use it to find references to different things
    // You can call functions from FunctList functions (see below)
    public override void OnStart()
    {
        Debug.Log("Objective 1, OnStart\n");
    }

    // This is a list of function which can be used in common way
    // Example: it contains sometimes used functions
    void FunctList_ObjectiveLogic()
    {
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
    }
}
