/*
 * Runs one help request between AI players: it builds a queue of group commands for the responding
 * unit group, hands them out one at a time and closes the request when the queue empties, the
 * group is wiped out or it stalls. ProcessRequest binds the responder, fills the queue and moves
 * to the first command. Update is then polled repeatedly: it issues the pending command, counts
 * wait timers, watches for a finished flag capture and checks cancel conditions. FinalizeRequest
 * clears the requester's link and releases the responder group, after which a cooldown runs until
 * the state returns to None. Helper-group detach and rejoin, and paratrooper landings, share the
 * recorded source group and the helper group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

public class SkirmishTeamRequest
{
    /// <summary>
    /// Lifecycle: None, then PendingNextCommandExecution and ExecutingCommand while active, then
    /// Finished during cooldown, then None again.
    /// </summary>
    public enum State
    {
        None,
        ExecutingCommand,
        PendingNextCommandExecution,
        Finished
    }

    /// <summary>
    /// The command being worked on; it stays at the head of queuedCommands until
    /// ProceedToNextCommand removes it.
    /// </summary>
    private GroupAITeamRequestCommand currentCommand;
    private List<GroupAITeamRequestCommand> queuedCommands = new List<GroupAITeamRequestCommand>();

    public Action<UnitGroup> requestRespondStarted;
    private Action<SkirmishTeamRequest> requestFinalized;

    public TeamRequestType type;

    public TeamRequestAction action;

    public Vector3 targetPosition;

    public SkirmishAI.CapturableInfo targetCapturable;

    public TeamRequestResponseType response;

    public Player requester;

    public Player responder;

    public UnitGroup requesterHelperGroup;

    public UnitGroup responderGroup;

    private GroupAIAirstrike airstrikeCommand;

    /// <summary>
    /// Set by a flag command's completion handler, so that Update then polls UpdateCaptureCheck.
    /// </summary>
    private bool isWaitingForCaptureFinish;

    /// <summary>
    /// Counts up by 0.05 per Update call once Finished; CooldownNormalized divides it by 10.
    /// </summary>
    private float cooldownProgress;

    private float standingInPlaceTimer;

    /// <summary>
    /// Responder center from the previous CheckStandingInPlace call, used to tell whether the group
    /// has moved.
    /// </summary>
    private Vec2 lastGroupCenter;

    private const float minStandingInPlaceDuration = 5f;

    private UnitGroup sourceGroup;

    public SkirmishTeamRequest(TeamRequestType type, Player requester, TeamRequestAction action, Vector3 position)
    {
        // A null requester leaves every field at its default.
        if (requester == null)
            return;

        this.type = type;
        this.requester = requester;
        requesterHelperGroup = requester.skirmishHelperGroup;
        this.action = action;
        targetPosition = position;
    }

    public SkirmishTeamRequest(TeamRequestType type, Player requester, TeamRequestAction action, SkirmishAI.CapturableInfo targetCapturable)
    {
        if (requester == null)
            return;

        this.type = type;
        this.requester = requester;
        requesterHelperGroup = requester.skirmishHelperGroup;
        this.action = action;
        this.targetCapturable = targetCapturable;
        // Also stores a fixed position, but TargetPosition prefers the capturable's live position
        // whenever one is set.
        targetPosition = targetCapturable.unit.ServerPosition;
    }

    public State CurrentState { get; set; }

    public ServerUnit TargetCapturableUnit
    {
        get { return targetCapturable == null ? null : targetCapturable.unit; }
    }

    public Vector3 TargetPosition
    {
        get
        {
            if (TargetCapturableUnit != null)
                return TargetCapturableUnit.ServerPosition;
            return targetPosition;
        }
    }

    public float CooldownNormalized
    {
        // 10 / 0.05 means about 200 Update calls in Finished before this reaches 1 and the state
        // resets to None.
        get { return Mathf.Clamp(cooldownProgress / 10f, 0, 1); }
    }

    public bool IsWaiting
    {
        // A waitTimeEnd of -1 means no wait is running; OnCommandCompleted or
        // GetMoveOutOfEngagementCommand give it a real value.
        get { return currentCommand == null ? false : currentCommand.waitTimeEnd != -1; }
    }

    public bool IsLocalTeamRequest
    {
        get { return MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) == requester.team; }
    }

    #region Main Logic

    /// <summary>
    /// Steps run in a fixed order, so a cancel earlier in the same call is seen by the later
    /// IsRequestActive checks.
    /// </summary>
    public void Update()
    {
        // ProceedToNextCommand only marks the next command as pending; the responder group
        // actually receives it here, on the following Update.
        if (CurrentState == State.PendingNextCommandExecution && responderGroup != null)
        {
            responderGroup.ExecuteCommand(currentCommand, true, true);
            CurrentState = State.ExecutingCommand;
        }

        if (isWaitingForCaptureFinish)
            UpdateCaptureCheck();

        if (IsRequestActive() && CheckInterruption())
            CancelRequest();

        if (IsWaiting)
        {
            // elapsedWaitTime and waitTimeEnd are in the same units. With a duration of 3, the
            // wait ends after about 60 Update calls.
            currentCommand.elapsedWaitTime += 0.05f;
            if (currentCommand.elapsedWaitTime > currentCommand.waitTimeEnd)
                ProceedToNextCommand();
        }
        else if (airstrikeCommand != null && airstrikeCommand.regroupTimerInProgress)
        {
            // This regroup wait is compared with GameLogic.serverTime instead of the per-update
            // counter used above.
            if (airstrikeCommand.waitTimeEnd <= GameLogic.serverTime)
            {
                airstrikeCommand.regroupTimerInProgress = false;
                airstrikeCommand.waitTimeEnd = -1;
                RejoinHelperGroup();
                FinalizeRequest();
            }
        }

        if (IsRequestActive() && response == TeamRequestResponseType.HelperGroupSent)
        {
            if (requesterHelperGroup.GetActiveUnitCount() == 0)
            {
                CancelRequest();
            }
        }

        // Cancels when no responder unit is both alive and free of suffering; an empty unit list
        // cancels too.
        if (IsRequestActive() && responderGroup.units.Any(u => !u.IsDeadOrDestroyed && !u.state.isSuffering) == false)
            CancelRequest();

        if (CurrentState == State.Finished)
        {
            cooldownProgress += 0.05f;
            if (CooldownNormalized >= 1)
                CurrentState = State.None;
        }

        //auto standing in post logic
        CheckStandingInPlace();
    }

    /// <summary>
    /// Completes a flag request only once the group is out of combat and the flag is captured
    /// (captureState 1) for the requester's team.
    /// </summary>
    void UpdateCaptureCheck()
    {
        if (responderGroup.isGroupInCombat)
            return;

        if (TargetCapturableUnit.state.captureState != 1 || TargetCapturableUnit.team != requester.team)
            return;

        if (type == TeamRequestType.Major)
        {
            // Major requests hand over the units from ExtractDefenderUnits as defenders; Minor
            // requests pass null instead.
            responderGroup.skirmishAI.TransferUnitsToDefenderGroup(TargetCapturableUnit, responderGroup, responderGroup.ExtractDefenderUnits());
        }
        else
        {
            responderGroup.skirmishAI.TransferUnitsToDefenderGroup(TargetCapturableUnit, responderGroup, null);
        }
        // Goes through the normal completion path, so any duration wait and the move to the next
        // command still apply.
        OnCommandCompleted(responderGroup);
        isWaitingForCaptureFinish = false;
    }

    /// <summary>
    /// Advances a command whose group is out of combat and has not moved for longer than
    /// max(duration, 5). Capture commands are left alone because they finish through
    /// UpdateCaptureCheck.
    /// </summary>
    void CheckStandingInPlace()
    {
        if (responderGroup == null || currentCommand == null
            || currentCommand.commandType == UnitGroup.GroupAICommandType.CaptureFlag
            || currentCommand.commandType == UnitGroup.GroupAICommandType.CaptureFlagWithMove)
            return;

        // Only the x and z of the center are compared, so height changes alone don't reset the
        // timer.
        if (!responderGroup.isGroupInCombat && Mathf.Approximately(responderGroup.center.x, lastGroupCenter.x) && Mathf.Approximately(responderGroup.center.z, lastGroupCenter.z))
        {
            standingInPlaceTimer += 0.05f;
            // With a duration of 0, the threshold is 5: about 100 unmoved, non-combat calls.
            if (standingInPlaceTimer > Mathf.Max(currentCommand.duration, minStandingInPlaceDuration))
            {
                ProceedToNextCommand();

                // Reset after advancing, so the next command gets a full waiting period of its
                // own.
                standingInPlaceTimer = 0;
            }
        }
        else
        {
            standingInPlaceTimer = 0;
        }
        lastGroupCenter = responderGroup.center;
    }

    bool CheckInterruption()
    {
        // Any on an empty list is false, so a group with no units counts as destroyed.
        bool allGroupsDestroyed = responderGroup.units.Any(u => !u.IsDeadOrDestroyed) == false;

        return allGroupsDestroyed;
    }

    private bool IsRequestActive()
    {
        return CurrentState == State.ExecutingCommand || CurrentState == State.PendingNextCommandExecution;
    }

    /// <summary>
    /// Moves past a plain Move command as soon as the group is out of combat.
    /// </summary>
    void UpdateTransferToAttackMove()
    {
        if (responderGroup == null || currentCommand == null || currentCommand.commandType != UnitGroup.GroupAICommandType.Move)
            return;

        if (responderGroup.isGroupInCombat)
            return;

        ProceedToNextCommand();
    }
    #endregion

    #region Request Management
    /// <summary>
    /// Only the requester's team on the local machine gets feedback. It maps the response, and for
    /// UnitGroupSent the action, to a localization key and posts the text as an AI chat message
    /// under the requester's ident.
    /// </summary>
    public static void ProvideTeamResponseFeedback(SkirmishTeamRequest request, TeamId team)
    {
        if (request == null || !request.IsLocalTeamRequest)
            return;

        string response = string.Empty;
        string responseLoc = string.Empty;
        switch (request.response)
        {
            case TeamRequestResponseType.UnitGroupSent:
                switch (request.action)
                {
                    case TeamRequestAction.DefendLocation: responseLoc = "CoopAI_DefendFeedback"; break;
                    case TeamRequestAction.CaptureLocation: responseLoc = "CoopAI_CaptureFeedback"; break;
                    case TeamRequestAction.AttackAtLocation: responseLoc = "CoopAI_AttackFeedback"; break;
                }
                break;
            case TeamRequestResponseType.InvalidGroupType:
            case TeamRequestResponseType.NoUnits:
                responseLoc = "CoopAI_RefuseFeedback";
                break;
            case TeamRequestResponseType.InvalidRequestPosition:
                responseLoc = "CoopAI_InvalidRequestPosition";
                break;
        }
        response = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(responseLoc);

        // Responses with no mapped key, such as Cancelled or HelperGroupSent, post no message.
        if (string.IsNullOrEmpty(responseLoc))
            return;

        Multiplayer.ChatMsgData chatMessage = new Multiplayer.ChatMsgData
        {
            sender = request.requester.ident,
            text = response,
            type = ChatType.AI,
            team = team,
            target = PlayerId.Invalid
        };
        Multiplayer.instance.chatBuffer.Add(chatMessage);
    }

    /// <summary>
    /// Fills the queue according to the action and starts the first command. The request is
    /// registered on the requester only if it did not finish right away; an empty queue finalizes
    /// at once, because FinalizeRequest has already cleared that link.
    /// </summary>
    public TeamRequestResponseType ProcessRequest(UnitGroup responderGroup, Action<SkirmishTeamRequest> completedDelegate = null)
    {
        bool executeSuccessful = false;
        responder = responderGroup.GetPlayer();
        this.responderGroup = responderGroup;
        this.requestFinalized = completedDelegate;

        // Marks the group as busy; FinalizeRequest clears this flag again.
        this.responderGroup.IsRespondingToTeamRequest = true;

        switch (action)
        {
            case TeamRequestAction.AttackAtLocation:
                InitializeAttackLocationRequest(targetPosition);
                break;

            case TeamRequestAction.CaptureLocation:
            case TeamRequestAction.DefendLocation:
                InitializeFlagRequest(TargetCapturableUnit, action);
                break;
        }

        if (requestRespondStarted != null)
            requestRespondStarted.Invoke(responderGroup);

        ProceedToNextCommand();
        executeSuccessful = true;

        // If no command was queued (for example, no flag matched), ProceedToNextCommand already
        // finished and finalized the request, so it isn't registered.
        if (executeSuccessful && CurrentState != State.Finished)
        {
            requester.currentTeamRequest = this;
        }

        return TeamRequestResponseType.UnitGroupSent;
    }

    /// <summary>
    /// Feedback is sent before finalizing so the Cancelled response is the one reported. The state
    /// is set to Finished last so the cooldown starts in the next Update.
    /// </summary>
    public void CancelRequest()
    {
        if (response == TeamRequestResponseType.HelperGroupSent)
            RejoinHelperGroup();
        response = TeamRequestResponseType.Cancelled;
        ProvideTeamResponseFeedback(this, requester.team);
        FinalizeRequest();
        CurrentState = State.Finished;
    }

    /// <summary>
    /// Drops the finished command and takes the new head of the queue. An empty queue ends the
    /// request through FinalizeRequest.
    /// </summary>
    void ProceedToNextCommand()
    {
        if (currentCommand != null)
            queuedCommands.Remove(currentCommand);

        currentCommand = null;
        if (queuedCommands.Count > 0)
            currentCommand = queuedCommands.First();

        CurrentState = currentCommand == null ? State.Finished : State.PendingNextCommandExecution;
        if (CurrentState == State.Finished)
        {
            FinalizeRequest();
        }
    }

    void FinalizeRequest()
    {
        // Clears the requester's link to this request and releases the responder group.
        requester.currentTeamRequest = null;

        responderGroup.IsRespondingToTeamRequest = false;
        if (response == TeamRequestResponseType.HelperGroupSent)
            RejoinHelperGroup();

        if (requestFinalized != null)
            requestFinalized.Invoke(this);
    }

    /// <summary>
    /// Checks, in this order, the group's role, then its unit mix, then whether an infantry-only
    /// position fits. It returns the first failing reason, or None when the group can take the
    /// request.
    /// </summary>
    public TeamRequestResponseType CanGroupHandleRequest(UnitGroup group, Vec2 targetPosition, bool isInfantryOnly)
    {
        if (CheckUnitGroupType(group) == false)
            return TeamRequestResponseType.InvalidGroupType;

        bool unitsThresholdPassed = false;
        // The position only matters for infantry-only targets; in that case the group must contain
        // nothing but infantry.
        bool positionIsValid = !isInfantryOnly;
        switch (type)
        {
            case TeamRequestType.Minor:
                // Minor passes with enough healthy infantry or with any light tank or recon car.
                // For example, with a required count of 4, three healthy infantry and a recon car
                // still pass.
                bool hasEnoughMinorReinforcements = group.units.Count(u => u.IsInfantry() && !u.IsDeadOrDestroyed && !u.state.isSuffering) >= MultiplayerPrototype.instance.helpRequest.requiredMinorHelpInfantryCount;
                bool hasVehicleUnites = group.units.Any(u => u.Prototype.subtype == Subtype.LightTank || u.Prototype.subtype == Subtype.ReconCar);
                unitsThresholdPassed = hasEnoughMinorReinforcements || hasVehicleUnites;
                Debug.Log(string.Format("[SkirmishAI] Minor calc: infantry count {0}, has light tank {1}, infantryOnly {2}, has enough infantry {3}, suitable {4}.", @group.units.Count(u => u.IsInfantry() && !u.IsDeadOrDestroyed && !u.state.isSuffering), @group.units.Any(u => u.Prototype.subtype == Subtype.LightTank || u.Prototype.subtype == Subtype.LightTank), isInfantryOnly, hasEnoughMinorReinforcements, unitsThresholdPassed));
                if (unitsThresholdPassed && isInfantryOnly)
                {
                    positionIsValid = !group.units.Any(u => !u.IsInfantry());
                }
                break;
            case TeamRequestType.Major:
                // Major needs at least one medium or heavy tank, self-propelled anti-tank gun or
                // self-propelled artillery; infantry doesn't count.
                unitsThresholdPassed = group.units.Any(u => u.Prototype.subtype == Subtype.MediumTank || u.Prototype.subtype == Subtype.HeavyTank
                                                       || u.Prototype.subtype == Subtype.SPAntiTank || u.Prototype.subtype == Subtype.SPArtillery);

                if (unitsThresholdPassed && isInfantryOnly)
                {
                    positionIsValid = !group.units.Any(u => !u.IsInfantry());
                }
                break;
        }

        if (unitsThresholdPassed == false)
        {
            return TeamRequestResponseType.NoUnits;
        }

        if (positionIsValid == false)
            return TeamRequestResponseType.InvalidRequestPosition;

        return TeamRequestResponseType.None;
    }

    public bool CheckUnitGroupType(UnitGroup group)
    {
        // Classic games check the group's role in ClassicSkirmishAI: Capturer for Minor, Main for
        // Major. Other games check the UnitGroup type: Scout or Freelancer.
        if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic)
        {
            ClassicSkirmishAI skirmishAI = group.skirmishAI as ClassicSkirmishAI;
            ClassicSkirmishAI.GroupInfo targetGroup = (ClassicSkirmishAI.GroupInfo)skirmishAI.GroupInfoBases.Find(g => g.unitGroup == group);
            switch (type)
            {
                case TeamRequestType.Minor:
                    return targetGroup.groupType == ClassicSkirmishAI.SkirmishGroupType.Capturer;
                case TeamRequestType.Major:
                    return targetGroup.groupType == ClassicSkirmishAI.SkirmishGroupType.Main;
            }
        }
        else
        {
            switch (type)
            {
                case TeamRequestType.Minor:
                    return group.type == UnitGroup.UnitGroupType.Scout;
                case TeamRequestType.Major:
                    return group.type == UnitGroup.UnitGroupType.Freelancer;
            }
        }
        return false;
    }
    #endregion

    #region Command Initialization
    void InitializeAttackLocationRequest(Vector3 position)
    {
        // A single AttackMove command. On completion, OnCommandCompleted starts a wait of
        // attackWaitTime, and the request then finishes.
        GroupAITeamRequestCommand command = new GroupAITeamRequestCommand(UnitGroup.GroupAICommandType.AttackMove)
        {
            targetPoint = position,
            duration = MultiplayerPrototype.instance.helpRequest.attackWaitTime
        };
        command.completionDelegate += OnCommandCompleted;

        queuedCommands.Add(command);
    }

    void InitializeFlagRequest(ServerUnit capturable, TeamRequestAction requestType)
    {
        // Only the Classic branch below uses this command type; the other branch builds its
        // command through IssueFlagCommand.
        UnitGroup.GroupAICommandType commandType = requestType == TeamRequestAction.CaptureLocation
            ? UnitGroup.GroupAICommandType.CaptureFlagWithMove : UnitGroup.GroupAICommandType.DefendFlag;


        var tempGroup = responderGroup.skirmishAI.GroupInfoBases.Find(g => g.unitGroup == responderGroup);
        UnitGroup.GroupAICommand newCommand = null;
        if (tempGroup is NormalSkirmishAI.GroupInfo)
        {
            var skirmishAI = responderGroup.skirmishAI as NormalSkirmishAI;
            NormalSkirmishAI.FlagInfo targetFlagBase = skirmishAI.flags.Find(f => f.unit == capturable);
            if (targetFlagBase != null)
                newCommand = ((NormalSkirmishAI.GroupInfo)tempGroup).IssueFlagCommand(targetFlagBase, true);

            // Clears the same capturable from other non-defender groups so that only the responder
            // goes after it.
            skirmishAI.GroupInfoBases.Where(g => g.unitGroup.type != UnitGroup.UnitGroupType.Defender && g.targetCapturable != null && g.targetCapturable.unit == capturable).ToList()
                .ForEach(g => { g.targetCapturable = null; });
        }
        else if (tempGroup is ClassicSkirmishAI.GroupInfo)
        {
            var skirmishAI = responderGroup.skirmishAI as ClassicSkirmishAI;
            var targetBase = skirmishAI.zeppelins.Find(z => z.unit == TargetCapturableUnit);
            var clasicTempGroup = (ClassicSkirmishAI.GroupInfo)tempGroup;
            newCommand = skirmishAI.ExecuteGroupCommand(clasicTempGroup, commandType, targetBase);

            //"release" all other target bases for the same capturable
            skirmishAI.GroupInfoBases.Where(g => (g as ClassicSkirmishAI.GroupInfo).groupType == ClassicSkirmishAI.SkirmishGroupType.Guard && g.targetCapturable != null && g.targetCapturable.unit == capturable).ToList()
                .ForEach(g => { g.targetCapturable = null; });
        }

        if (newCommand != null)
        {
            // Added before the wrapper is built. Delegates are immutable, so the copy
            // constructor's delegate only includes this handler because it was added first.
            newCommand.completionDelegate += unitGroup =>
            {
                isWaitingForCaptureFinish = true;
            };

            // When no command was produced, nothing is queued and ProcessRequest finishes the
            // request at once.
            queuedCommands.Add(new GroupAITeamRequestCommand(newCommand));
        }
    }

    GroupAITeamRequestCommand GetMoveOutOfEngagementCommand(Vector3 position)
    {
        GroupAITeamRequestCommand command =
                    new GroupAITeamRequestCommand(UnitGroup.GroupAICommandType.Move)
                    {
                        targetPoint = position,
                        waitTimeEnd = MultiplayerPrototype.instance.helpRequest.moveOutOfEngagementTime
                    };
        command.completionDelegate += unitGroup => ProceedToNextCommand();
        return command;
    }

    /// <summary>
    /// Length of the regroup wait after an airstrike-backed request: defendWaitTime for flag
    /// actions, attackWaitTime for attacks, and 0 otherwise.
    /// </summary>
    private float GetWaitTimeByRequestType()
    {
        float waitTime = 0f;
        switch (action)
        {
            case TeamRequestAction.DefendLocation:
            case TeamRequestAction.CaptureLocation:
                waitTime = MultiplayerPrototype.instance.helpRequest.defendWaitTime;
                break;
            case TeamRequestAction.AttackAtLocation:
                waitTime = MultiplayerPrototype.instance.helpRequest.attackWaitTime;
                break;
        }
        return waitTime;
    }
    #endregion

    #region Helper Group & Airstrikes

    class GroupAITeamRequestCommand : UnitGroup.GroupAICommand
    {
        /// <summary>
        /// Length of the wait that OnCommandCompleted starts after the command completes; 0 means
        /// no wait.
        /// </summary>
        public float duration;
        public float elapsedWaitTime;
        public float waitTimeEnd = -1;

        public GroupAITeamRequestCommand(UnitGroup.GroupAICommandType commandType)
            : base(commandType)
        {

        }

        /// <summary>
        /// Copies the fields of a command built elsewhere, including its completion delegate, so
        /// the copy's completion runs the same handlers.
        /// </summary>
        public GroupAITeamRequestCommand(UnitGroup.GroupAICommand groupAICommand)
        {
            this.commandType = groupAICommand.commandType;
            this.targetPoint = groupAICommand.targetPoint;
            this.targetUnit = groupAICommand.targetUnit;
            this.targetUnitGroup = groupAICommand.targetUnitGroup;
            this.direction = groupAICommand.direction;
            this.targetPathName = groupAICommand.targetPathName;
            this.completionDelegate = groupAICommand.completionDelegate;
            this.offensive = groupAICommand.offensive;
            this.moveMode = groupAICommand.moveMode;
        }

        public GroupAITeamRequestCommand(UnitGroup.GroupAICommandType commandType, float duration) : base(commandType)
        {
            this.duration = duration;
        }

    }

    class GroupAIAirstrike
    {
        /// <summary>
        /// COUNT stays only until the constructor sets the real aircraft type.
        /// </summary>
        public AircraftType airstrikeType = AircraftType.COUNT;

        public Vector3 airstrikePosition;

        public List<ServerUnit> arrivingParachuters = new List<ServerUnit>();

        public float waitTimeEnd = -1;

        public bool regroupTimerInProgress;

        public GroupAIAirstrike(AircraftType airstrikeType, Vector3 airstrikePosition)
        {
            this.airstrikeType = airstrikeType;
            this.airstrikePosition = airstrikePosition;
        }
    }

    bool CanSendHelperUnits(bool infantryOnly)
    {
        return GetHelperUnits(sourceGroup, infantryOnly) != null;
    }

    public static bool CanSendParatroopers(Player player)
    {
        return player.IsAircraftAvaliable(AircraftType.ParatrooperPlane) && player.CanCallAirSupport(AircraftType.ParatrooperPlane, true);
    }

    /// <summary>
    /// Chooses units to lend from the source group, or returns null when it can't. Infantry-only
    /// requests take 1.5 times the required infantry, truncated, with no tank: 4 becomes 6.
    /// Otherwise one medium tank plus the required count is taken, skipping tank crews.
    /// </summary>
    public static List<ServerUnit> GetHelperUnits(UnitGroup sourceGroup, bool infantryOnly)
    {
        int infantryCount = infantryOnly
            ? (int)(MultiplayerPrototype.instance.helpRequest.requiredMinorHelpInfantryCount * 1.5f)
            : MultiplayerPrototype.instance.helpRequest.requiredMinorHelpInfantryCount;

        List<ServerUnit> units = new List<ServerUnit>();
        if (!infantryOnly)
        {
            ServerUnit tank = sourceGroup.units.Find(u => u.prototype.subtype == Subtype.MediumTank);
            if (tank == null)
                return null;
            units.Add(tank);
        }

        List<ServerUnit> infantries = sourceGroup.units.Where(u => u.IsInfantry() && !(u.prototype.subtype == Subtype.TankCrew)).ToList();
        if (infantries.Count < infantryCount)
            return null;

        int picked = 0;
        while (picked < infantryCount)
        {
            // Picks are random; each chosen unit is removed from the pool so it can't be picked
            // twice.
            var unit = infantries.RandomElement();
            if (unit != null)
            {
                units.Add(unit);
                infantries.Remove(unit);
                picked++;
            }
        }

        // Refuses if lending would leave less than mainGroupRemainingUnitRatio of the active
        // count. For example, with 20 active and a ratio of 0.5, the units taken may count for at
        // most 10.
        if (sourceGroup.GetActiveUnitCount(true, false) - UnitGroup.GetUnitCount(units) < sourceGroup.GetActiveUnitCount(true, false) * MultiplayerPrototype.instance.helpRequest.mainGroupRemainingUnitRatio)
            return null;

        return units;
    }

    /// <summary>
    /// Returns every helper unit to the recorded source group, skipping dead ones, and reapplies
    /// the source group's current command to them.
    /// </summary>
    void RejoinHelperGroup()
    {
        if (sourceGroup == null)
            return;

        var units = new List<ServerUnit>();

        // Walks backwards because RemoveUnit shrinks the list being iterated.
        for (int i = requesterHelperGroup.units.Count - 1; i > -1; i--)
        {
            ServerUnit serverUnit = requesterHelperGroup.units[i];

            units.Add(serverUnit);
            requesterHelperGroup.RemoveUnit(serverUnit);
        }

        sourceGroup.BeginAddUnits();
        foreach (var unit in units)
        {
            if (unit == null || unit.IsDeadOrDestroyed)
                continue;

            sourceGroup.AddUnit(unit, true);
        }
        sourceGroup.EndAddUnits();
        sourceGroup.ExecuteCurrentCommandOnNewUnits(units);
    }

    /// <summary>
    /// Moves the chosen units from the source into the helper group and remembers the source so
    /// RejoinHelperGroup can return them later.
    /// </summary>
    bool DetachHelperGroup(UnitGroup sourceGroup, UnitGroup targetHelperGroup, bool infantryOnly)
    {
        List<ServerUnit> units = GetHelperUnits(sourceGroup, infantryOnly);
        if (units == null)
            return false;
        this.sourceGroup = sourceGroup;

        foreach (ServerUnit unit in units)
        {
            sourceGroup.RemoveUnit(unit);
        }

        targetHelperGroup.BeginAddUnits();
        foreach (ServerUnit unit in units)
        {
            targetHelperGroup.AddUnit(unit, true);
        }
        targetHelperGroup.EndAddUnits();

        return true;
    }
    #endregion

    #region Hooks
    /// <summary>
    /// Starts the current command's duration wait, if it has one. With an airstrike pending, a
    /// regroup timer starts instead. With no wait at all, it moves straight to the next command.
    /// </summary>
    public void OnCommandCompleted(UnitGroup unitGroup)
    {
        if (currentCommand != null && currentCommand.duration != 0)
            currentCommand.waitTimeEnd = currentCommand.duration;

        if (airstrikeCommand != null)
        {
            airstrikeCommand.waitTimeEnd = GetWaitTimeByRequestType();
            airstrikeCommand.regroupTimerInProgress = true;
        }
        else if (IsWaiting == false)
            ProceedToNextCommand();
    }

    /// <summary>
    /// Adds landed infantry to the helper group, but only if the unit belongs to this request's
    /// airstrike.
    /// </summary>
    public void OnParachutersLanded(ServerUnit arrivingUnit, UnitCommand command)
    {
        if (!arrivingUnit.prototype.IsInfantry())
            return;

        if (airstrikeCommand == null || !airstrikeCommand.arrivingParachuters.Contains(arrivingUnit))
        {
            return;
        }

        // The first arrival gives the empty helper group a DefensePoint command at the drop
        // position; later arrivals join that command.
        if (requesterHelperGroup.units.Count == 0)
        {
            UnitGroup.GroupAICommand newCommand = new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefensePoint)
            {
                targetPoint = airstrikeCommand.airstrikePosition
            };
            requesterHelperGroup.ExecuteCommand(newCommand, true, false);
        }

        requesterHelperGroup.AddUnit(arrivingUnit, false);
        requesterHelperGroup.ExecuteCurrentCommandOnNewUnit(arrivingUnit);
    }
    #endregion
}
