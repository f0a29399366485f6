/*
 * Runs a timed defense objective. Countdown text is refreshed from the mission timer, and the win
 * comes when that timer reaches 2880. Defend markers sit on the breach locations of the active
 * defense line. When a Player2 ground unit enters one of them, the mission's activeDefenseLine is
 * advanced, enemy waves spawn, a reinforcement group is handed to Player1, warnings and chatter
 * play, and the markers move to the next line's breaches. The final victory call waits for the
 * commander's victory line to end. When a unit gets into combat, a random sergeant line may play,
 * but only while the mission's flavorVOAvailable flag allows it and at most once per 120 timer
 * seconds.
 */
using UnityEngine;


[System.Serializable]
public class Addon3_FI03_Tali_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// Mission instance, cast once in OnStart. Every other handler reads the shared timer and
    /// defense-line state through it, so OnStart must run first.
    /// </summary>
    Addon3_FI03_Tali m;

    /// <summary>
    /// Timer value when the last flavor line played. Because it starts at 0, the first line can
    /// only play once missionTimerSec passes 120.
    /// </summary>
    ulong lastChatterTime = 0;
    /// <summary>
    /// Set once the timer reaches 2880. It stops the countdown text refresh and keeps the victory
    /// branch from running again.
    /// </summary>
    bool playerVictory = false;

    /// <summary>
    /// Five defend-marker slots, one per breach of the active line. They are destroyed and refilled
    /// each time a line falls.
    /// </summary>
    Marker[] markerObj = new Marker[5];

    public override void OnStart()
    {
        m = (Addon3_FI03_Tali) MonoBehaviourSingleton<Mission>.instance;
        // One marker per first-line breach, reading five entries of firstDefenseLineBreaches.
        markerObj[0] =  objective.AddMarker(m.firstDefenseLineBreaches[0], MarkerType.Defend, MarkerSize.Small); 
        markerObj[1] =  objective.AddMarker(m.firstDefenseLineBreaches[1], MarkerType.Defend, MarkerSize.Small); 
        markerObj[2] =  objective.AddMarker(m.firstDefenseLineBreaches[2], MarkerType.Defend, MarkerSize.Small); 
        markerObj[3] =  objective.AddMarker(m.firstDefenseLineBreaches[3], MarkerType.Defend, MarkerSize.Small); 
        markerObj[4] =  objective.AddMarker(m.firstDefenseLineBreaches[4], MarkerType.Defend, MarkerSize.Small); 
    }

    public override void OnServerUpdate()
    {
        // Text is refreshed only on frames where the shared frame counter is a multiple of 20, and
        // never after victory.
        if(m.serverFrameCount % 20 == 0 && !playerVictory)
        {
            // Remaining time is 2880 minus the timer, split into minutes and seconds. For example,
            // timer 2700 leaves 180, giving 3 and 0; since the seconds part 0 is not above 9, the
            // underTen text key is used.
            if((2880 - m.missionTimerSec) % 60 > 9)
            {
                UpdateObjectiveText("a3_fin03_obj1", (2880 - m.missionTimerSec) / 60, (2880 - m.missionTimerSec) % 60);
            }
            else
            {
                UpdateObjectiveText("a3_fin03_obj1_underTen", (2880 - m.missionTimerSec) / 60, (2880 - m.missionTimerSec) % 60);
            }
        }
        
        // The victory test is exact equality. The text refresh above runs first in the same
        // update, and the playerVictory flag set here keeps both branches from running again.
        if(m.missionTimerSec == 2880 && !playerVictory)
        {
            // Success is set now, but RatingsAndVictory waits until this cmd05 line ends (see
            // OnChatterEnded).
            MissionChatter(Portrait.FIN_Commander, "a3_fin03_cmd05");
            SetObjectiveSuccess();
            playerVictory = true;
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Aircraft never trigger a line breach.
        if(unit.GetUnitType() != UnitType.Aircraft)
        {
            // activeDefenseLine picks which line's breach list is checked. Each handled case
            // increments it, so a line's fallback runs only once; after that, only the next line's
            // breaches match.
            switch(m.activeDefenseLine)
            {
                case 0:
                    // Only Player2 units entering one of this line's breach locations count.
                    if(unit.state.player == PlayerId.Player2 && m.firstDefenseLineBreaches.Contains(locationName))
                    {
                        // Waves always leave the same five spawn locations; only the set of paths
                        // changes per line.
                        m.SpawnWave(m.SpawnLocations[0], m.firstDefenseLinePaths[0]);
                        m.SpawnWave(m.SpawnLocations[1], m.firstDefenseLinePaths[1]);
                        m.SpawnWave(m.SpawnLocations[2], m.firstDefenseLinePaths[2]);
                        m.SpawnWave(m.SpawnLocations[3], m.firstDefenseLinePaths[3]);
                        m.SpawnWave(m.SpawnLocations[4], m.firstDefenseLinePaths[4]);

                        IncreaseLevelLimits();

                        // Hands the first reinforcement group to Player1.
                        SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player1);

                        SendMinimapWarning(MinimapWarningType.Normal, m.firstDefenseLine[0].locationName);
                        SendMinimapWarning(MinimapWarningType.Normal, m.firstDefenseLine[1].locationName);
                        SendMinimapWarning(MinimapWarningType.Normal, m.firstDefenseLine[2].locationName);
                        SendMinimapWarning(MinimapWarningType.Normal, m.firstDefenseLine[3].locationName);
                        SendMinimapWarning(MinimapWarningType.Normal, m.firstDefenseLine[4].locationName);

                        // Advancing the line here stops later entries into first-line breaches
                        // from firing this block again. Flavor chatter is switched off and a
                        // 60-second flavorTimer is started; this class's OnTimerEnded does not
                        // handle that timer name.
                        m.activeDefenseLine++;
                        m.flavorVOAvailable = false;
                        StartTimer("flavorTimer", 60f);

                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle05");
                        MissionChatter(Portrait.FIN_Sergeant, "a3_fin03_sergeant04");
                        MissionChatter(Portrait.FIN_Commander, "a3_fin03_cmd03");

                        // Old markers are destroyed before the slots are overwritten. Otherwise
                        // the first line's markers would stay on screen with no reference left to
                        // remove them.
                        markerObj[0].Destroy();
                        markerObj[1].Destroy();
                        markerObj[2].Destroy();
                        markerObj[3].Destroy();
                        markerObj[4].Destroy();

                        markerObj[0] = objective.AddMarker(m.secondDefenseLineBreaches[0], MarkerType.Defend, MarkerSize.Small); 
                        markerObj[1] = objective.AddMarker(m.secondDefenseLineBreaches[1], MarkerType.Defend, MarkerSize.Small); 
                        markerObj[2] = objective.AddMarker(m.secondDefenseLineBreaches[2], MarkerType.Defend, MarkerSize.Small); 
                        markerObj[3] = objective.AddMarker(m.secondDefenseLineBreaches[3], MarkerType.Defend, MarkerSize.Small); 
                        markerObj[4] = objective.AddMarker(m.secondDefenseLineBreaches[4], MarkerType.Defend, MarkerSize.Small); 

                        // The mud-towing tutorial popup appears 15 seconds later through
                        // OnTimerEnded. Only the first line's fall starts this timer.
                        StartTimer("Tutorial", 15f);
                    }
                    break;
                case 1:
                    // Same sequence as the first line, but with second-line paths, group
                    // G_p1_Reinf2 and commander line cmd04.
                    if(unit.state.player == PlayerId.Player2 && m.secondDefenseLineBreaches.Contains(locationName))
                    {
                        m.SpawnWave(m.SpawnLocations[0], m.secondDefenseLinePaths[0]);
                        m.SpawnWave(m.SpawnLocations[1], m.secondDefenseLinePaths[1]);
                        m.SpawnWave(m.SpawnLocations[2], m.secondDefenseLinePaths[2]);
                        m.SpawnWave(m.SpawnLocations[3], m.secondDefenseLinePaths[3]);
                        m.SpawnWave(m.SpawnLocations[4], m.secondDefenseLinePaths[4]);

                        IncreaseLevelLimits();

                        SetPlayerForUnitGroup("G_p1_Reinf2", PlayerId.Player1);

                        SendMinimapWarning(MinimapWarningType.Normal, m.secondDefenseLine[0].locationName);
                        SendMinimapWarning(MinimapWarningType.Normal, m.secondDefenseLine[1].locationName);
                        SendMinimapWarning(MinimapWarningType.Normal, m.secondDefenseLine[2].locationName);
                        SendMinimapWarning(MinimapWarningType.Normal, m.secondDefenseLine[3].locationName);
                        SendMinimapWarning(MinimapWarningType.Normal, m.secondDefenseLine[4].locationName);

                        m.activeDefenseLine++;
                        m.flavorVOAvailable = false;
                        StartTimer("flavorTimer", 60f);

                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle05");
                        MissionChatter(Portrait.FIN_Sergeant, "a3_fin03_sergeant04");
                        MissionChatter(Portrait.FIN_Commander, "a3_fin03_cmd04");

                        markerObj[0].Destroy();
                        markerObj[1].Destroy();
                        markerObj[2].Destroy();
                        markerObj[3].Destroy();
                        markerObj[4].Destroy();

                        // The third line gets three breach markers, in slots 0 to 2.
                        markerObj[0] = objective.AddMarker(m.thirdDefenseLineBreaches[0], MarkerType.Defend, MarkerSize.Small); 
                        markerObj[1] = objective.AddMarker(m.thirdDefenseLineBreaches[1], MarkerType.Defend, MarkerSize.Small); 
                        markerObj[2] = objective.AddMarker(m.thirdDefenseLineBreaches[2], MarkerType.Defend, MarkerSize.Small); 
                    }
                    break;
                case 2:
                    // The third line has no further fallback. activeDefenseLine is not advanced,
                    // so the commander line plays on every qualifying entry.
                    if(unit.state.player == PlayerId.Player2 && m.thirdDefenseLineBreaches.Contains(locationName))
                    {
                        MissionChatter(Portrait.FIN_Commander, "a3_fin03_cmd06");
                    }
                    break;
            }
        }
    }
    
    public override void OnTimerEnded(string name)
    {
        if(name == "Tutorial")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipTowFromMud", "a3_fi03_recovery");
        }
    }

    public override void OnChatterEnded()
    {
        // Victory completes only after the commander's cmd05 line, queued at the 2880 mark,
        // finishes; any other chatter ending is ignored.
        if(MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_fin03_cmd05")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }

    public override void OnUnitAbandoned(ServerUnit unit)
    {
        // Only units abandoned while in the Immerse sink state trigger these two lines.
        if(unit.state.sinkState == UnitState.SinkState.Immerse)
        {
            MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle06");
            MissionChatter(Portrait.FIN_Sergeant, "a3_fin03_sergeant05");
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // The comparison is strict: if the last line played at 300, the next can play from 421 on.
        // The timestamp is updated before a line is picked.
        if(m.flavorVOAvailable && lastChatterTime + 120 < m.missionTimerSec)
        {
            lastChatterTime = m.missionTimerSec;
            switch(Kite.ServerRandom.Range(0, 2))
            {
                case 0:
                    MissionChatter(Portrait.FIN_Sergeant, "a3_fin03_sergeant01");
                    break;
                case 1:
                    MissionChatter(Portrait.FIN_Sergeant, "a3_fin03_sergeant02");
                    break;
                case 2:
                    MissionChatter(Portrait.FIN_Sergeant, "a3_fin03_sergeant03");
                    break;
            }
        }
    }
}
