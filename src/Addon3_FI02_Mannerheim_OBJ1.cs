/*
 * Runs the first objective of this mission: a resupply countdown, then a defense of two flanks
 * against scripted attack waves. OnStart sorts attacker groups into per-side and per-wave lists by
 * name substring. OnServerUpdate counts down the resupply phase, then checks each flank for loss.
 * Chatter endings, an enemy entering a sensor location and timer endings move the script forward:
 * the timers release attackers one group at a time and alternate sides between waves. Flank failed
 * and completed flags live on the shared mission object m, so the update, wipe-out and retargeting
 * code all read the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Objective logic whose progress is held in obj1State plus the flank flags on m; marker index 0
/// belongs to the right flank and index 1 to the left.
/// </summary>
[Serializable()]
public class Addon3_FI02_Mannerheim_OBJ1 : ObjectiveLogic
{
    //変数宣言
    private Marker[] objectiveMarkers;

    /// <summary>
    /// Shared mission instance, set in OnStart; every other handler dereferences it, so OnStart
    /// must run first.
    /// </summary>
    private Addon3_FI02_Mannerheim m;

    /// <summary>
    /// Remaining resupply time, shown as minutes and seconds and decremented once per update that
    /// passes the frame filter; 180 is displayed as 3:00.
    /// </summary>
    private int    timeForResupply = 180;
    /// <summary>
    /// Delay before the next wave starts once a wave has been fully released; the matching warning
    /// timer fires one unit later.
    /// </summary>
    private float  waitBetweenWaves = 70;
    /// <summary>
    /// Delay between releasing two groups of the same wave.
    /// </summary>
    private float  waitBetweenAttacksDuringWaves = 35;

    /// <summary>
    /// Per-wave groups for each side, filled in OnStart and drained in place through
    /// actual_RightWave and actual_LeftWave.
    /// </summary>
    private List<UnitGroup> rightSide_AttackWave_1;
    private List<UnitGroup> rightSide_AttackWave_2;
    private List<UnitGroup> rightSide_AttackWave_3;

    private List<UnitGroup> leftSide_AttackWave_1;
    private List<UnitGroup> leftSide_AttackWave_2;

    /// <summary>
    /// References to the wave list currently being released on each side, not copies, so removing a
    /// group here also empties the underlying wave list; null once a side has no waves left.
    /// </summary>
    private List<UnitGroup> actual_LeftWave;
    private List<UnitGroup> actual_RightWave;

    /// <summary>
    /// Every attacker group of each side, including all wave groups; groups are removed as they are
    /// wiped out, and empty lists drive flank completion and success.
    /// </summary>
    private List<UnitGroup> obj1LeftAttackers;
    private List<UnitGroup> obj1RightAttackers;

    /// <summary>
    /// Location the right attackers are sent to; it is overwritten with the left location when the
    /// right flank falls, and the wipe-out handler compares these strings to decide which flank a
    /// finished side counts toward.
    /// </summary>
    private string rightAttackTargetLoc = "L_obj1_attackLoc_right";

    private string leftAttackTargetLoc = "L_obj1_attackLoc_left";

    /*状態遷移を管理するパラメータ。
     * 状態：
     * 0:物資集結完了まで。
     * 1:オブジェクティブミッション開始。
     * 2:オブジェクティブ成功。
     * -1:オブジェクティブ失敗。
     */
    private int obj1State;

    //シナリオを開始調整する　。
    public override void OnStart()
    {
        // The mission singleton must be this mission's type, or the cast throws.
        m = (Addon3_FI02_Mannerheim)MonoBehaviourSingleton<Mission>.instance;

        //シナリオを開始調整する　。
        m.activeObjective = objective;

        m.lastObjectiveName = objective.objectiveLogic.GetType().ToString();

        SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player1);

        SetPlayerForUnitGroup("G_player1_Cutscene_1", PlayerId.Player1);

        // Resupply markers come first; both are replaced by Defend markers at the same indices
        // when the countdown ends.
        objectiveMarkers = new Marker[2];
        objectiveMarkers[0] = objective.AddMarker("L_obj1_resupplyArea_1", MarkerType.Normal, MarkerSize.Large);
        objectiveMarkers[1] = objective.AddMarker("L_obj1_resupplyArea_2", MarkerType.Normal, MarkerSize.Large);

        obj1LeftAttackers = new List<UnitGroup>();
        obj1RightAttackers = new List<UnitGroup>();
        rightSide_AttackWave_1 = new List<UnitGroup>();
        rightSide_AttackWave_2 = new List<UnitGroup>();
        rightSide_AttackWave_3 = new List<UnitGroup>();
        leftSide_AttackWave_1 = new List<UnitGroup>();
        leftSide_AttackWave_2 = new List<UnitGroup>();

        // Both sides begin with their first wave; NextRightWave and NextLeftWave rely on earlier
        // waves being emptied through these references.
        actual_RightWave = rightSide_AttackWave_1;
        actual_LeftWave = leftSide_AttackWave_1;

        // unitGroups の中から名前に指定文字列を含むものをリストに追加する　。

        obj1RightAttackers.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj1_RightSide")).ToList());
        // These matches are plain substring tests, so each wave group also matched the broader
        // side filter above, and each wave list is a subset of its side's attacker list.
        rightSide_AttackWave_1.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj1_RightSide_AttackWave1")).ToList());
        rightSide_AttackWave_2.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj1_RightSide_AttackWave2")).ToList());
        rightSide_AttackWave_3.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj1_RightSide_AttackWave3")).ToList());

        obj1LeftAttackers.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj1_LeftSide")).ToList());
        leftSide_AttackWave_1.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj1_LeftSide_AttackWave1")).ToList());
        leftSide_AttackWave_2.AddRange(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj1_LeftSide_AttackWave2")).ToList());

        // Later waves are given extra equipment: Rifle units whose name contains "conscript" get
        // one smoke grenade, other riflemen get two grenades, SMG units get one anti-tank grenade,
        // and other subtypes are left unchanged. On the right, groups in waves 2 and 3 are
        // affected.
        foreach (var item in obj1RightAttackers)
        {
            if (rightSide_AttackWave_2.Contains(item) || rightSide_AttackWave_3.Contains(item))
            {
                foreach (ServerUnit unit in item.units)
                {
                    switch (unit.prototype.subtype)
                    {
                        case Subtype.Rifle:
                            if (unit.name.Contains("conscript"))
                                unit.state.resources.smokeGrenade += 1;
                            else
                                unit.state.resources.grenade += 2;

                            break;
                        case Subtype.SMG:
                            unit.state.resources.grenadeAT += 1;
                            break;
                    }
                }
            }
        }

        // Same equipment rule as above, applied on the left only to groups in wave 2.
        foreach (var item in obj1LeftAttackers)
        {
            if (leftSide_AttackWave_2.Contains(item))
            {
                foreach (ServerUnit unit in item.units)
                {
                    switch (unit.prototype.subtype)
                    {
                        case Subtype.Rifle:
                            if (unit.name.Contains("conscript"))
                                unit.state.resources.smokeGrenade += 1;
                            else
                                unit.state.resources.grenade += 2;

                            break;
                        case Subtype.SMG:
                            unit.state.resources.grenadeAT += 1;
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called when the sergeant's defense-start chatter ends: reveals one right-side wave 1 group
    /// and one left-side wave 2 group and sets them patrolling at their preparation locations.
    /// </summary>
    private void PrepareObj1Attack()
    {
        GetUnitGroup("G_obj1_RightSide_AttackWave1_1").ShowUnitGroup(true);
        MoveToLocation("G_obj1_RightSide_AttackWave1_1", "L_obj1_rightAttackPrepare_1", MoveMode.EdgeWalk | MoveMode.Patrol, null);

        GetUnitGroup("G_obj1_LeftSide_AttackWave2_1").ShowUnitGroup(true);
        MoveToLocation("G_obj1_LeftSide_AttackWave2_1", "L_obj1_leftAttackPrepare_1", MoveMode.EdgeWalk | MoveMode.Patrol, null);
    }

    /// <summary>
    /// A flank counts as lost only when Player2 units are in the location and Player1 and Player3
    /// together have none there; an empty location (0 and 0) is not lost.
    /// </summary>
    private bool IsAttackSideFailed(string attackSideLocationName)
    {
        int playerUnitCount = GetPlayerUnitCount(PlayerId.Player1, attackSideLocationName);
        playerUnitCount += GetPlayerUnitCount(PlayerId.Player3, attackSideLocationName);

        int enemyUnitCount = GetPlayerUnitCount(PlayerId.Player2, attackSideLocationName);

        if (enemyUnitCount > 0 && playerUnitCount == 0)
            return true;

        return false;
        
    }

    /// <summary>
    /// Sends the left attackers to the right flank's location once the left flank is lost, unless
    /// the right flank is already failed or completed. The changed target also applies to left
    /// groups released later by the wave timers.
    /// </summary>
    private void MoveLeftAttackersToRight()
    {
        if (m.obj1RightSideFailed || m.obj1RightSideCompleted)
            return;

        leftAttackTargetLoc = rightAttackTargetLoc;
        MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr06_frontlost");

        foreach (var item in obj1LeftAttackers)
        {
            // Only groups that still have active units and whose first unit is active get the new
            // order.
            if (item.GetActiveUnitCount(true) > 0 && item.units[0].isActive)
                AttackMoveToLocation(item.name, leftAttackTargetLoc, MoveMode.Normal, null);
        }

       
    }

    /// <summary>
    /// Mirror of MoveLeftAttackersToRight for a lost right flank.
    /// </summary>
    private void MoveRightAttackersToLeft()
    {
        if (m.obj1LeftSideFailed || m.obj1LeftSideCompleted)
            return;

        rightAttackTargetLoc = leftAttackTargetLoc;
        MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr06_frontlost");

        foreach (var item in obj1RightAttackers)
        {
            if (item.GetActiveUnitCount(true) > 0 && item.units[0].isActive)
                AttackMoveToLocation(item.name, rightAttackTargetLoc, MoveMode.Normal, null);
        }
    }

    /// <summary>
    /// The objective fails when both flanks are lost, or when one is completed and the other lost;
    /// one lost flank while the other is still being fought is not yet a failure.
    /// </summary>
    private bool IsObjectiveFailed()
    {
        if (m.obj1LeftSideFailed && m.obj1RightSideFailed)
            return true;

        if (m.obj1LeftSideCompleted && m.obj1RightSideFailed)
            return true;

        if (m.obj1RightSideCompleted && m.obj1LeftSideFailed)
            return true;

        return false;
    }

    //サーバ進行状況

    public override void OnServerUpdate()
    {
        // All work happens only on server frames that are multiples of 20.
        if (m.serverFrameCount % 20 != 0)
            return;

        switch (obj1State)
        {
            case 0:
                // The text key depends on the seconds part: 130 gives 2 and 10 and the normal key,
                // while 125 gives 2 and 5 and the under-10 key.
                string text = timeForResupply % 60 >= 10 ? "addon3_fi02_obj1_timer" : "addon3_fi02_obj1_timer_under_10_sec";
                UpdateObjectiveText(text, timeForResupply / 60, timeForResupply % 60);

                // The decrement follows the display, so 0:00 is still shown once and the switch
                // happens on the next check, when the value reaches -1.
                timeForResupply--;
                //チェックポイントメッセージ　。
                if (timeForResupply == 60)
                {
                    // The sergeant line at 60 plays only if some active Player1 unit still carries
                    // at least one mine.
                    bool canPlaySergeantVoice = false;
                    foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
                    {
                        if (serverUnit.state.player != PlayerId.Player1)
                            continue;

                        if (serverUnit.state.resources.mine == 0)
                            continue;

                        canPlaySergeantVoice = true;
                        break;
                    }

                    if(canPlaySergeantVoice)
                        MissionChatter(Portrait.FIN_Sergeant, "addon3_fi02_srgnt03");
                }

                // Ends the resupply phase: state 1 starts the flank checks, and the sergeant
                // chatter's end triggers PrepareObj1Attack.
                if (timeForResupply < 0)
                {
                    UpdateObjectiveText("addon3_fi02_obj1_b");
                    obj1State = 1;
                    MissionChatter(Portrait.FIN_Sergeant, "addon3_fi02_srgnt01");
                    objectiveMarkers[0].Destroy();
                    objectiveMarkers[1].Destroy();
                    objectiveMarkers[0] = objective.AddMarker("L_obj1_defenseArea_sj5", MarkerType.Defend, MarkerSize.Large);
                    objectiveMarkers[1] = objective.AddMarker("L_obj1_defenseArea_sj1", MarkerType.Defend, MarkerSize.Large);
                }
                break;
            case 1:
                // Each flank is checked only until it first fails; the flag is not reset here.
                if (!m.obj1LeftSideFailed)
                {
                    m.obj1LeftSideFailed = IsAttackSideFailed("L_obj1_attackLoc_left");

                    if (m.obj1LeftSideFailed)
                    {
                        objectiveMarkers[1].Destroy();
                        MoveLeftAttackersToRight();
                        
                    }
                }

                if (!m.obj1RightSideFailed)
                {
                    m.obj1RightSideFailed = IsAttackSideFailed("L_obj1_attackLoc_right");

                    if (m.obj1RightSideFailed)
                    {
                        objectiveMarkers[0].Destroy();
                        MoveRightAttackersToLeft();
                    }
                }

                // Evaluated after both flank checks so that a flank lost in this same update
                // counts.
                if(IsObjectiveFailed())
                {
                    obj1State = -1;
                    SetObjectiveFailed();
                    MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr05_defeat");
                }
                break;
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Triggered by a Player2 unit entering any location whose name contains both "obj1" and
        // "Attack_Sensor". Both sensors are disabled together, and the right-side wave timer
        // starts the release chain after 10.
        if (unit.state.player == PlayerId.Player2 && locationName.Contains("Attack_Sensor") && locationName.Contains("obj1"))
        {
            MissionChatter(Portrait.FIN_Rifleman, "addon3_fi02_rifle01");
            MissionChatter(Portrait.FIN_Sergeant, "addon3_fi02_srgnt02");

            DisableLocation("L_obj1_rightAttack_Sensor");
            DisableLocation("L_obj1_leftAttack_Sensor");

            SendMinimapWarning(MinimapWarningType.Normal, "L_obj1_rightAttack_Sensor");
            SendMinimapWarning(MinimapWarningType.Normal, "L_obj1_leftAttack_Sensor");

            StartTimer("SendRightSideAttakWave", 10f);

            AddAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);
            CallAirStrike(AircraftType.Recon, "L_obj1_ReconRight", PlayerId.Player4);
        }
    }

    /// <summary>
    /// Returns false while left attackers are redirected to the right location and any of them
    /// remain; otherwise true.
    /// </summary>
    private bool IsRightMarkerCanBeDeleted()
    {
        if (leftAttackTargetLoc == "L_obj1_attackLoc_right" && obj1LeftAttackers.Count > 0)
            return false;

        return true;
    }

    //ユニットグループ全滅の際の処理

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        //obj1状態が1より大きいか0未満のときは処理しない　
        if (obj1State > 1 || obj1State < 0)
            return;

        if (obj1RightAttackers.Contains(unitGroup))
        {
            obj1RightAttackers.Remove(unitGroup);

            // Equality means reinforcements appear only when the list shrinks to exactly 4; a list
            // that starts with 4 or fewer never triggers them.
            if (obj1RightAttackers.Count == 4)
            {
                GetUnitGroup("G_player1_obj1_Reinforcement_2").ShowUnitGroup(true);
                MoveOnPath("G_player1_obj1_Reinforcement_2", "p_obj1_ReinforcementIn_RightSide", MoveMode.EdgeWalk);
            }

            // With the right attackers gone, a redirected right side (sent left) completes the
            // left flank only if the left attackers are also gone. A right side still aimed right
            // completes the right flank at once, unless left attackers were sent right and some
            // remain.
            if (obj1RightAttackers.Count <= 0)
            {
                if (rightAttackTargetLoc == "L_obj1_attackLoc_left" && obj1LeftAttackers.Count <= 0)
                {
                    objectiveMarkers[1].Destroy();
                    m.obj1LeftSideCompleted = true;
                }

                if (rightAttackTargetLoc == "L_obj1_attackLoc_right")
                {
                    if (leftAttackTargetLoc == "L_obj1_attackLoc_right")
                    {
                        if (obj1LeftAttackers.Count <= 0)
                        {
                            // Example: the left flank fell and its groups moved right; the right
                            // flank is marked complete only when both lists are empty.
                            objectiveMarkers[0].Destroy();
                            m.obj1RightSideCompleted = true;
                        }
                    }
                    else
                    {
                        objectiveMarkers[0].Destroy();
                        m.obj1RightSideCompleted = true;
                    }
                }
            }
        }else if (obj1LeftAttackers.Contains(unitGroup))
        {
            obj1LeftAttackers.Remove(unitGroup);


            // Left-side reinforcement trigger, same exact-count rule as on the right.
            if (obj1LeftAttackers.Count == 4)
            {
                GetUnitGroup("G_player1_obj1_Reinforcement_1").ShowUnitGroup(true);
                MoveOnPath("G_player1_obj1_Reinforcement_1", "p_obj1_ReinforcementIn_LeftSide", MoveMode.EdgeWalk);
            }

            // Mirror of the right-side completion logic with the roles of the flanks swapped.
            if (obj1LeftAttackers.Count <= 0)
            {
                if (leftAttackTargetLoc == "L_obj1_attackLoc_right" && obj1RightAttackers.Count <= 0)
                {
                    objectiveMarkers[0].Destroy();
                    m.obj1RightSideCompleted = true;
                }

                if (leftAttackTargetLoc == "L_obj1_attackLoc_left")
                {
                    if (rightAttackTargetLoc == "L_obj1_attackLoc_left")
                    {
                        if (obj1RightAttackers.Count <= 0)
                        {
                            objectiveMarkers[1].Destroy();
                            m.obj1LeftSideCompleted = true;
                        }
                    }
                    else
                    {
                        objectiveMarkers[1].Destroy();
                        m.obj1LeftSideCompleted = true;
                    }
                }
            }
        }

        // Success needs every attacker group on both sides wiped out, regardless of which flanks
        // were marked completed.
        if (obj1RightAttackers.Count <= 0 && obj1LeftAttackers.Count <= 0)
        {
            obj1State = 2;
            SetObjectiveSuccess();
            StartTimer("t_OBJ1CUTSCENE_FIRSTOBJECTIVEDONE", 2);
            DestroyObjective();

        }



    }

    /// <summary>
    /// Called only after the current right wave has emptied. It returns wave 2 when wave 1 is empty
    /// and wave 2 is not, returns wave 3 when waves 1 and 2 are both empty, and returns null when
    /// all three are empty or wave 1 still has groups.
    /// </summary>
    private List<UnitGroup> NextRightWave()
    {
        if (rightSide_AttackWave_1.Count <= 0 && rightSide_AttackWave_2.Count <= 0 && rightSide_AttackWave_3.Count <= 0)
            return null;

        if (rightSide_AttackWave_1.Count <= 0 && rightSide_AttackWave_2.Count <= 0)
            return rightSide_AttackWave_3;

        if (rightSide_AttackWave_1.Count <= 0)
            return rightSide_AttackWave_2;

        return null;
    }

    /// <summary>
    /// Left-side counterpart: wave 2 after wave 1 empties, otherwise null.
    /// </summary>
    private List<UnitGroup> NextLeftWave()
    {
        if (leftSide_AttackWave_1.Count <= 0 && leftSide_AttackWave_2.Count <= 0)
            return null;

        if (leftSide_AttackWave_1.Count <= 0)
            return leftSide_AttackWave_2;

        return null;
    }

    /// <summary>
    /// Each wave timer releases the front group of its side's current wave, reveals it and
    /// attack-moves it to that side's current target. If groups remain, the same side fires again
    /// after waitBetweenAttacksDuringWaves. When the wave empties, the side advances to its next
    /// wave; the turn passes to the other side if that side still has a wave, otherwise the same
    /// side continues. For example, when right wave 1 empties while left wave 1 remains, the left
    /// timer fires after 70 and its warning after 71. The chain stops when both sides are null.
    /// </summary>
    public override void OnTimerEnded(string timerName)
    {
        if (timerName == "SendRightSideAttakWave")
        {
            if (actual_RightWave[0] != null)
            {
                UnitGroup unitGruop = actual_RightWave[0];
                unitGruop.ShowUnitGroup(true);
                AttackMoveToLocation(unitGruop.name, rightAttackTargetLoc, MoveMode.EdgeWalk);

                //送り出したグループを戦闘波から削除
                actual_RightWave.Remove(unitGruop);
                if (actual_RightWave.Count <= 0)
                {

                    //次の戦闘波の取得
                    actual_RightWave = NextRightWave();

                    if (actual_LeftWave != null)
                    {
                        StartTimer("SendLeftSideAttakWave", waitBetweenWaves);
                        StartTimer("SendWarningOnTheLeft", waitBetweenWaves + 1f);
                    }
                    else if (actual_RightWave != null)
                    {
                        StartTimer("SendRightSideAttakWave", waitBetweenWaves);

                        StartTimer("SendWarningOnTheRight", waitBetweenWaves + 1f);
                    }

                    if (actual_RightWave == null)//もしactual_RightWaveがnullなら、もう戦闘波がないとDebugログに排出する
                        Debug.Log("There is no more waves on the right side.");
                }
                else
                {
                    StartTimer("SendRightSideAttakWave", waitBetweenAttacksDuringWaves);
                }
            }


        }
        else if (timerName == "SendLeftSideAttakWave")
        {
            if (actual_LeftWave[0] != null)
            {
                UnitGroup unitGroup = actual_LeftWave[0];
                unitGroup.ShowUnitGroup(true);
                // Uses the current target, so after the left flank falls new left groups head to
                // the right location.
                AttackMoveToLocation(unitGroup.name, leftAttackTargetLoc, MoveMode.EdgeWalk);

                actual_LeftWave.Remove(unitGroup);

                if (actual_LeftWave.Count <= 0)
                {
                    actual_LeftWave = NextLeftWave();

                    if (actual_RightWave != null)
                    {
                        StartTimer("SendRightSideAttakWave", waitBetweenWaves);
                        StartTimer("SendWarningOnTheRight", waitBetweenWaves + 1f);
                    }
                    else if (actual_LeftWave != null)
                    {
                        StartTimer("SendLeftSideAttakWave", waitBetweenWaves);
                        StartTimer("SendWarningOnTheLeft", waitBetweenWaves + 1f);
                    }

                    if (actual_LeftWave == null)
                        Debug.Log("There is no more waves on the left side.");
                }
                else
                {
                    StartTimer("SendLeftSideAttakWave", waitBetweenAttacksDuringWaves);
                }
            }



        }
        else if (timerName == "SendWarningOnTheRight")
        {
            SendMinimapWarning(MinimapWarningType.Normal, "L_obj1_rightAttackPrepare_1");

            AddAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);
            CallAirStrike(AircraftType.Recon, "L_obj1_ReconRight", PlayerId.Player4);

        }
        else if (timerName == "SendWarningOnTheLeft")
        {
            SendMinimapWarning(MinimapWarningType.Normal, "L_obj1_leftAttackPrepare_1");

            AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
            CallAirStrike(AircraftType.Recon, "L_obj1_ReconLeft", PlayerId.Player3);
        }
    }

    public override void OnChatterEnded()
    {
        // The code of the chatter line that just ended decides the next step.
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (chatterCode == "addon3_fi02_srgnt01")
        {
            PrepareObj1Attack();
        }
        else if (chatterCode == "addon3_fi02_srgnt02")
        {
            UpdateObjectiveText("addon3_fi02_obj1_c");
        }
        else if (chatterCode == "addon3_fi02_cmdr05_defeat")
        {
            // Defeat is applied only after the commander's defeat line has finished playing.
            Defeat();
            DestroyObjective();

        }
    }

    /// <summary>
    /// In the resupply phase a skip sets the countdown to 10, so the phase ends after 11 more
    /// checks. In the defense phase it disables both reinforcement sensors, then reveals and wipes
    /// every remaining attacker group on both sides.
    /// </summary>
    public override void OnSkipObjective()
    {
        switch (obj1State)
        {
            case 0:
                timeForResupply = 10;
                break;

            case 1:
                DisableLocation("L_obj1_left_reinforcementSensor");
                DisableLocation("L_obj1_right_reinforcementSensor");

                foreach (UnitGroup unitGroup in obj1RightAttackers)
                {
                    //スキップ用でユニットグループを表示するようにする　
                    ShowUnitGroup(unitGroup, true);
                    MissionHelper.WipeUnits(unitGroup.units);
                }

                foreach (UnitGroup unitGroup in obj1LeftAttackers)
                {
                    ShowUnitGroup(unitGroup, true);
                    MissionHelper.WipeUnits(unitGroup.units);
                }

                break;
        }
    }
}
