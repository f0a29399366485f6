/*
 * Runs the per-tick server logic for one unit. It handles flag and zeppelin capture by counting
 * eligible units within captureRange per team and per player, and reports the results to
 * MissionHelper, skirmish AIs and game events. It also drives computer-side behaviours: heavy-gun
 * deploy management, naval escort missions, hidden reserve cave unloading, breakdown recovery,
 * elite tank facing and smoke, and unloading crew from a vehicle that can no longer continue. Most
 * timers drop by 0.05 per call, so each Update method expects one call per 20-per-second tick.
 * Several fields link methods across ticks: CheckBreakdown fills isBrokenDown and
 * storedCommandBeforeBreakdown, which ManageIntegrityProblems, OnFixedBreakdown and
 * UnloadAndContinueCommand later read.
 */
using Kite;
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ServerUnit
{
    #region AI
    /// <summary>
    /// Capture progress is kept in state.captureState between 0 and 1. While the current owner's
    /// team (or a neutral point) has the majority, it climbs by captureSpeed each tick. While an
    /// opposing majority holds the point, it falls by captureSpeed until it drops below zero, and
    /// then ownership passes to the best player.
    /// </summary>
    private void UpdateCapture()
    {
        // Game modes without capture exit before UpdatePrestige, so prestige is only updated where
        // capture applies.
        if (!IsCaptureableInCurrentGameMode())
        {
            return;
        }

        UpdatePrestige();

        // 1. 영역 내 유닛들의 상태를 체크해서 유닛그룹 별 가중치, 플레이어 별 가중치, 팀별 가중치를 가져온다.
        Dictionary<UnitGroup, int> unitGroupWeights = new Dictionary<UnitGroup, int>();
        // There is one slot for each of teams A and B and eight player slots; the guards below
        // skip any unit whose team or player index would fall outside these arrays.
        int[] teamWeights = new int[2];
        int[] playerWeights = new int[8];
        // Squared range is compared with squared distances, so no square root is taken per unit.
        float captureRangeSqr = Utils.Sqr(DamageSystemPrototype.instance.captureRange);

        for (int i = 0, iEnd = proximity.proximityUnits.Count; i < iEnd; ++i)
        {
            ServerUnit unit = proximity.proximityUnits[i];

            // Only units without an owner are counted.
            if (unit.HasOwner()) continue;
            // A unit passes this filter if it is infantry (abandoned or not) or a ground vehicle
            // that is not abandoned; every other type is skipped.
            if (!unit.IsGroundVehicle() || unit.IsAbandoned()) {
                if (unit.prototype.type != UnitType.Infantry) continue;
            }
            if (unit.isDead || unit.state.isSuffering || unit.IsPassive()) continue;

            // Casting to Vec2 drops height, so the range test is on the horizontal plane only.
            float distanceSqr = ((Vec2)ServerPosition - (Vec2)unit.ServerPosition).sqrMagnitude;

            //neutral flag will be inside all of infantry or ground vehicle unit
            if (distanceSqr < captureRangeSqr)
            {
                // Each eligible unit in range adds one to its player's count, its team's count
                // and, if it has one, its group's count.
                if ((int)unit.state.player < 8) playerWeights[(int)unit.state.player]++;
                if ((int)unit.team < teamWeights.Length) teamWeights[(int)unit.team]++;
                if (unit.unitGroup != null)
                {
                    // The first unit of a group inserts the group with count 1; later units of the
                    // same group increment it.
                    if (unitGroupWeights.ContainsKey(unit.unitGroup))
                    {
                        unitGroupWeights[unit.unitGroup]++;
                    } else
                    {
                        unitGroupWeights.Add(unit.unitGroup, 1);
                    }
                }
            }
        }

        // 2. 가중치들을 계산 후 캡쳐

        // 2.1. 적과 아군이 동일한 숫자의 유닛이 있으면 스킵
        if (teamWeights[(int)TeamId.A] == teamWeights[(int)TeamId.B])
        {
            // Equal counts, including zero on both sides when nobody is in range, leave
            // captureState and ownership unchanged for this tick.
            return;
        }

        // The majority wins outright: for example, 3 units of A against 2 of B gives A.
        TeamId newTeam = (teamWeights[(int)TeamId.A] > teamWeights[(int)TeamId.B]) ? TeamId.A : TeamId.B;

        // 2.2 가장 많은 플레이어 서칭
        int bestPlayer = -1;

        // This picks the existing player with the highest count, and ties keep the lower index.
        // For counts [0, 2, 2, ...] it returns 1. If every existing player has zero, the first
        // existing player is kept.
        for (int i = 0, iEnd = playerWeights.Length; i < iEnd; ++i)
        {
            Player currentPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer((PlayerId)i);
            if(currentPlayer == null)
            {
                continue;
            }

            if (bestPlayer == -1 || playerWeights[i] > playerWeights[bestPlayer])
            {
                bestPlayer = i;
            }
        }

        // 2.5. 팀 값 변경이 없으면 스킵
        bool firstCaptureOrOpposing = (newTeam != team || state.fromCaptureState == (float)UnitState.CAPTURE_BEFORE_STATE.NONE);
        // firstCaptureOrOpposing is true when the majority differs from the current team or the
        // point still holds the NONE marker. wasNeutralBefore is read before any change in this
        // tick, so the finished notification below reports the state the point had at the start.
        bool wasNeutralBefore = state.fromCaptureState.Equals((float)UnitState.CAPTURE_BEFORE_STATE.NONE);

        // A supply depot skips gradual progress: an opposing majority sets it straight to fully
        // captured and hands it to the best player.
        if (IsInfantrySupplyDepot())
        {
            if (newTeam != team)
            {
                state.captureState = 1; //SET TO CAPTURE IMMEDIATELY
                state.player = (PlayerId)bestPlayer;
            }
        }
        else if (firstCaptureOrOpposing && state.captureState >= 0)
        {
            //eliminate captureState
            TeamId oldTeam = team;
            // Events and AI notifications fire only on the first decrement from a fully held
            // point, because captureState is below 1 after this subtraction.
            if (state.captureState == 1)
            {
                if (Multiplayer.instance.IsMultiplayerGame)
                    MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureEvent(this, team));
                NotifySkirmishAIsOnCaptureStarted(unitGroupWeights, bestPlayer, false);
            }
            
            // With captureSpeed 0.25, a held point goes 1 → 0.75 → 0.5 → 0.25 → 0 → -0.25. Only
            // that fifth step crosses below zero and triggers the handover, because 0 still passes
            // the >= 0 guard.
            state.captureState -= DamageSystemPrototype.instance.captureSpeed;

            if (state.captureState < 0)
            {
                // Both values reset to 0, so the point is neutralised and is no longer marked as
                // NONE; ownership moves to bestPlayer.
                state.captureState = 0;
                state.fromCaptureState = 0; //set fromCaptureState to 0;

                state.player = (PlayerId)bestPlayer;

                // oldTeam was saved before state.player changed, so the defeat check runs against
                // the team that just lost the point.
                if (MonoBehaviourSingleton<MissionHelper>.instance.isMultiPlayerGame)
                {
                    MonoBehaviourSingleton<MissionHelper>.instance.CheckTeamDefeat(oldTeam);
                }

                MonoBehaviourSingleton<MissionHelper>.instance.OnCaptureFlag(this);
            }
        }
        else if (state.captureState < 1)
        {
            // The start notification with wasNeutral = true is sent only while captureState still
            // equals the NONE marker value.
            if(state.captureState.Equals((float)UnitState.CAPTURE_BEFORE_STATE.NONE))
            {
                NotifySkirmishAIsOnCaptureStarted(unitGroupWeights, bestPlayer, true);
            }

            // With captureSpeed 0.25, progress goes 0 → 0.25 → 0.5 → 0.75 → 1, so capture
            // completes on the fourth tick and is clamped to exactly 1.
            state.captureState += DamageSystemPrototype.instance.captureSpeed;

            if (state.captureState >= 1)
            {
                state.captureState = 1;

                MonoBehaviourSingleton<MissionHelper>.instance.OnCaptureFlag(this);

                // fromCaptureState is set to 1 only after the AIs are notified, and only for a
                // point taken from neutral; that makes firstCaptureOrOpposing false for later
                // ticks under the same team.
                NotifySkirmishAIsOnCaptureFinished(unitGroupWeights, bestPlayer, wasNeutralBefore);

                if(wasNeutralBefore)
                {
                    state.fromCaptureState = 1; //only from neutral state, set 1
                }
            }
        }
    }

    /// <summary>
    /// Steers a unit flying a naval mission. The direction points from navalTargetPos toward the
    /// carrier once the mission is completed, and toward the target before that. The attack point
    /// is the target position plus navalTargetOffset rotated by the target's yaw.
    /// </summary>
    private void UpdateNavalUnit()
    {
        if(!state.useNavalTarget) return;

        // A dead target ends the mission first, and the carrier/target check below still runs
        // afterwards in the same call.
        if(this.navalTargetUnit != null && this.navalTargetUnit.isDead) EndNavalMission(carrier, false);

        if(this.carrier == null || this.navalTargetUnit == null || this.state.isReturningToCarrier)
        {
            this.state.useNavalTarget = false;
            return;
        }
            
        var navalTargetDir = new Vector3();
        if (Utils.HasFlag(currentCommand.flags2, CommandFlags2.MissionCompleted))
        {
            navalTargetDir = carrier.ServerPosition - state.navalTargetPos;
        }
        else
        {
            navalTargetDir = navalTargetUnit.ServerPosition - state.navalTargetPos;
        }

        state.navalTargetDir = navalTargetDir.normalized;

        // Rotating the offset around the vertical axis by the target's yaw keeps the attack point
        // fixed relative to the target's heading.
        state.navalAttackPos = navalTargetUnit.ServerPosition + Quaternion.AngleAxis(navalTargetUnit.ServerYaw.degrees, Vector3.up) * navalTargetOffset;

        // For this aircraft type, nothing more happens while the primary gunner has a valid
        // target. Otherwise, once the predicted escort point is more than strikeApproachRange from
        // navalTargetPos, a fighter is sent out and the mission ends with true.
        if (aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT)
        {   //when supporting through external support group & owner, we have to check below codes
            if (primaryGunner != null && primaryGunner.CurrentCommand.HasValidTarget())
                return;
            
            float strikeEscortRangeSqr = Utils.Sqr(this.prototype.strikeApproachRange);
            Vec2 escortWingmanPos = CalculateEscortPos(navalTargetUnit, navalTargetOffset);
            if ((escortWingmanPos - state.navalTargetPos).sqrMagnitude > strikeEscortRangeSqr)
            {
                SendOutNavalFighter(navalTargetUnit, state.navalAttackPos, navalTargetOffset, this.currentCommand.intParam2, this.prototype.sight);
                EndNavalMission(carrier, true);
            }
        }
    }

    /// <summary>
    /// The lead margin is the inverse of the first driver's moveSpeed scaled by KPH_TO_MPS. The
    /// prediction is offset by the escort offset rotated to the target's yaw. A moveSpeed of 0
    /// gives a float infinity rather than an exception.
    /// </summary>
    Vec2 CalculateEscortPos(ServerUnit targetUnit, Vec2 offset)
    {
        float margin = 1f / this.prototype.drivers[0].Properties.moveSpeed * DriverProperties.KPH_TO_MPS;
        return Gunner.GetPredictedTargetPosition(targetUnit, ServerPosition, margin) + Vec2.Rotate(offset, (targetUnit.ServerYaw.degrees));
    }

    /// <summary>
    /// Each link from gunner to command to target is null-checked, so this is true only for a
    /// banzai-type primary gunner whose command has a target unit.
    /// </summary>
    internal bool IsBanzaiCharge()
    {
        return primaryGunner != null && primaryGunner.weaponInfo.gunnerType == GunnerType.BanzaiCharge && primaryGunner.CurrentCommand != null && primaryGunner.CurrentCommand.Command != null && primaryGunner.CurrentCommand.Command.targetUnit != null;
    }

    //UnitGroup와는 별개로, 중화기를 들고있고, 중화기 디플로이 상태인 유닛에 대한 AI를 개별적으로 처리합니다. 
    //여러 가지 행동을 수행합니다. ex) 배치 상태로 계속 유휴 상태로 있다면 다시 중화기를 언디플로이 상태로 전환합니다.
    void UpdateHeavyGunnerAI()
    {
        // This only applies to infantry that carries a deployer weapon and has a nonzero heavyGun
        // resource.
        if(!IsInfantry())
            return;

        var deployer = TryGetDeployerWeapon();
        if(deployer == null)
           return;

        if (state.resources.heavyGun == 0)
           return;

        var nakedUnit = deployer.deployerInfantryUnit;
        var deployedUnit = deployer.deployedUnit;

        // The gun counts as set up when this unit's owner is the deployer's deployed unit, whether
        // it is waiting or firing.
        var isOwnerUnitDeployed = ownerUnit != null && ownerUnit == deployedUnit; //waiting or attacking

        // While the gun is packed, the group is in combat and the gunner has no shoot target, the
        // carrier attack-moves toward the group's hostile centre. The command-type check stops the
        // same command from being issued again every tick.
        if (!isOwnerUnitDeployed && nakedUnit.unitGroup != null && nakedUnit.unitGroup.isGroupInCombat && !deployer.gunner.CurrentCommand.HasValidShootTarget())
        {     
            if(nakedUnit.currentCommand.commandType != UnitCommandType.AttackMoveToPoint) //NO CONTINUOUS ISSUE
            {
                var cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
                cmd.targetPoint = nakedUnit.unitGroup.GetHostileCenterPosition();
                nakedUnit.ExecuteCommand(cmd);
            }
        }

        //무장을 풀고 자신이 가만히 있어는 상태라면 undeploy 하고 같이 움직임
        if (isOwnerUnitDeployed && ownerUnit.unitGroup != null && ownerUnit.unitGroup.IsCurrentCommandMoveType() && deployedUnit != null && !deployedUnit.state.isBusy)
        {
            // When the group is issuing a move, an idle deployed gun is packed up and the state is
            // recorded. A later call finds the deployed unit gone or no longer busy and puts the
            // carrier back on the group's current command.
            deployedUnit.ExecuteCommand(new UnitCommand(UnitCommandType.UndeployHeavyGun));
            heavyGunnerAIState = HeavyGunnerAIState.PreparingForGroupMove;
        }
        else if(heavyGunnerAIState == HeavyGunnerAIState.PreparingForGroupMove && (deployedUnit == null || !deployedUnit.state.isBusy) && nakedUnit != null)
        {
            nakedUnit.unitGroup.ExecuteCurrentCommandOnNewUnit(nakedUnit); //이동합니다.
            heavyGunnerAIState = HeavyGunnerAIState.None;
        }

        //전투상태에서 중화기가 일정 시간 유효한 타겟이 없으면, 중화기를 해제한 후 다시 배치합니다. 적 부대가 근처에 조금 오면 다시 사격을 시작하는 현상을 방지합니다.
        if (isOwnerUnitDeployed && ownerUnit.unitGroup != null && ownerUnit.unitGroup.isGroupInCombat && !deployer.gunner.CurrentCommand.HasValidShootTarget() && !deployedUnit.state.isBusy)
        {
            // The idle time grows by 0.05 per call, so a threshold of 3 is reached after 60 idle
            // calls.
            heavyMGDeployedIdleTime += 0.05f;

            if (heavyMGDeployedIdleTime >= DamageSystemPrototype.instance.heavyMGDeployedIdleTimeTreshold)
            {
                heavyMGDeployedIdleTime = 0f;

                deployedUnit.ExecuteCommand(new UnitCommand(UnitCommandType.UndeployHeavyGun));
            }
        }
        else
        {   //하나라도 타겟 또는 사격 중이면 중화기 유닛의 배치해제 시간을 초기화합니다.
            // Any target, any shooting, or a busy deployed unit clears the idle time, so only
            // continuous idling leads to undeployment.
            heavyMGDeployedIdleTime = 0f;
        }
    }

    /// <summary>
    /// Nothing is computed when there are no skirmish AIs. Otherwise the best capturing group is
    /// found once and sent to every AI along with the best player.
    /// </summary>
    private void NotifySkirmishAIsOnCaptureFinished(Dictionary<UnitGroup, int> unitGroupWeights, int bestPlayer, bool wasNeutralBefore)
    {
        if (MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Count <= 0) return;

        UnitGroup captureGroup = GetBestCapturingUnitGroup(unitGroupWeights);

        foreach (var ai in MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs)
        {
            ai.OnUnitCaptured(this, captureGroup, MonoBehaviourSingleton<GameLogic>.instance.GetPlayer((PlayerId)bestPlayer), wasNeutralBefore);
        }
    }

    /// <summary>
    /// Works like the finished notification, but calls each AI's capture-started callback.
    /// </summary>
    private void NotifySkirmishAIsOnCaptureStarted(Dictionary<UnitGroup, int> unitGroupWeights, int bestPlayer, bool wasNeutralBefore)
    {
        if (MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Count <= 0) return;

        UnitGroup captureGroup = GetBestCapturingUnitGroup(unitGroupWeights);

        foreach (var ai in MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs)
        {
            ai.OnUnitCaptureStarted(this, captureGroup, MonoBehaviourSingleton<GameLogic>.instance.GetPlayer((PlayerId)bestPlayer), wasNeutralBefore);
        }
    }

    /// <summary>
    /// Returns the group with the highest unit count in range. Ties keep the first group in
    /// dictionary enumeration order, and an empty dictionary returns null.
    /// </summary>
    private UnitGroup GetBestCapturingUnitGroup(Dictionary<UnitGroup, int> unitGroupWeights)
    {
        UnitGroup bestCaptureGroup = null;
        int bestWeight = int.MinValue;

        //selecting best group to capture
        foreach (var pair in unitGroupWeights)
        {
            if (pair.Value > bestWeight)
            {
                bestWeight = pair.Value;
                bestCaptureGroup = pair.Key;
            }
        }

        return bestCaptureGroup;
    }

    /// <summary>
    /// Zeppelin capture is instant instead of gradual. Any presence of both teams, or of neither,
    /// resets progress. An uncontested majority sets captureState to 1 at once and may release
    /// reinforcements once every unit in the zeppelin's group is held by that team.
    /// </summary>
    private void UpdateZeppelinCapture()
    {
        if (!IsCaptureableInCurrentGameMode())
        {
            return;
        }

        // 캡쳐 로직 1. 영역 내 유닛들의 상태를 체크해서 가중치를 가져온다
        int[] teamWeights = new int[2];
        int[] playerWeights = new int[8];

        float captureRangeSqr = Utils.Sqr(DamageSystemPrototype.instance.captureRange);

        for (int i = 0, iEnd = proximity.proximityUnits.Count; i < iEnd; ++i)
        {
            ServerUnit unit = proximity.proximityUnits[i];

            if (unit.HasOwner()) continue;
            if (!unit.IsGroundVehicle() || unit.IsAbandoned())
            {
                if (unit.prototype.type != UnitType.Infantry) continue;
            }
            if (unit.isDead || unit.state.isSuffering || unit.IsPassive()) continue;

            float distanceSqr = ((Vec2)ServerPosition - (Vec2)unit.ServerPosition).sqrMagnitude;

            //neutral flag will be inside all of infantry or ground vehicle unit
            if (distanceSqr < captureRangeSqr)
            {
                if ((int)unit.state.player < 8) playerWeights[(int)unit.state.player]++;
                // Team entries record presence, not counts: 5 units of A and 1 of B both give 1,
                // which is a tie and leaves the zeppelin contested.
                if ((int)unit.team < teamWeights.Length) teamWeights[(int)unit.team] = 1;
            }
        }

        if (teamWeights[(int)TeamId.A] == teamWeights[(int)TeamId.B])
        {
            //progress state 되돌리기: 적팀 진입->같은 팀 유닛으로만 구성->적 없음
            if(state.captureState == 1 && Multiplayer.instance.IsMultiplayerGame) MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureEvent(this, team));
            // A tie clears progress and the group's capture timer, and emits a group event with
            // false so the timer is reset.
            state.captureState = 0;

            MonoBehaviourSingleton<MissionHelper>.instance.OnCaptureZepelin();

            if (state.unitGroup != null)
            {
                state.unitGroup.captureTimer = 0;

                //타이머 초기화
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureZeppelinGroupEvent(state.unitGroup, team, false));
            }
            return;
        }

        TeamId nextTeam = (teamWeights[(int)TeamId.A] > teamWeights[(int)TeamId.B]) ? TeamId.A : TeamId.B; //어느 팀이든 마찬가지
        int bestPlayer = -1;

        // Nothing happens while the same team already holds the zeppelin at 1; this branch runs
        // only on a team change or while it is not fully captured.
        if (nextTeam != team || state.captureState < 1)
        {
            // 캡쳐 로직 2. 가장 많은 플레이어 서칭
            for (int i = 0, iEnd = playerWeights.Length; i < iEnd; ++i)
            {
                Player currentPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer((PlayerId)i);
                if (currentPlayer == null)
                {
                    continue;
                }

                if (bestPlayer == -1 || playerWeights[i] > playerWeights[bestPlayer])
                {
                    bestPlayer = i;
                }
            }

            //캡쳐 로직 3. 캡쳐/재설정 state를 운영한다.
            if (state.captureState == 1 && Multiplayer.instance.IsMultiplayerGame)
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureEvent(this, team)); //진행에서 성공으로 전이될 경우 Event를 추가합니다.
            // Ownership passes immediately to the player with the most units in range, chosen the
            // same way as in UpdateCapture.
            state.captureState = 1;
            state.player = (PlayerId)bestPlayer;

            MonoBehaviourSingleton<MissionHelper>.instance.OnCaptureZepelin();

            //소속 그룹의 접수 완료를 체크합니다.
            ClassicSkirmishAI ai = MonoBehaviourSingleton<GameLogic>.instance.GetClassicSkirmishAI(nextTeam);
            // Only the classic AI of the capturing team is told, and fromCaptureState moves to 1
            // only when that AI exists.
            if (ai != null)
            {
                bool wasNeutralBefore = (state.fromCaptureState == (float)UnitState.CAPTURE_BEFORE_STATE.NONE);

                ai.OnCaptureZeppelin(this, wasNeutralBefore);
                if (wasNeutralBefore)
                {
                    state.fromCaptureState = 1; //only from neutral state, set 1
                }
            }

            //연합 목표에서만 적용됩니다. (uniongroup 여부는 checkreinforcementcondition에서 체크합니다.)
            if (state.unitGroup != null && state.unitGroup.reinforcementDispensed[(int)nextTeam] == false)
            {
                // Every non-null unit in the group must be fully captured by nextTeam.
                // reinforcementDispensed, kept per team, limits reinforcement to once per team.
                bool allCaptured = true;
                for (int i = 0, ni = state.unitGroup.units.Count; i < ni; ++i)
                {
                    if (state.unitGroup.units[i] != null && (state.unitGroup.units[i].state.captureState < 1 || state.unitGroup.units[i].team != nextTeam))
                    {
                        allCaptured = false;
                        break;
                    }
                }

                if (allCaptured)
                {   //전체 unitgroup 접수 완료 시, 네트워크 지연을 고려해 설정한 시간 간격 이후에 발생합니다.
                    // With no delay configured, the reinforcement is requested in this same call.
                    if(Multiplayer.instance.timeUntilCaptureZeppelin == 0f)
                    {
                        state.unitGroup.reinforcementDispensed[(int)nextTeam] = true; //순서 바꾸지 마시요
                        MonoBehaviourSingleton<GameLogic>.instance.RequestReinforcement(state.unitGroup, nextTeam);
                        Debug.Log("<SkirmishTest> Captured " + name + " by team: " + nextTeam);
                    }
                    else
                    {   //타이머 개시
                        // Ticks run at 20 per second, so for example 1.5 s gives 30 ticks.
                        state.unitGroup.captureTimer = (int)(Multiplayer.instance.timeUntilCaptureZeppelin * 20);
                        // This method only starts the timer and records the team; it never counts
                        // the timer down.
                        state.unitGroup.capturingTeam = nextTeam; //후에 연합 해금 이벤트를 발생 후 적용되는 팀을 결정

                        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCaptureZeppelinGroupEvent(state.unitGroup, nextTeam, true));
                    }
                }
            }
        }
    }

    /// <summary>
    /// When the countdown runs out, all three damage flags clear together. A countdown of 2 ends
    /// after 40 calls.
    /// </summary>
    private void UpdateRepairKitUsage()
    {
        if (this.state.repairKitUsingCountdown > 0)
        {
            this.state.repairKitUsingCountdown -= 0.05f;

            if (this.state.repairKitUsingCountdown <= 0)
            {
                this.state.gunDamaged = false;
                this.state.engineDamaged = false;
                this.state.trackDamaged = false;
                this.state.repairKitUsingCountdown = 0;
            }
        }
    }

    /// <summary>
    /// The timer drops by 0.05 per call and is clamped to zero, so it never stays negative.
    /// </summary>
    void UpdateDisableGunnersTimer()
    {
        if (tempDisableGunnersTimer > 0f)
        {
            tempDisableGunnersTimer -= 0.05f;

            if(tempDisableGunnersTimer < 0f)
            {
                tempDisableGunnersTimer = 0f;
            }
        }
    }

    /// <summary>
    /// The hidden cave works as a two-flag state machine. Its first enemy sighting sets Detected;
    /// when no enemy is found afterwards, UnloadAll is set, and the crew is then unloaded one unit
    /// per check until empty, which clears both flags.
    /// </summary>
    void UpdateHiddenReserveCave()
    {
        if(this.state.isDumb)
            return;

        if (!Utils.HasFlag(this.prototype.auxType, AuxiliaryType.HiddenReserveCave))
            return;

        if (this.crewManager.units.Count == 0)
            return;

        // hiddenReserveTimer counts calls, not seconds: after it is set to 20, the next full check
        // comes 20 calls later.
        if(this.hiddenReserveTimer > 0)
        {   //반복문을 실행할 필요가 없을 경우 감소만 시킴
            this.hiddenReserveTimer--;
            return;
        }

        this.hiddenReserveTimer = 20f; //1초에 한 번씩 체크

        // Once unloading has started, each check releases a single unit and skips enemy detection.
        if (this.hiddenReseveCaveUnloadAll)
        {
            this.crewManager.UnloadUnit(this.crewManager.units[0]);
            if (this.crewManager.units.Count == 0)
            {
                this.hiddenReseveCaveUnloadAll = false;
                this.hiddenReseveCaveEnemyDetected = false;
            }
            return;
        }

        // Defensive behaviour stops enemy detection, so the crew stays inside.
        if(this.state.behaviour == UnitState.Behaviour.Defensive || this.hiddenReseveCaveUnloadAll)
            return;

        // Ground vehicles count as threats only when some crew member carries AP ammo, grenades,
        // AT grenades, panzerfausts or satchel charges.
        var crewHasAntiVehicleAmmo = false;
        foreach (var unit in this.crewManager.units)
        {
            if (unit.state.resources.ammoAP > 0 || unit.state.resources.grenade > 0 ||
                unit.state.resources.grenadeAT > 0 || unit.state.resources.panzerfaust > 0 || unit.state.resources.satchelCharge > 0)
            {
                crewHasAntiVehicleAmmo = true;
                break;
            }

        }

        // Only non-neutral infantry, or ground vehicles when the crew has anti-vehicle means,
        // within 10 units that are enemies of this unit's player count as nearby.
        var nearUnits = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetAllUnitsAround(ServerPosition, 10f);
        var enemyNear = false;
        foreach (var nearUnit in nearUnits)
        {
            if (!nearUnit.IsNeutral() && (nearUnit.prototype.type == UnitType.Infantry ||
            (nearUnit.IsGroundVehicle() && crewHasAntiVehicleAmmo)))
            {
                if (nearUnit.GetUnitAlignment(this.state.player) == Unit.UnitAlignment.Enemy)
                {
                    enemyNear = true;
                    break;
                }
            }
        }

        // An enemy must first be seen and then be gone before unloading is triggered; while the
        // enemy stays near, nothing changes.
        if (!this.hiddenReseveCaveEnemyDetected && enemyNear)
        {
            this.hiddenReseveCaveEnemyDetected = true;
        }
        else if (this.hiddenReseveCaveEnemyDetected && !enemyNear)
        {
            this.hiddenReseveCaveUnloadAll = true;
        }
    }


    /// <summary>
    /// The target must be strictly between 2.5 and 30 units away; at 1 or 40 this returns false.
    /// </summary>
    bool IsBanzaiChargeInChargeRange()
    {
        if (currentDriver.currentCommand == null || currentDriver.currentCommand.command.targetUnit == null)  return false;
        float distance = (currentDriver.currentCommand.command.targetUnit.ServerPosition - ServerPosition).magnitude;
        return distance < 30f && distance > 2.5f;
    }

    /// <summary>
    /// The voice line plays only on a change of state: Acknowledge when the charge starts and
    /// Success when it ends.
    /// </summary>
    void UpdateBanzaiCharge()
    {
        bool banzaiState = (IsBanzaiCharge() && IsBanzaiChargeInChargeRange());
        if (isBanzaiChargeStarted != banzaiState)
        {
            if (banzaiState)
            {
                AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.BanzaiCharge, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live));
            }
            else
            {
                AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.BanzaiCharge, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Live));
            }
            isBanzaiChargeStarted = banzaiState;
        }
    }

    /// <summary>
    /// Only a positive countdown runs; when it reaches zero, hp is set to 0 and nothing else
    /// happens here.
    /// </summary>
    void UpdateSelfDestruction()
    {
        if (this.selfDestructionCountdown <= 0)
            return;

        this.selfDestructionCountdown -= 0.05f;
        if (this.selfDestructionCountdown <= 0f)
        {
            this.state.hp = 0;
        }
    }

    /// <summary>
    /// Passengers unload when the countdown expires, or earlier as soon as the unit is in combat.
    /// Setting the countdown to -1 stops the top guard from running this again. The unloaded units
    /// then take the group's current command.
    /// </summary>
    void UpdateUnloadUnitsCountdown()
    {
        if (this.state.UnloadUnitsCountdown <= 0)
            return;
        
        this.state.UnloadUnitsCountdown -= 0.05f;

        bool readyToUnload = (this.state.UnloadUnitsCountdown <= 0) || !this.state.isOutOfCombat;

        if (!readyToUnload)
            return;

        this.state.UnloadUnitsCountdown = -1f;
        // The group is read into a local before passengers are unloaded, and that local is the one
        // used to command them.
        UnitGroup unitGroup = this.unitGroup;
        List<ServerUnit> ungroupedUnits = new List<ServerUnit>();
        this.crewManager.UnloadPassengers(ungroupedUnits);
        if (unitGroup != null)
        {
            unitGroup.ExecuteCurrentCommandOnNewUnits(ungroupedUnits);
        }

        if (unloadCountdownFinishedCallback != null) unloadCountdownFinishedCallback(this);

        if (this.IsIdleAPC() && this.unitGroup != null && this.unitGroup.IsMainSkirmishGroup())
        {
            this.unitGroup.APCTowing.HandleAPCGettingIdle(this);
        }
    }

    /// <summary>
    /// Computer units only. The command is stored just once, on entering breakdown. Recovery
    /// requires no fuelLoaderUnit to be assigned, and only a change from broken to fixed calls
    /// OnFixedBreakdown.
    /// </summary>
    void CheckBreakdown()
    {
        if(!MonoBehaviourSingleton<GameLogic>.instance.IsComputer(state.player))
            return;

        if (state.trackDamaged || state.sinkState == UnitState.SinkState.Immerse || IsOutOfFuel())
        {
            if (!isBrokenDown)
            {
                storedCommandBeforeBreakdown = this.currentCommand;
                isBrokenDown = true;
            }
        }
        else
        {
            if(fuelLoaderUnit == null)
            {
                if (isBrokenDown)
                {
                    OnFixedBreakdown();
                }
                isBrokenDown = false;
            }
        }
    }

    /// <summary>
    /// A unit in a non-Dumb group rejoins the group's current command; otherwise it replays the
    /// command it had before breaking down.
    /// </summary>
    void OnFixedBreakdown()
    {
        if (!MonoBehaviourSingleton<GameLogic>.instance.IsComputer(state.player))
            return;

        if (unitGroup != null && unitGroup.type != UnitGroup.UnitGroupType.Dumb)
        {
            unitGroup.ExecuteCurrentCommandOnNewUnit(this);
        }
        else if (storedCommandBeforeBreakdown != null)
        {
            this.ExecuteCommand(storedCommandBeforeBreakdown);
        }
    }

    /// <summary>
    /// A kit can be used only if the unit has one and no kit countdown is running.
    /// </summary>
    bool CanUseRepairKit()
    {
        return this.state.resources.repairkit && this.state.repairKitUsingCountdown <= 0;
    }

    /// <summary>
    /// This also counts the AI's pre-use delay, so ManageIntegrityProblems waits while a kit is
    /// about to be used.
    /// </summary>
    bool IsUsingRepairKit()
    {
        return this.state.repairKitUsingCountdown > 0f || this.repairKitUsageDelay > 0;
    }

    /// <summary>
    /// Moving needs a driver and crew driver, no fortification, and a driver that is not
    /// independently stationary.
    /// </summary>
    internal bool CanMove()
    {
        return currentDriver != null && currentDriver.CanMove() && crewManager.HasDriver() && !state.isFortified && !currentDriver.IsIndependentlyStationary();
    }

    /// <summary>
    /// Turning uses the same checks but ignores the stationary condition, so a stationary but
    /// unfortified unit can still turn.
    /// </summary>
    internal bool CanTurn()
    {
        return currentDriver != null && currentDriver.CanTurn() && crewManager.HasDriver() && !state.isFortified;
    }

    /// <summary>
    /// Decides whether a crew member should act on its own. The owner must allow it and be standing
    /// still. An owner out of ammo that needs supply always says yes. Otherwise an immobile owner
    /// says yes when it has a target it cannot shoot, or has no target and a visible enemy is near.
    /// </summary>
    internal bool ShouldUseSelfProtection()
    {
        if (ownerUnit == null)
            return false;

        if (ownerUnit.CanCrewUseSelfProtection() == false)
            return false;

        // A moving or turning owner keeps its crew inside.
        if (ownerUnit.state.currentDriverState.movementSpeed != 0f || ownerUnit.state.currentDriverState.turningSpeed != 0f)
            return false;

        bool hasNoAmmo = ownerUnit.IsFullyOutOfAmmo() && ownerUnit.GetRequiredAmmoSupply() > 0;

        if (hasNoAmmo)
            return true;

        // A busy deployed heavy gun is never left, unless it is out of ammo (checked above).
        if (ownerUnit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && ownerUnit.state.isBusy)
            return false;

        bool unitCanMove = ownerUnit.CanMove();
        bool unitCanTurn = ownerUnit.CanTurn();

        if (!unitCanMove || !unitCanTurn)
        {
            // Check if there is an effective weapon
            bool ownerHasMovementIntent = false;
            bool ownerCanShootSomething = false;

            for (int i = 0, end = ownerUnit.gunners.Length; i < end; ++i)
            {
                Gunner gunner = ownerUnit.gunners[i];

                if (gunner.serverWeapon.GetAmmoCount() == 0) continue;

                // Gunners with ammo and a target show an intent to engage. A target counts as
                // shootable if the unit can turn or the turret can reach it. A target closer than
                // minimum range is excluded when the unit cannot move.
                if (gunner.CurrentCommand != null && gunner.CurrentCommand.TargetUnit != null && gunner.CurrentCommand.CommandType != UnitCommandType.NONE)
                {
                    ownerHasMovementIntent = true;
                    if (unitCanTurn || gunner.CanTurretHandleTarget(gunner.CurrentCommand.TargetPoint))
                    {
                        if (!unitCanMove && (ownerUnit.ServerPosition - gunner.CurrentCommand.TargetUnit.ServerPosition).magnitude < gunner.GetMinRange())
                        {
                            continue; // The unit will go into the target's min range if it moves.
                        }
                        ownerCanShootSomething = true;
                    }
                }
            }

            if (ownerHasMovementIntent)
            {
                if (!ownerCanShootSomething)
                {
                    // Unit can't shoot now and wants to move, but can't. So get out.
                    return true;
                }
            }
            else if (HasEnemyAround())
            {
                // Unit can neither move nor turn and has no command, but there is an ememy around.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a proximity unit is non-neutral, an enemy of this unit's player, and visible to
    /// that player.
    /// </summary>
    private bool HasEnemyAround()
    {
        List<ServerUnit> units = proximity.proximityUnits;
        for (int i = 0, iend = units.Count; i < iend; ++i)
        {
            ServerUnit unit = units[i];
            if (unit == null) continue;
            if (unit.IsNeutral() == false && unit.GetUnitAlignment(state.player) == Unit.UnitAlignment.Enemy)
            {
                if (unit.IsVisible(state.player))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs only for live, non-abandoned computer units that are not dumb. Ground vehicles get the
    /// elite behaviours and supply/unload handling; infantry get the heavy-gun logic.
    /// </summary>
    void UpdateUnitAI()
    {
        if (this.state.isDumb)
            return;

        if (!MonoBehaviourSingleton<GameLogic>.instance.IsComputer(this.state.player))
            return;

        if (!IsAlive())
            return;

        if (IsAbandoned())
            return;

        if (IsGroundVehicle())
        {
            UpdateEliteBehaviours();
            ManageIntegrityProblems();
        }
        else if (IsInfantry())
        {
            UpdateHeavyGunnerAI();
        }
    }

    /// <summary>
    /// Elite units always run these behaviours; in multiplayer, units of a Hard computer player
    /// also do. Inactive units clear unitToFaceAgainst so a stale target is not kept.
    /// </summary>
    private void UpdateEliteBehaviours()
    {
        bool behaviorsActive = state.elite;

        if (!behaviorsActive && Multiplayer.instance.IsMultiplayerGame)
        {
            Player player = GetPlayer();
            if (player != null && player.control == Player.ControlType.Computer && player.aiStrength == Player.AIStrength.Hard)
            {
                behaviorsActive = true;
            }
        }

        if (!behaviorsActive)
        {
            unitToFaceAgainst = null;
            return;
        }

        UpdateSmokeGrenadeUsage();
        UpdateUnitToFaceAgainst();
    }

    /// <summary>
    /// Tanks only. The check runs every tenth frame, staggered by unitIdx: frameCount 37 with
    /// unitIdx 3 gives 40 % 10 == 0.
    /// </summary>
    private void UpdateUnitToFaceAgainst()
    {
        if (prototype.subtype != Subtype.LightTank && prototype.subtype != Subtype.MediumTank && prototype.subtype != Subtype.HeavyTank)
        {
            return;
        }

        bool isCheckFrame = (MonoBehaviourSingleton<GameLogic>.instance.frameCount + unitIdx) % 10 == 0;
        if (!isCheckFrame)
        {
            return;
        }

        // The chosen attacker is the hostile unit whose gunner, aiming at this unit with ammo and
        // an attacking weapon, has the highest priority DPS. Because dpsMax starts at 0, zero-DPS
        // attackers are never chosen.
        float dpsMax = 0f;
        ServerUnit target = null;

        // Attackers
        for (int p = 0, p_end = proximity.proximityUnits.Count; p < p_end; ++p)
        {
            ServerUnit proximityUnit = proximity.proximityUnits[p];

            if (!CheckHostileConditions(proximityUnit, this, false))
            {
                continue;
            }

            for (int g = 0, g_end = proximityUnit.GetGunnerCount(); g < g_end; ++g)
            {
                Gunner gunner = proximityUnit.GetGunner(g);
                if (gunner.CurrentCommand == null || gunner.CurrentCommand.TargetUnit != this)
                {
                    continue;
                }

                if (gunner.serverWeapon.GetAmmoCount() == 0)
                {
                    continue;
                }

                WeaponPrototype weapon = gunner.weaponInfo;
                if (!weapon.IsAttackingType())
                {
                    continue;
                }

                float dps = gunner.GetPriorityDPS(this);
                if (dps > dpsMax)
                {
                    dpsMax = dps;
                    target = proximityUnit;
                }
            }
        }

        // This is assigned even when null, so an old target is cleared when nobody is firing.
        unitToFaceAgainst = target;

        if (unitToFaceAgainst != null && currentDriver != null)
        {
            // The in-place turn is requested only when the driver is idle, so it never overrides a
            // move order.
            if (currentDriver.currentCommand == null || (currentDriver.currentCommand.command != null && currentDriver.currentCommand.command.commandType == UnitCommandType.NONE))
            {
                currentDriver.RequestMove(new UnitCommand(UnitCommandType.TurnToDirInPlace), this, true, null);
            }
        }
    }

    /// <summary>
    /// The cooldown counts down first. A grenade is used only in combat with hp below the threshold
    /// percent: a threshold of 30 gives hp &lt; 0.3.
    /// </summary>
    private void UpdateSmokeGrenadeUsage()
    {
        if (smokeGrenadeUsageCooldown > 0f)
        {
            smokeGrenadeUsageCooldown -= 0.05f;
            return;
        }

        if (state.resources.smokeGrenade == 0)
        {
            return;
        }

        if (!state.isOutOfCombat && state.hp < 0.01f * SkillSystemPrototype.instance.skillParams.smokeGrenadeUsageHPThreshold)
        {
            smokeGrenadeUsageCooldown = SkillSystemPrototype.instance.skillParams.smokeGrenadeUsageCooldown;
            ExecuteCommand(new UnitCommand(UnitCommandType.UseSmokeGrenade));
        }
    }

    /// <summary>
    /// Handles vehicle damage and supply for computer units, checked in order. A repair kit comes
    /// first. Then the crew stays while the vehicle blocks auto-unload, can still fire, has supply
    /// nearby or incoming, or was not trying to move. Only then does the crew unload and carry on
    /// the command.
    /// </summary>
    private void ManageIntegrityProblems()
    {
        bool needSupply = false;

        bool needsRepair = state.engineDamaged || state.trackDamaged || state.gunDamaged;
        bool needsAmmo = IsFullyOutOfAmmo() && GetRequiredAmmoSupply() > 0;
        bool needsFuel = IsOutOfFuel() && GetRequiredFuelSupply() > 0;

        //unit이 스스로 배치 해제해서 움직일 수 있는 상황. 
        if (state.trackDamaged || needsFuel)
        {
            // A track-damaged or unfuelled vehicle that is still rolling is left alone until its
            // velocity reaches zero.
            if (currentDriver != null && currentDriver.syncState.velocity.magnitude > 0f)
                return;
        }

        // The kit is used in two phases: the first call sets repairKitAIUseDelay, then later calls
        // count it down. A delay of 1 fires UseRepairkit on the 20th decrement. needSupply blocks
        // unloading meanwhile.
        if (needsRepair && CanUseRepairKit())
        {
            needSupply = true;

            if (repairKitUsageDelay <= 0f)
            {
                repairKitUsageDelay = SkillSystemPrototype.instance.skillParams.repairKitAIUseDelay;
            }
            else
            {
                repairKitUsageDelay -= 0.05f;
                if (repairKitUsageDelay <= 0f)
                {
                    ExecuteCommand(new UnitCommand(UnitCommandType.UseRepairkit));
                    repairKitUsageDelay = 0f;
                }
            }
        }

        if (state.blockedAutoUnload)
        {
            return;
        }

        if (needSupply)
        {
            return;
        }

        // In combat, crews stay unless the gun is damaged or ammo is gone.
        if (!state.isOutOfCombat && !state.gunDamaged && !needsAmmo)
        {
            return;
        }

        if (!state.trackDamaged && !state.gunDamaged && !needsFuel && !needsAmmo)
        {
            return;
        }

        // Any working gunner with a valid command and ammo keeps the crew inside; a damaged
        // primary gun is ignored.
        for (int i = 0, iEnd = gunners.Length; i < iEnd; ++i)
        {
            if (i == defaultPrimaryGunnerIndex && state.gunDamaged) continue;

            if (gunners[i].CurrentCommand != null && gunners[i].CurrentCommand.IsValid() && gunners[i].serverWeapon.GetAmmoCount() > 0)
            {
                return;
            }
        }

        // A live, non-abandoned Supply or Repair unit nearby that can serve one of the needs means
        // help is at hand, so nobody unloads.
        for (int i = 0, iEnd = proximity.proximityUnits.Count; i < iEnd; ++i)
        {
            ServerUnit unit = proximity.proximityUnits[i];

            if (!unit.IsAlive() || unit.IsAbandoned())
            {
                continue;
            }

            if (unit.prototype.subtype == Subtype.Supply || unit.prototype.subtype == Subtype.Repair)
            {
                if (unit.CanSupplyTarget(this, needsRepair, needsAmmo, needsFuel))
                {
                    needSupply = true;
                    break;
                }
            }
        }

        if(!needSupply && state.incomingSkirmishSupportUnit != null)
        {   //내게 오고 있는 보급 요원이 있다면
            needSupply = true;
        }

        //수리 키트 보유 시 수리 키트 먼저 사용
        if (needSupply || IsUsingRepairKit())
        {
            return;
        }

        bool shouldUnload = false;

        // Unloading happens only for mobility problems while the vehicle was meant to move,
        // according to either the command stored at breakdown or the current command.
        if (state.trackDamaged || needsFuel)
        {
            if ((isBrokenDown && storedCommandBeforeBreakdown != null && storedCommandBeforeBreakdown.IsMovementType()) ||
                (currentCommand != null && currentCommand.IsMovementType()))
            {
                shouldUnload = true;
            }
        }

        if (!shouldUnload)
        {
            return;
        }

        UnloadAndContinueCommand();
    }

    /// <summary>
    /// Elite crews get out lying down and set the vehicle's self-destruct timer; other crews get
    /// out standing. Grouped units take the group's current command; ungrouped ones replay the
    /// vehicle's own command.
    /// </summary>
    private void UnloadAndContinueCommand()
    {
        if (unitGroup != null && unitGroup.type != UnitGroup.UnitGroupType.Dumb)
        {
            UnitGroup group = unitGroup;
            List<ServerUnit> newUnits = new List<ServerUnit>();

            if (state.elite == true)
            {
                crewManager.UnloadAllUnit(newUnits, UnitState.Stance.Lying);
                selfDestructionCountdown = SkillSystemPrototype.instance.skillParams.selfDestructionTime;
            }
            else
            {
                crewManager.UnloadAllUnit(newUnits, UnitState.Stance.Standing);
            }

            group.ExecuteCurrentCommandOnNewUnits(newUnits);
        }
        else
        {
            List<ServerUnit> newUnits = new List<ServerUnit>();

            if (state.elite == true)
            {
                crewManager.UnloadAllUnit(newUnits, UnitState.Stance.Lying);
                selfDestructionCountdown = SkillSystemPrototype.instance.skillParams.selfDestructionTime;
            }
            else
            {
                crewManager.UnloadAllUnit(newUnits, UnitState.Stance.Standing);
            }

            for (int i = 0, iend = newUnits.Count; i < iend; ++i)
            {
                var unit = newUnits[i];
                // The command stored at breakdown is preferred over the current one, so units
                // unloaded before arrival finish the original order.
                bool unloadedUnfinishedMovement = isBrokenDown && storedCommandBeforeBreakdown != null && storedCommandBeforeBreakdown.commandType != UnitCommandType.NONE;
                if (unloadedUnfinishedMovement) //tcf 17 scenario - unloaded before arrival
                {
                    unit.ExecuteCommand(storedCommandBeforeBreakdown);
                }
                else if (currentCommand != null && currentCommand.commandType != UnitCommandType.NONE)
                {
                    unit.ExecuteCommand(currentCommand);
                }
            }
        }
    }

    /// <summary>
    /// True if any gunner of the matching supply, fuel or repair type has the target within
    /// targeting range; one match is enough.
    /// </summary>
    private bool CanSupplyTarget(ServerUnit targetUnit, bool needsRepair, bool needsAmmo, bool needsFuel)
    {
        for (int i = 0, iend = gunners.Length; i < iend; ++i)
        {
            GunnerType gunnerType =  this.gunners[i].weaponInfo.gunnerType;

            if (needsAmmo && gunnerType == GunnerType.AmmoSupplyManager && this.gunners[i].IsInTargetingRange(targetUnit))
            {
                return true;
            }
            else if (needsFuel && gunnerType == GunnerType.FuelSupplyManager && this.gunners[i].IsInTargetingRange(targetUnit))
            {
                return true;
            }

            if (needsRepair && gunners[i].weaponInfo.gunnerType == GunnerType.RepairManager && gunners[i].IsInTargetingRange(targetUnit))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The IslandDetector is created on first use and reused for later calls on this unit.
    /// </summary>
    public bool CheckIsOnIsland(Vec2 toPosition, float limitRadius, BlockMap.EBlockFlag overrideMask = BlockMap.EBlockFlag.None)
    {
        if (islandDetector == null)
        {
            islandDetector = new IslandDetector(this);
        }
        return islandDetector.CheckIsOnIsland(toPosition, limitRadius, overrideMask);
    }

    /// <summary>
    /// Walks the slaveUnit chain. Each linked unit prepares its cargo unload with OpenDone and
    /// raises unloadCounter once, and then the whole chain is marked unloaded.
    /// </summary>
    void UnloadAllCargo()
    {
        var iter = this.state.slaveUnit;
        while (iter != null)
        {
            iter.cargoManager.PrepareUnload(OpenDone);
            this.unloadCounter++;
            iter = iter.state.slaveUnit;
        }

        SetCargoUnloaded(true);
    }

    /// <summary>
    /// The flag is set on this unit and then passed recursively down the slaveUnit chain until a
    /// unit has no slave.
    /// </summary>
    void SetCargoUnloaded(bool unloaded)
    {
        state.isCargoUnloaded = unloaded;

        if (state.slaveUnit != null)
        {
            state.slaveUnit.SetCargoUnloaded(unloaded);
        }
    }
    #endregion
}
