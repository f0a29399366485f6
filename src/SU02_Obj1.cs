/*
 * Runs SU02's first objective: wiping out the German positions on the left and right fronts. It
 * sorts enemy groups by name into a left list and a right list, each split into two sub-lists that
 * each own one attack marker. A marker is removed when its sub-list is empty. When one front falls
 * first the commander comments, and when both are gone the objective succeeds and queues three
 * chatters. The end of the sergeant's line starts SU02_Obj2 and closes this objective. Meanwhile
 * it keeps the right camp walker cycling, makes patrols retreat on contact and, when a front is
 * first engaged, merges its patrols into that front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class SU02_Obj1 : ObjectiveLogic
{
    private Marker obj1_leftMarker_1;
    private Marker obj1_leftMarker_2;

    private Marker obj1_rightMarker_1;
    private Marker obj1_rightMarker_2;

    private ServerUnit rightCampWalker;
    /// <summary>
    /// -1 means the walker is idle. 0 and up counts 20-frame ticks since it reached L_walkerTarget.
    /// </summary>
    private int rightCampWalkerTimer = -1;

    private List<UnitGroup> leftFront;
    private List<UnitGroup> rightFront;

    /// <summary>
    /// Sub-lists of the fronts, one per marker. A front group matching neither substring counts
    /// toward clearing its front but belongs to no marker.
    /// </summary>
    private List<UnitGroup> left_1;
    private List<UnitGroup> left_2;
    private List<UnitGroup> right_1;
    private List<UnitGroup> right_2;

    private SU02 m;
    private bool leftFrontTriggered;
    private bool rightFrontTriggered;

    public override void OnStart()
    {
        obj1_rightMarker_1 = objective.AddMarker("L_obj1_RightFront_1", MarkerType.Attack, MarkerSize.Large);
        obj1_rightMarker_2 = objective.AddMarker("L_obj1_RightFront_2", MarkerType.Attack, MarkerSize.Large);

        obj1_leftMarker_1 = objective.AddMarker("L_obj1_LeftFront_1", MarkerType.Attack, MarkerSize.Large);
        obj1_leftMarker_2 = objective.AddMarker("L_obj1_LeftFront_2", MarkerType.Attack, MarkerSize.Large);

        leftFront = new List<UnitGroup>();
        rightFront = new List<UnitGroup>();

        left_1 = new List<UnitGroup>();
        left_2 = new List<UnitGroup>();
        right_1 = new List<UnitGroup>();
        right_2 = new List<UnitGroup>();

        m = (SU02)Mission.instance;
        // After 60, the formation popup appears unless SU02 has seen a formation used by then.
        StartTimer("formation", 60f);

        foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
        {
            if (group.name.Contains("obj1_left"))
            {
                leftFront.Add(group);
                if (group.name.Contains("left_1"))
                {
                    left_1.Add(group);
                }
                if (group.name.Contains("left_2"))
                {
                    left_2.Add(group);
                }
            }

            if (group.name.Contains("obj1_right"))
            {
                rightFront.Add(group);
                if (group.name.Contains("right_1"))
                {
                    right_1.Add(group);
                }
                if (group.name.Contains("right_2"))
                {
                    right_2.Add(group);
                }
            }
        }

        rightCampWalker = GetUnitGroup("G_obj1_patrol_right_1").GetUnitByName("GE_rifle_walker");

        AttackMoveOnPath("G_obj1_patrol_left_1", "P_leftCamp_1", MoveMode.Patrol);
        AttackMoveOnPath("G_obj1_patrol_left_2", "P_leftCamp_2", MoveMode.Patrol);
        // WalkerStoppedMoving runs when this patrol command ends, which starts the walker's loop
        // through L_walkerTarget.
        AttackMoveOnPath(rightCampWalker, "P_rightCamp_1", MoveMode.Patrol, new UnitCommand.UnitCommandDelegate(WalkerStoppedMoving));

        // The towing tip is shown only to players whose selected general is Support.
        if (MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral() == GeneralType.Support)
        {
            MissionHelper.instance.StartTutorial(TutorialType.TowingMidcore, false, 15f);
        }
    }

    public override void OnTimerEnded(string name)
    {
        if (name == "formation" && !m.formationUsed)
        {
            MissionHelper.instance.StartTutorialPopup("FormationMidcore", "su02_formation");
        }
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (rightCampWalkerTimer >= 0)
            {
                rightCampWalkerTimer += 1;

                // Trace: ticks 1 to 20 after the walker stops, it waits at L_walkerTarget, and on
                // tick 20 it resumes the patrol and the timer returns to -1.
                if (rightCampWalkerTimer == 20)
                {
                    // The null test skips the re-issue if the walker unit is not set.
                    if (rightCampWalker != null)
                    {
                        AttackMoveOnPath(rightCampWalker, "P_rightCamp_1", MoveMode.Patrol, new UnitCommand.UnitCommandDelegate(WalkerStoppedMoving));
                    }

                    rightCampWalkerTimer = -1;
                }
            }
        }        
    }

    private void WalkerStoppedMoving(ServerUnit unit, UnitCommand cmd)
    {
        MoveToLocation(unit, "L_walkerTarget", MoveMode.Patrol);
        // Starts the wait counter that OnServerUpdate advances.
        rightCampWalkerTimer = 0;
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // A roaming patrol that gets into combat falls back at once.
        if (unit.unitGroup && unit.unitGroup == m.Patrol1)
        {
            m.Patrol1.Retreat();
        }
        if (unit.unitGroup && unit.unitGroup == m.Patrol2)
        {
            m.Patrol2.Retreat();
        }
        if (unit.unitGroup && unit.unitGroup == m.Patrol3)
        {
            m.Patrol3.Retreat();
        }

        // On the first combat by any left-front group, both left patrols stop and are merged into
        // G_obj1_left_1_other and G_obj1_left_2. Those names put them in leftFront, so they count
        // toward clearing the front.
        if (!leftFrontTriggered && unit.unitGroup && leftFront.Contains(unit.unitGroup))
        {
            leftFrontTriggered = true;
            foreach (ServerUnit item in GetUnitGroup("G_obj1_patrol_left_1").units)
            {
                StopUnit(item);
            }
            m.MoveUnitsToAnotherGroup("G_obj1_patrol_left_1", "G_obj1_left_1_other");
            foreach (ServerUnit item in GetUnitGroup("G_obj1_patrol_left_2").units)
            {
                StopUnit(item);
            }
            m.MoveUnitsToAnotherGroup("G_obj1_patrol_left_2", "G_obj1_left_2");
        }

        // Same for the right: the patrol joins G_obj1_right_2_others, which the name scan placed
        // in rightFront and right_2.
        if (!rightFrontTriggered && unit.unitGroup && rightFront.Contains(unit.unitGroup))
        {
            rightFrontTriggered = true;
            foreach (ServerUnit item in GetUnitGroup("G_obj1_patrol_right_1").units)
            {
                StopUnit(item);
            }
            m.MoveUnitsToAnotherGroup("G_obj1_patrol_right_1", "G_obj1_right_2_others");
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (leftFront.Contains(unitGroup))
        {
            leftFront.Remove(unitGroup);

            if (left_1.Contains(unitGroup))
            {
                left_1.Remove(unitGroup);
                if (left_1.Count <= 0)
                {
                    obj1_leftMarker_1.Destroy();
                }
            }
            if (left_2.Contains(unitGroup))
            {
                left_2.Remove(unitGroup);

                if (left_2.Count <= 0)
                {
                    obj1_leftMarker_2.Destroy();
                }
            }

            // The first front to fall only gets the su02_cmdr04 comment. Whichever front falls
            // second brings success and queues the three closing chatters.
            if (leftFront.Count <= 0)
            {
                DisableLocation("L_tutorial_FrontLineCombat_1");
                if (rightFront.Count > 0)
                {
                    MissionChatter(Portrait.SU_Commander, "su02_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
                }
                else
                {
                    SetObjectiveSuccess();
                    MissionChatter(Portrait.SU_Commander, "su02_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
                    MissionChatter(Portrait.SU_Rifleman, "su02_soldier01", 0f, 2f, MissionVoiceMode.Normal);
                    MissionChatter(Portrait.SU_Sergeant, "su02_srgnt01", 0f, 2f, MissionVoiceMode.Normal);
                }
            }
        }

        if (rightFront.Contains(unitGroup))
        {
            rightFront.Remove(unitGroup);

            if (right_1.Contains(unitGroup))
            {
                right_1.Remove(unitGroup);
                if (right_1.Count <= 0)
                {
                    obj1_rightMarker_1.Destroy();
                }
            }
            if (right_2.Contains(unitGroup))
            {
                right_2.Remove(unitGroup);

                if (right_2.Count <= 0)
                {
                    obj1_rightMarker_2.Destroy();
                }
            }
            // Mirror of the left-side branch, with the two fronts swapped.
            if (rightFront.Count == 0)
            {
                DisableLocation("L_tutorial_FrontLineCombat_2");
                if (leftFront.Count > 0)
                {
                    MissionChatter(Portrait.SU_Commander, "su02_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
                }
                else
                {
                    SetObjectiveSuccess();
                    MissionChatter(Portrait.SU_Commander, "su02_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
                    MissionChatter(Portrait.SU_Rifleman, "su02_soldier01", 0f, 2f, MissionVoiceMode.Normal);
                    MissionChatter(Portrait.SU_Sergeant, "su02_srgnt01", 0f, 2f, MissionVoiceMode.Normal);
                }
            }
        }
    }

    public override void OnChatterEnded()
    {
        string chatter = MissionHelper.instance.lastChatter.chatterCode;

        if (chatter == "su02_srgnt01")
        {
            CreateObjective<SU02_Obj2>("su02_obj02");
            // Once the objective is over, the temple group and all three patrols are set to the
            // Coward surrender level.
            GetUnitGroup("G_obj1_surrenderTemple").surrenderCourage = UnitGroup.CourageLevel.Coward;
            m.Patrol1.surrenderCourage = UnitGroup.CourageLevel.Coward;
            m.Patrol2.surrenderCourage = UnitGroup.CourageLevel.Coward;
            m.Patrol3.surrenderCourage = UnitGroup.CourageLevel.Coward;
            // This objective is destroyed only after SU02_Obj2 has been created, so the handover
            // happens in the same call.
            DestroyObjective();
        }

        if (chatter == "su02_soldier01")
        {
            // Plays after the rifleman's line, before the sergeant's line ends and starts the next
            // objective.
            SendMinimapWarning(MinimapWarningType.Normal, "L_horizonWarning");
        }
    }

    public override void OnSkipObjective()
    {
        // Skipping sets hp to 0 on every unit still listed in either front.
        foreach (var leftGroup in leftFront)
        {
            foreach (var unit in leftGroup.units)
            {
                unit.state.hp = 0f;
            }
        }

        foreach (var rightGroup in rightFront)
        {
            foreach (var unit in rightGroup.units)
            {
                unit.state.hp = 0f;
            }
        }
    }
}
