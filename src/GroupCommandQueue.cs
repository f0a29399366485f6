using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps group commands that reach units busy with an earlier group order, and releases them from
/// ServerUpdate once the units are idle.
/// </summary>
class GroupCommandQueue
{
    /// <summary>
    /// One deferred group order, with the units it was given to and the player who issued it,
    /// checked again on release.
    /// </summary>
    class QueueRecord
    {
        internal UnitCommand command;
        internal List<ServerUnit> selectionList;
        internal PlayerId requester;
    }

    // Defines the order in which default commands have to be evaluated for targets selected in a mass command
    static readonly UnitCommandType[] commandPriorities = new UnitCommandType[]
    {
        UnitCommandType.Heal,               // Highest (executed first)
        UnitCommandType.Repair,
        UnitCommandType.RequestRescueTow,
        UnitCommandType.AmmoResupply,
        UnitCommandType.FuelResupply,
        UnitCommandType.DeployBridge,
        UnitCommandType.AttackUnit,
        UnitCommandType.LoadUnit,
        UnitCommandType.RequestTow,
        UnitCommandType.FollowUnit,         // Lowest (executed last)
    };

    // List of commands executed one frame late (when we have the target cached locally).
    List<QueueRecord> commandQueue = new List<QueueRecord>();
    /// <summary>
    /// Units already claimed by an older queued record this frame. It is rebuilt on every
    /// ServerUpdate so newer records do not start on units that older ones still wait for.
    /// </summary>
    HashSet<ServerUnit> busyUnits = new HashSet<ServerUnit>();

    #region Player
 
    private UnitCommand                 lastIssuedPlayerCommand;
    private List<ServerUnit>            lastIssuedPlayerCommandSelection;
    private float                       lastIssuedPlayerCommandTime;

    private const float 				similarCommandRange = 2.5f;
    private const float 				similarCommandRangeSqr = similarCommandRange * similarCommandRange;
    private const float 				commandSimilarityDuration = 3f;

    // Function checks whether the recently issued group command is similar enough to the new one to be discarded (i.e. it caused the units to rotate, so we can throw away the latter command)
    void AddGroupMovement(List<ServerUnit> selection, UnitCommand ucmd)
    {
        if (ucmd.IsGroupMovementType())
        {
			// A repeat of the same movement type is dropped when it comes within 3 seconds, lands
			// within 2.5 units of the last target, names the same target unit and goes to the same
			// selection in the same order. A forced command never counts as a repeat of an
			// unforced one.
			if (lastIssuedPlayerCommand != null && lastIssuedPlayerCommand.commandType == ucmd.commandType && (! ucmd.forceCommand || lastIssuedPlayerCommand.forceCommand)
				&& lastIssuedPlayerCommandSelection != null
				&& MonoBehaviourSingleton<GameLogic>.instance.elapsedTime - lastIssuedPlayerCommandTime < commandSimilarityDuration
				&& lastIssuedPlayerCommand.targetUnit == ucmd.targetUnit
				&& (lastIssuedPlayerCommand.targetPoint - ucmd.targetPoint).sqrMagnitude < similarCommandRangeSqr
				&& selection.Count == lastIssuedPlayerCommandSelection.Count)
            {
                bool sameSelection = true;
                // The selections are compared by position, so the same units listed in a different
                // order count as a new command.
                for (int i = 0, c = selection.Count; i < c; ++i)
                {
                    if (selection[i] != lastIssuedPlayerCommandSelection[i])
                    {
                        sameSelection = false;
                        break;
                    }
                }
                if (sameSelection)
                {
                    // Refreshing the time lets a run of repeated clicks keep folding into the
                    // first command.
                    lastIssuedPlayerCommandTime =MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
                    return;
                }
            }
			// The selection list is stored by reference, and RemoveUnitFromGroups can later
			// shorten it through the queued record that shares it.
			lastIssuedPlayerCommand = ucmd;
			lastIssuedPlayerCommandSelection = selection;
            lastIssuedPlayerCommandTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

            if (ucmd.commandType == UnitCommandType.Scatter)
            {
                MovementGroup.CreatePlayerScatter(selection, ucmd);
            }
            else
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreatePlayerMovement(selection, ucmd));
            }
        }
        else if (ucmd.IsGroupActionType())
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(ActionGroup.CreatePlayerAction(selection, ucmd));
        }
        else if (ucmd.IsSelectiveGroupActionType())
        {
            ExecuteSelectiveGroupCommand(selection, ucmd);
        }
        else if (ucmd.IsGroupLandingType())
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(LandingGroup.CreateLandingAction(selection, ucmd));
        }
    }

    /// <summary>
    /// Resolves the index list to controllable units, then either queues the command or runs it
    /// now. It returns false when no unit is valid or no default action fits the target.
    /// </summary>
    internal bool AddGroupMovement(List<int> selectionIndices, UnitCommand ucmd, PlayerId owner)
    {
        // if already queued, any new command needs to be queued as well
        bool queueCommand = ucmd.flags.HasFlag(CommandFlags.QueueCommand); 
        // A queued command is held back only when at least one selected unit is running a group
        // command. With every unit group-idle it runs at once, even with the queue flag set.
        bool insertCommandToQueue = false;

		List<ServerUnit> selection = new List<ServerUnit>();

        MovementGroup commonGroup = null;
        // Stays true only while every valid unit belongs to one and the same movement group. That
        // group is then told its next order came from the queue.
        bool clear = true;
        for (int i = 0, c = selectionIndices.Count; i < c; ++i)
        {
		    ServerUnit unit;
            if (MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(selectionIndices[i], out unit) && IsValidUnit(unit, owner, ucmd.commandType))
            {
                if (!IsGroupIdle(unit))
                {
                    insertCommandToQueue = queueCommand;
                }
                selection.Add(unit);
                if (clear)
                {
                    if(unit.movementGroup == null)
                    {
                        clear = false;
                    }
                    else if(commonGroup == null)
                    {
                        commonGroup = unit.movementGroup;
                    }
                    else if (unit.movementGroup != commonGroup)
                    {
                        clear = false;
                    }
                }
            }
        }

        if (selection.Count <= 0)
        {
            return false;
        }

        ucmd = PreprocessCommand(ucmd, selection);

        // A Default command that none of the selected units could turn into a real action is
        // dropped.
        if (ucmd.commandType == UnitCommandType.Default)
        {
            return false;
        }

		// PreprocessCommand returns Stop when a unit has already handled the default itself. That
		// counts as success, and nothing is issued to the group.
		if (ucmd.commandType == UnitCommandType.Stop)
		{
			return true;
		}

        if (ucmd.IsSingularGroupActionType())
        {
            // When no single action could be set up, the command goes on to the general
            // queue-or-execute path below.
            if (SingularActionGroup.CreateSingularPlayerAction(selection, ucmd, insertCommandToQueue))
            {
                return true;
            }
        }

        if (insertCommandToQueue) // we were given command while one was already being processed
        {
            // New records go at the front. ServerUpdate walks from the end, so the oldest record
            // is released first.
            commandQueue.Insert(0, new QueueRecord { command = ucmd, selectionList = selection, requester = owner });

            // A zero target point means the command has no point target. Such commands raise no
            // insert or remove event for queue markers.
            if (ucmd.targetPoint != Vector3.zero)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnInsertQueuedGroupCommandEvent(selection, ucmd.targetPoint));
                if (clear && commonGroup != null)
                {
                    commonGroup.SetCommandToQueueOriginated();
                }
            }
        }
        else
        {
            if (ucmd.IsSelectiveGroupActionType())
            {
                if (ucmd.BreaksGroupMovement())
                {
                    RemoveUnitsFromGroups(selection);
                }
                ExecuteSelectiveGroupCommand(selection, ucmd);
            }
            else
            {
                if (ucmd.BreaksGroupMovement())
                {
                    RemoveUnitsFromGroups(selection);
                }

                if (ucmd.flags.HasFlag(CommandFlags.QueueCommand))
                {
                    ucmd.flags |= CommandFlags.GroupQueueOriginated;
                }
                AddGroupMovement(selection, ucmd);
            }
        }

        return true;
    }

    internal void RemoveUnitsFromGroups(List<ServerUnit> selection)
    {
        for (int i = 0, c = selection.Count; i < c; ++i)
        {
            RemoveUnitFromGroups(selection[i]);
        }
    }

    internal void RemoveUnitFromGroups(ServerUnit unit)
    {
        if (unit == null)
        {
            return;
        }

        unit.LeaveMovementGroup();
        
        // Pull the unit out of every queued command
        for (int i = commandQueue.Count - 1; i >= 0; --i)
        {
            // Records whose selection ends up empty stay in the queue until ServerUpdate drops
            // them as having no valid unit.
            commandQueue[i].selectionList.Remove(unit);
        }

        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnRemoveUnitFromGroupCommandsEvent(unit));
    }
    #endregion

    #region Logic

    /// <summary>
    /// Position in commandPriorities, where a lower index wins. Commands not in the list get
    /// int.MaxValue and can never replace a listed one.
    /// </summary>
    int GetCommandPriority(UnitCommandType command)
    {
        for (int i = 0; i < commandPriorities.Length; ++i)
        {
            if (commandPriorities[i] == command)
            {
                return i;
            }
        }
        return int.MaxValue;
    }

    UnitCommand PreprocessCommand(UnitCommand ucmd, List<ServerUnit> selection)
    {
        // Convert default to some actual unit command, by querying selected units for most "important" action they could do with the target
        if (ucmd.commandType == UnitCommandType.Default)
        {
            if (ucmd.targetUnit != null)
            {
                int bestPriority = int.MaxValue;
                bool forceAction = false;
                for (int i = 0, c = selection.Count; i < c; ++i)
                {
                    var unit = selection[i];

					// Once one unit reports Processed, forceAction is passed on to every later
					// unit, and the priority search stops.
					if (unit.PreProcessDefaultCommand(ucmd, forceAction) == ServerUnit.CommandResult.Processed)
					{
						forceAction = true;
					}

                    if (forceAction)
                    {
                        continue;
                    }

                    UnitCommandType unitDefault = unit.GetDefaultCommand(ucmd.targetUnit);
                    int unitPriority = GetCommandPriority(unitDefault);

                    // A strict less-than means that on equal priority the earliest unit in the
                    // selection keeps its choice.
                    if (unitPriority < bestPriority)
                    {
                        ucmd.commandType = unitDefault;
                        bestPriority = unitPriority;
                    }
                }

				if (forceAction)
				{
					ucmd.commandType = UnitCommandType.Stop;
					return ucmd;
				}
            }
            else
            {
                ucmd.commandType = UnitCommandType.MoveToPoint;
            }

            // After determining the right action, set the group flag (so group doesn't repeat target query on each unit)
            ucmd.flags |= CommandFlags.GroupDefault;
        }

        return ucmd;
    }

    bool IsValidUnit(ServerUnit unit, PlayerId owner, UnitCommandType cmd)
    {
        // Scatter applies only to infantry. Note that this check reads the unit before the null
        // test below it.
        if (cmd == UnitCommandType.Scatter && !unit.IsInfantry())
        {
            return false;
        }
        return unit != null && !unit.isDead && !unit.HasMasterUnit() && GameLogic.CanControl(unit, owner);
    }
    
    internal static bool IsGroupIdle(ServerUnit unit)
    {
        return unit.currentCommand == null || unit.currentCommand.group == null;
    }

    #endregion

    #region Main

    internal void ServerUpdate()
    {
        busyUnits.Clear();
        // The loop goes backwards so RemoveAt(queueIndex) does not shift records that have not
        // been visited yet.
        for (int queueIndex = commandQueue.Count - 1; queueIndex >= 0; --queueIndex)
        {
            // For each group command in queue, check if the selected units are still around
            var queueRecord = commandQueue[queueIndex];

            bool canRemove = true;
            bool actedOnSelective = false;
            // Despite its name this flag means "remove the record". It begins true, so a record
            // with no valid units left is dropped, and it turns false as soon as a valid unit is
            // found.
            bool atLeastOneValid = true;

            for (int i = 0, c = queueRecord.selectionList.Count; i < c; ++i)
            {
                var unit = queueRecord.selectionList[i];
                if (IsValidUnit(unit, queueRecord.requester, queueRecord.command.commandType))
                {
                    atLeastOneValid = false;
                    bool isIdle = GroupCommandQueue.IsGroupIdle(unit);
                    if (queueRecord.command.IsSingularGroupActionType())
                    {
                        // A singular action needs only one member that is idle and not claimed by
                        // an older record. The first such member ends the scan.
                        actedOnSelective = isIdle && !busyUnits.Contains(unit);
                        canRemove = false; // do not remove at this point (need to check for all selected units)

                        if (actedOnSelective)
                        {
                            break; // we found command target, so we don't care about other queued commands or units 
                        }
                    }
                    else
                    {
                        if (!isIdle || busyUnits.Contains(unit)) // If any of the units is busy, the group is still busy
                        {
                            canRemove = false;
                        }
                        // Claiming the units here keeps newer records that share them waiting
                        // until this one has run.
                        busyUnits.Add(unit);
                    }
                }
            }

            if (actedOnSelective)
            {
                // Find the closest idle member and issue the command
                if (SingularActionGroup.CreateSingularPlayerAction(queueRecord.selectionList, queueRecord.command, true))
                {
                    // When no idle member could take the action, the record stays queued and is
                    // tried again next update.
                    atLeastOneValid = true;
                }
            }
            else if(canRemove)
            {
                queueRecord.command.flags |= CommandFlags.GroupQueueOriginated; // Off we go!
                AddGroupMovement(queueRecord.selectionList, queueRecord.command);
                atLeastOneValid = true;
            }

            if (atLeastOneValid)
            {
                NotifyCommandRemoval(queueRecord);
                commandQueue.RemoveAt(queueIndex);
            }
        }
    }

    void NotifyCommandRemoval(QueueRecord queueRecord)
    {
        // With a singular action the marker event fires once the queue has any other record left.
        // Other commands need at least two records left.
        int threshold = 1;
        if (queueRecord.command.IsSingularGroupActionType())
        {
            threshold = 0;
        }

        if (commandQueue.Count > threshold && queueRecord.command.targetPoint != Vector3.zero && queueRecord.selectionList.Count > 0)
        {
            // Notify very first unit only (only one needs to render it)
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnRemoveQueuedGroupCommandEvent(queueRecord.selectionList[0]));
        }
    }

    #endregion

    // Action happens without creation of a movement group, so run them per unit
    private void ExecuteSelectiveGroupCommand(List<ServerUnit> selection, UnitCommand ucmd)
    {
        for (int i = 0, c = selection.Count; i < c; ++i)
        {
            var unit = selection[i];

            // Unit has to confirmed it wants to do given action
            UnitCommandType unitCommand = unit.GetDefaultCommand(ucmd.targetUnit);
            // Only units whose own default for the target matches the command take part. Others in
            // the selection are skipped without notice.
            if (unitCommand == ucmd.commandType)
            {
                if (ucmd.BreaksGroupMovement())
                {
                    unit.LeaveMovementGroup();
                }

                // Each unit gets its own clone, so changes one unit makes to its command do not
                // reach the others.
                UnitCommand command = UnitCommand.Clone(ucmd);
                unit.ExecuteCommand(command, true);
            }
        }
    }
}
