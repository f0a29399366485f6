/*
 * Runs the southern defense objective of mission SU01. On start it collects every group whose name
 * contains "south_air", places a large defend marker on L_obj1 and hands G_player1_Core to
 * Player1. Wipe-outs are checked against the mission's shared southWave_down and southWave_up
 * lists and the local air list. Once all three are empty and the mission is not lost, the
 * objective succeeds and sets southComplete. SU01_Obj2b does the same for the north, so whichever
 * side finishes second raises m.victory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class SU01_Obj2 : ObjectiveLogic
{
    private SU01 m;
    private List<UnitGroup> attackingGroups_air;
    /// <summary>
    /// Set only when a wipe-out empties attackingGroups_air; success needs it together with both
    /// empty wave lists.
    /// </summary>
    private bool airDied;
    private bool dzsokkerDied;

    public override void OnStart()
    {
        m = ((SU01)Mission.instance);

        attackingGroups_air = new List<UnitGroup>();

        foreach (var group in GameLogic.instance.unitGroups.Values)
        {
            if (group.name.Contains("south_air"))
            {
                attackingGroups_air.Add(group);
            }
        }

        m.marker_1 = objective.AddMarker("L_obj1", MarkerType.Defend, MarkerSize.Large);

        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
    }


    public override void OnServerUpdate()
    {
        // Polls the mission-wide result flags once every 20 server frames. If both flags are set,
        // both branches run in the same pass.
        if (m.serverFrameCount % 20 == 0)
        {
            if (m.victory == true)
            {
                SetObjectiveSuccess();
                DestroyObjective();
            }
            if (m.defeat == true)
            {
                SetObjectiveFailed();
                DestroyObjective();
            }
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        // dzsokkerDied limits this reaction to a single run, even if the same unit is reported
        // again.
        if (unit == m.dzsokker && !dzsokkerDied)
        {
            GetUnitGroup("G_p3_def_1_atg").EnableTargeting(true);
            MissionChatter(Portrait.SU_Commander, "su01_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
            dzsokkerDied = true;
            MissionHelper.instance.StartTutorial(TutorialType.TipIceMidcore, false, 15f);
        }
    }

    public override void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {
        if ((int)unit.state.player == (int)PlayerId.Player1)
        {
            if (locationName == "Player1_Start")
            {
                m.convoyCounterStart = true;
                Debug.Log(unit.unitGroup.name + " left location: " + locationName);

                MissionChatter(Portrait.SU_Commander, "su01_cmdr12", 0f, 2f, MissionVoiceMode.Normal);

                UpdateObjectiveText("su01_obj02a");


                // Player4 is given recon air support just before the recon strike on
                // L_obj1_reacon_1 that uses it.
                SetAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);

                CallAirStrike(AircraftType.Recon, "L_obj1_reacon_1", PlayerId.Player4);

                // Disabling the start location means only the first Player1 unit to leave triggers
                // the chatter, the text change and the recon call.
                DisableLocation("Player1_Start");
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (m.southWave_down.Contains(wipedGroup))
        {
            m.southWave_down.Remove(wipedGroup);
            if (m.southWave_down.Count <= 0)
            {
                m.marker_1.Destroy();
            }
        }

        if (m.southWave_up.Contains(wipedGroup))
        {
            m.southWave_up.Remove(wipedGroup);
            if (m.southWave_up.Count <= 0)
            {
                m.marker_2.Destroy();
            }
        }
        if (attackingGroups_air.Contains(wipedGroup))
        {
            attackingGroups_air.Remove(wipedGroup);
            if (attackingGroups_air.Count <= 0)
            {
                airDied = true;
            }
        }
        
        // This check runs on every wipe-out, tracked group or not. m.defeat keeps the objective
        // from succeeding after the mission is lost.
        if (m.southWave_down.Count == 0 && m.southWave_up.Count == 0 && airDied == true && m.defeat == false)
        {
            m.southComplete = true;

            SetObjectiveSuccess();

            // Victory is declared here only if the northern objective already set northComplete.
            // The m.victory test keeps the closing chatter from playing twice.
            if (m.northComplete == true && m.victory == false)
            {
                m.victory = true;
                MissionChatter(Portrait.SU_Commander, "su01_cmdr11", 0f, 2f, MissionVoiceMode.Normal);
            }

            DestroyObjective();
            
        }
    }
}
