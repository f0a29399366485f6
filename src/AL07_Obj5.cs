/*
 * Runs the castle assault objective. OnStart reveals allied reinforcements and castle defenders,
 * moves the reinforcements in and sets two patrols going. The first combat with the castle
 * garrison turns several enemy groups into freelancers, reveals a relief force and starts a
 * countdown. OnServerUpdate then sends relief units out one at a time. Success needs both the
 * garrison and the relief group wiped, in either order, and the end of the "al07_cmdr10" chatter
 * calls RatingsAndVictory.
 */
using System;
using UnityEngine;

[Serializable]
public class AL07_Obj5 : ObjectiveLogic
{
    /// <summary>
    /// Keeps the first-combat setup in OnUnitGotInCombat from running more than once.
    /// </summary>
    private bool groupStateChanged;
    private bool timerStarted;
    /// <summary>
    /// Index of the next relief unit to send; cases 0 to 8 each move one named unit, and higher
    /// values match nothing.
    /// </summary>
    private int enemyCounter;
    /// <summary>
    /// Set when the garrison is wiped and cleared again when success fires, so the success block
    /// runs only once.
    /// </summary>
    private bool castleSecured;
    private bool reinfDefeated;
    AL07 m;

    /// <summary>
    /// Starts as an attack marker in OnStart and is replaced by a defend marker on the same
    /// location when the garrison falls.
    /// </summary>
    private Marker markerObj5 = new Marker();
    /// <summary>
    /// Counts down by one on every 20th server frame while timerStarted is set, going from 180 down
    /// to -1.
    /// </summary>
    private int timer = 180;


    public override void OnStart()
    {
        markerObj5 = objective.AddMarker("L_Obj5", MarkerType.Attack, MarkerSize.Large);
        //set higher limits for some levels
        IncreaseLevelLimits();

        //show reinforcements
        ShowUnitGroup("G_p1_Reinf3");
        ShowUnitGroup("G_p2_Def5");
        ShowUnitGroup("G_p2_FreeDef5_2");
        ShowUnitGroup("G_p2_FreeDef5_3");
        ShowUnitGroup("G_p2_FreeDef5_4");

        AttackMoveToLocation("G_p1_Reinf3", "L_reinf3_Arrived", MoveMode.EdgeWalk);

        AttackMoveOnPath("G_p2_Def5_Patrol_1", "P_Def5_PatrolPath_1", MoveMode.Patrol);
        AttackMoveOnPath("G_p2_Def5_Patrol_2", "P_Def5_PatrolPath_2", MoveMode.Patrol);

        m = (AL07)Mission.instance;
    }

    public override void OnServerUpdate()
    {
        // The relief countdown only runs while timerStarted is set, so it starts when combat begins.
        if (timerStarted && m.serverFrameCount % 20 == 0)
        {
            // A unit is sent whenever timer is a multiple of 20: at 180, 160 and so on down to 0.
            // That gives 10 sends, so cases 0 to 8 each move one unit and the tenth falls to
            // default.
            if (timer % 20 == 0)
            {
                switch (enemyCounter)
                {
                    case 0:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_Tiger-II"), "L_Relieve01", MoveMode.EdgeWalk);
                        SendMinimapWarning(MinimapWarningType.Normal, "L_Relieve01");
                        break;
                    case 1:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_Panther-D"), "L_Relieve02", MoveMode.EdgeWalk);
                        break;
                    case 2:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_Panther-D (1)"), "L_Relieve03", MoveMode.EdgeWalk);
                        SendMinimapWarning(MinimapWarningType.Normal, "L_Relieve01");
                        break;
                    case 3:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_JagdPanzer-IV"), "L_Relieve04", MoveMode.EdgeWalk);
                        break;
                    case 4:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_JagdPanzer-IV (1)"), "L_Relieve05", MoveMode.EdgeWalk);
                        SendMinimapWarning(MinimapWarningType.Normal, "L_Relieve01");
                        break;
                    case 5:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_Wespe_SPG"), "L_Relieve06", MoveMode.EdgeWalk);
                        break;
                    case 6:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_Wespe_SPG (1)"), "L_Relieve07", MoveMode.EdgeWalk);
                        SendMinimapWarning(MinimapWarningType.Normal, "L_Relieve01");
                        break;
                    case 7:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_Elefant"), "L_Relieve08", MoveMode.EdgeWalk);
                        break;
                    case 8:
                        MoveToLocation(GetUnitGroup("G_p2_ReliveForcesStandby").GetUnitByName("GE_Tiger"), "L_Relieve09", MoveMode.EdgeWalk);
                        SendMinimapWarning(MinimapWarningType.Normal, "L_Relieve01");
                        break;
                    default:
                        break;
                }
                enemyCounter++;
            }

            timer--;
            // Stopping at -1 rather than 0 lets the tick where timer is 0 still send a unit.
            if (timer == -1)
            {
                timerStarted = false;
            }
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (!groupStateChanged && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def5")
        {
            groupStateChanged = true;
            // On first contact these three groups become freelancers, the relief force is revealed
            // and the countdown begins.
            GetUnitGroup("G_p2_FreeDef5_4").type = UnitGroup.UnitGroupType.Freelancer;
            GetUnitGroup("G_p2_FreeDef5_4Reinf").type = UnitGroup.UnitGroupType.Freelancer;
            GetUnitGroup("G_p2_FreeDef5_1").type = UnitGroup.UnitGroupType.Freelancer;

            ShowUnitGroup("G_p2_ReliveForcesStandby");
            timerStarted = true;

            ShowUnitGroup("G_p3_AlliedScout");
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (wipedGroup.name == "G_p2_Def5")
        {
            markerObj5.Destroy();
            // The attack marker is swapped for a defend marker on L_Obj5.
            markerObj5 = objective.AddMarker("L_Obj5", MarkerType.Defend, MarkerSize.Large);
            MissionChatter(Portrait.US_Commander, "cmd_generic02", 0, 2, MissionVoiceMode.Normal);
            if (!reinfDefeated)
            {
                // The extra chatter plays only while the relief group still stands.
                MissionChatter(Portrait.US_Commander, "cmd_generic19", 0, 2, MissionVoiceMode.Normal);
            }
            GetUnitGroup("G_p2_ReliveForcesStandby").type = UnitGroup.UnitGroupType.Freelancer;

            castleSecured = true;
            // If the countdown is still running, the whole relief group is sent to L_Retaliate and
            // the countdown stops, so no more units are sent out one by one.
            if (timerStarted)
            {
                AttackMoveToLocation("G_p2_ReliveForcesStandby", "L_Retaliate");
                DisableLocation("L_Relieve09");
                timerStarted = false;
            }
        }

        if (wipedGroup.name == "G_p2_ReliveForcesStandby")
        {
            reinfDefeated = true;
        }

        // The two conditions can be met in either order, so success is checked on every wipe-out.
        // It fires only once.
        if (castleSecured && reinfDefeated)
        {
            // Clearing castleSecured makes sure the success block cannot run on a later wipe-out.
            castleSecured = false;
            markerObj5.Destroy();
            SetObjectiveSuccess();
            MissionChatter(Portrait.US_Commander, "al07_cmdr10", 0, 2, MissionVoiceMode.Normal);
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        //messge and reinf
        if (locationName == "L_reinf3_Arrived" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf3")
        {
            MissionChatter(Portrait.US_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinf3_Arrived");
            SetPlayerForUnitGroup("G_p1_Reinf3", PlayerId.Player1);
            DisableLocation("L_reinf3_Arrived");
        }

        // When the Tiger, the last unit the countdown sends, reaches its location, the whole
        // relief group attacks L_Retaliate.
        if (locationName == "L_Relieve09" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_ReliveForcesStandby" && unit.name == "GE_Tiger")
        {
            AttackMoveToLocation("G_p2_ReliveForcesStandby", "L_Retaliate");
        }
    }

    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al07_cmdr10")
        {
            // "al07_cmdr10" is queued only by the success block, so victory follows that line.
            DestroyObjective();
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
