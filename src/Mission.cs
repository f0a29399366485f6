/*
 * Runs the server side of a scripted mission as a singleton component whose empty virtual hooks a
 * mission subclass overrides. Game systems report unit, group, chatter, tutorial and timer events
 * through the internal dispatch methods, which call the matching hook, then each live objective
 * logic, and in some cases the autotest listener. Most scripted unit and group orders are not
 * carried out at once but wrapped in named actions on a queue that ProcessCommands drains, so they
 * only take effect when that method is called. ServerUpdate copies the game frame counter,
 * compacts the objective list and fires frame-based timers that StartTimer and the DelayCall
 * helpers create. The remaining methods are direct wrappers over GameLogic, player state, weather,
 * camera and objective events, and most of them log and swallow exceptions instead of passing them
 * to the script.
 */
using KiteExternal;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Mission : MonoBehaviourSingleton<Mission>
{
    public class LocationSetup : MonoBehaviour { public virtual void OnMissionStart() { } }
    /// <summary>
    /// Every relayed event is passed to these logics in list order. DestroyObjective sets a slot to
    /// null rather than removing it, so an index stays valid while a dispatch loop is running. The
    /// loops below skip nulls, and ServerUpdate compacts the list before it loops over it.
    /// </summary>
    public List<ObjectiveLogic> objectives = new List<ObjectiveLogic>();

    [ReadOnly]
    public AircraftPrototypes[] airplanes = new AircraftPrototypes[0];

    [KiteSerializer.Transient]
    public AudioSource[] missionSounds = new AudioSource[0];

    public int year = 1939;
    public int month = 9;

    public bool vehicleLights;

    [Tooltip("MissionScript must have some sort of SkipCutscene() method")]
    public bool skipCutsceneInEditor;

    /// <summary>
    /// Copy of GameLogic's frame counter, taken at the start of each ServerUpdate. StartTimer and
    /// UpdateTimeEvents both measure against this copy, so a timer started between updates counts
    /// from the last update's frame, not from the live counter.
    /// </summary>
    protected int frameCount;

    public int secondStarThreshold;
    public int thirdStarThreshold;

    // TimeEvent
    internal List<TimeEvent> timeEvents = new List<TimeEvent>();

    // Aircraft delegate
    internal AircraftListenerDelegate aircraftlistener;
    /// <summary>
    /// Each listener field holds at most one delegate. The Set methods replace whatever was stored
    /// and the Reset methods clear it to null.
    /// </summary>
    internal AircraftListenerDelegate aircraftActionlistener;

    // Infantry to transport settings
    private const float layerThickness = 7.0f;
    /// <summary>
    /// Ring spacing for compressed formations in CreateUnit. Ring n has radius n times this value:
    /// 7 units per ring by default, and 2.5 when CompressedInfantryFormation is set.
    /// </summary>
    private const float infantryLayerThickness = 2.5f;
    /// <summary>
    /// Grid cell size for the uncompressed arrangement in CreateUnit. Columns are
    /// unitArrangementWidth apart across the location's rect, and rows are unitArrangementLength
    /// apart along the location's forward axis.
    /// </summary>
    private float unitArrangementLength = 10.0f;
    private float unitArrangementWidth = 10.0f;

    /// <summary>
    /// Ticked once per ServerUpdate. EnableCameraCutsceneMode resets it to the live camera position
    /// with angle 0 and zoom 1.
    /// </summary>
    internal ServerCamera cutsceneCamera = new ServerCamera();

    public Mission()
    {
    }

    /// <summary>
    /// Reads GameLogic's flag on every access instead of caching it, so a change takes effect at
    /// the next dispatch.
    /// </summary>
    private bool autotestEnabled
    {
        get { return GameLogic.instance.autotestEnabled; }
    }

    /// <summary>
    /// Start entry point. While a save game is loading it returns at once, so neither the subclass
    /// OnStart nor the SkillSystem and MissionHelper start-up runs. Otherwise OnStart runs first,
    /// and those two systems start only after the mission script's own setup.
    /// </summary>
    internal void ServerStart()
    {
        if (MetaGame.instance.IsLoadingSaveGame)
        {
            return;
        }

        OnStart();
        SkillSystem.instance.OnServerStart();
        MissionHelper.instance.OnServerStart();
    }

    /// <summary>
    /// Reached only through ServerStart, and only when no save game is loading.
    /// </summary>
    internal virtual void OnStart()
    {
    }

    /// <summary>
    /// Like most hooks below it, this is empty in this class. The matching dispatcher further down
    /// calls it before the objective logics receive the same event, so a mission override sees each
    /// event first.
    /// </summary>
    internal virtual void OnUnitDied(ServerUnit unit)
    {
    }

    internal virtual void OnUnitGotInCombat(ServerUnit unit)
    {
    }

    internal virtual void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
    {
    }

    internal virtual void OnUnitAbandoned(ServerUnit unit)
    {
    }

    internal virtual void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
    }

    internal virtual void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {
    }

    internal virtual void OnUnitEnteredBuilding(ServerUnit buildingUnit, ServerUnit unit)
    {
    }

    internal virtual void OnUnitEnteredGroundVehicle(ServerUnit vehicleUnit, ServerUnit unit)
    {
    }

    internal virtual void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
    }

    internal virtual void OnUnitGroupRetreated(UnitGroup unitGroup)
    {
    }

    internal virtual void OnUnitGroupSurrendered(UnitGroup unitGroup)
    {
    }

    internal virtual void OnUnitGroupStartedHelping(UnitGroup unitGroup)
    {
    }  

    internal virtual void OnUnitGroupFinishedHelping(UnitGroup helperGroup)
    {
    }

    /// <summary>
    /// Called from ServerUpdate after null objective slots are removed, and before the cutscene
    /// camera, the timers and the objectives are updated.
    /// </summary>
    protected virtual void OnServerUpdate()
    {
    }

    // called when the mission chatter queue is empty
    internal virtual void OnChatterEnded()
    {
    }

    internal virtual void OnAirCalled(ServerUnit unit)
    {
    }

    internal virtual void OnUnitGroupCalledAirSupport(UnitGroup callerGroup)
    {
    }

    internal virtual void OnSkipObjective()
    {
    }

    internal virtual void OnTutorialEvent(TutorialType type)
    {
    }

    internal virtual void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
    }

    internal virtual void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
    }

    internal virtual void OnSetControllerMode(bool state)
    {
    }

    internal virtual void OnTimerEnded(string name)
    {
    }

    internal virtual void OnAircraftCalledBack(ServerUnit unit)
    {
    }

    /// <summary>
    /// One queued scripted order. The name is used only to label an exception from the action in
    /// the log.
    /// </summary>
    private struct MissionCommand
    {
        internal string name;
        internal System.Action action;
    };

    /// <summary>
    /// First-in, first-out queue, so orders run in the order the script issued them.
    /// </summary>
    private Queue<MissionCommand> events = new Queue<MissionCommand>();

    /// <summary>
    /// Queues the action instead of running it. Everything the lambda captures, such as a location
    /// or group name, is resolved only when ProcessCommands runs it, not at the time of this call.
    /// </summary>
    internal void AddCommand(string name, System.Action action)
    {
        events.Enqueue(new MissionCommand
        {
            name = name,
            action = action
        });
    }

    /// <summary>
    /// Drains the queue completely. Because the loop checks Count again on every pass, any command
    /// that enqueues another (for example the name-based AttackMoveToLocation or TurnToPoint) has
    /// that second command run in the same drain. An exception from one action is logged with the
    /// command's name followed by "() ", and the remaining commands still run.
    /// </summary>
    internal void ProcessCommands()
    {
        while (events.Count > 0)
        {
            MissionCommand missionEvent = events.Dequeue();

            try
            {
                missionEvent.action();
            }
            catch (System.Exception e)
            {
                Debug.LogError(missionEvent.name + "() " + e);
            }
        }
    }

    /// <summary>
    /// Unlike the other dispatchers, this one notifies MissionHelper first, then the hook, then the
    /// autotest listener, and only then the objectives. A single try covers the whole sequence, so
    /// an exception from any step skips every listener after it for this death.
    /// </summary>
    internal void UnitDied(ServerUnit unit)
    {
        try
        {
            MissionHelper.instance.OnUnitDied(unit);
            OnUnitDied(unit);
            if (autotestEnabled)
            {
                MissionTest.instance.OnUnitDied(unit);
            }
            // The count is captured once. Objectives created by a listener during this loop are
            // appended past c and do not receive this event. Slots nulled by DestroyObjective
            // during the loop are skipped by the null check.
            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitDied(unit);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitDied() " + e);
        }
    }

    /// <summary>
    /// No autotest call here. Only the hook and the objective logics see units entering combat.
    /// </summary>
    internal void UnitGotInCombat(ServerUnit unit)
    {
        try
        {
            OnUnitGotInCombat(unit);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitGotInCombat(unit);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitGotInCombat() " + e);
        }
    }

    /// <summary>
    /// In this dispatcher the autotest listener runs after the objectives rather than before them.
    /// </summary>
    internal void UnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
    {
        try
        {
            OnUnitCapturedUnit(capturer, captured);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitCapturedUnit(capturer, captured);
                }
            }

            if (autotestEnabled)
            {
                MissionTest.instance.OnUnitCapturedUnit(capturer, captured);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitCapturedUnit() " + e);
        }
    }

    internal void UnitAbandoned(ServerUnit unit)
    {
        try
        {
            OnUnitAbandoned(unit);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitAbandoned(unit);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitCapturedUnit() " + e);
        }
    }

    /// <summary>
    /// The location is passed by name, unchanged, to every listener, so listeners compare it
    /// against their own location names.
    /// </summary>
    internal void UnitEnteredLocation(string locationName, ServerUnit unit)
    {
        try
        {
            OnUnitEnteredLocation(locationName, unit);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitEnteredLocation(locationName, unit);
                }
            }

            if (autotestEnabled)
            {
                MissionTest.instance.OnUnitEnteredLocation(locationName, unit);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitEnteredLocation() " + e);
        }
    }

    internal void UnitLeftLocation(string locationName, ServerUnit unit)
    {
        try
        {
            OnUnitLeftLocation(locationName, unit);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitLeftLocation(locationName, unit);
                }
            }

            if (autotestEnabled)
            {
                MissionTest.instance.OnUnitLeftLocation(locationName, unit);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitLeftLocation() " + e);
        }
    }

    /// <summary>
    /// Both the building and the entering unit are ServerUnits. The building is passed first to
    /// every listener.
    /// </summary>
    internal void UnitEnteredBuilding(ServerUnit buildingUnit, ServerUnit unit)
    {
        try
        {
            OnUnitEnteredBuilding(buildingUnit, unit);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitEnteredBuilding(buildingUnit, unit);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitEnteredBuilding() " + e);
        }
    }

    internal void UnitEnteredGroundVehicle(ServerUnit vehicleUnit, ServerUnit unit)
    {
        try
        {
            OnUnitEnteredGroundVehicle(vehicleUnit, unit);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitEnteredGroundVehicle(vehicleUnit, unit);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitEnteredGroundVehicle() " + e);
        }
    }

    /// <summary>
    /// Group-level dispatchers take the UnitGroup itself. Of the group dispatchers shown, this is
    /// the only one that also informs the autotest listener.
    /// </summary>
    internal void UnitGroupWipedOut(UnitGroup unitGroup)
    {
        try
        {
            OnUnitGroupWipedOut(unitGroup);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitGroupWipedOut(unitGroup);
                }
            }

            if (autotestEnabled)
            {
                MissionTest.instance.OnUnitGroupWipedOut(unitGroup);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitGroupWipedOut() " + e);
        }
    }

    internal void UnitGroupRetreated(UnitGroup unitGroup)
    {
        try
        {
            OnUnitGroupRetreated(unitGroup);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitGroupRetreated(unitGroup);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitGroupRetreated() " + e);
        }
    }

    internal void UnitGroupSurrendered(UnitGroup unitGroup)
    {
        try
        {
            OnUnitGroupSurrendered(unitGroup);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitGroupSurrendered(unitGroup);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("UnitGroupSurrendered() " + e);
        }
    }

    /// <summary>
    /// The dispatcher name and the hook name differ here: the hook called is
    /// OnUnitGroupCalledAirSupport.
    /// </summary>
    internal void UnitGroupCalledForAirSupport(UnitGroup callerGroup)
    {
        try
        {
            OnUnitGroupCalledAirSupport(callerGroup);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitGroupCalledAirSupport(callerGroup);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitGroupRetreated() " + e);
        }
    }

    internal void UnitGroupStartedHelping(UnitGroup unitGroup)
    {
        try
        {
            OnUnitGroupStartedHelping(unitGroup);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitGroupStartedHelping(unitGroup);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnUnitGroupRetreated() " + e);
        }
    }

    internal void UnitGroupFinishedHelping(UnitGroup helperGroup)
    { 
        try
        {
            OnUnitGroupFinishedHelping(helperGroup);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnUnitGroupFinishedHelping(helperGroup);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("UnitGroupFinishedHelping() " + e);
        }
    }

    /// <summary>
    /// Per-update entry point. Its order matters: the frame copy comes first so that timers compare
    /// against this frame, and null objective slots are removed before anything iterates the list.
    /// A timer that fires at this frame runs its delegate and the OnTimerEnded listeners before the
    /// objectives' OnServerUpdate. One try wraps everything, so an exception ends the rest of this
    /// update.
    /// </summary>
    internal void ServerUpdate()
    {
        try
        {
            frameCount = GameLogic.instance.frameCount;

            // Compaction happens here, outside any dispatch loop, which is why DestroyObjective
            // only nulls slots.
            this.objectives.RemoveAll(item => item == null);

            OnServerUpdate();
            this.cutsceneCamera.ServerUpdate();
            UpdateTimeEvents();

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnServerUpdate();
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnServerUpdate() " + e);
        }
    }

    /// <summary>
    /// For each due event, its own delegate runs before the TimerEnded dispatch. If a delegate
    /// starts a new timer, the Add appends past index i, so RemoveAt(i) still removes the event
    /// that fired and the new one is not visited until the next update. An exception from OnEnd is
    /// not caught here. It reaches ServerUpdate's catch, the event stays in the list, and it fires
    /// again on the next update.
    /// </summary>
    private void UpdateTimeEvents()
    {
        // Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        // An event fires once frameCount reaches or passes its target, so a target frame that
        // ServerUpdate never sees exactly still fires on the next check.
        for (int i = timeEvents.Count - 1; i >= 0; i--)
        {
            if (timeEvents[i].frameCount <= frameCount)
            {
                timeEvents[i].OnEnd();
                TimerEnded(timeEvents[i].name);
                timeEvents.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Called when the mission chatter queue is empty. MissionChatterDequeue runs only after every
    /// listener, so any chatter a listener queues through MissionChatter is already in
    /// MissionHelper's queue at that point.
    /// </summary>
    internal void ChatterEnded()
    {
        try
        {
            OnChatterEnded();

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnChatterEnded();
                }
            }

            if (autotestEnabled)
            {
                MissionTest.instance.OnChatterEnded();
            }

            MissionHelper.instance.MissionChatterDequeue();
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnChatterEnded() " + e);
        }
    }

    internal void AirCalled(ServerUnit unit)
    {
        try
        {
            OnAirCalled(unit);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnAirCalled(unit);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnAirCalled " + e);
        }
    }

    internal void SkipObjective()
    {
        try
        {
            OnSkipObjective();

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnSkipObjective();
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnSkipObjective " + e);
        }
    }

    internal void TutorialEvent(TutorialType type)
    {
        try
        {
            OnTutorialEvent(type);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnTutorialEvent(type);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnTutorialEvent " + e);
        }
    }

    /// <summary>
    /// The event type is disabled in MissionHelper before any listener runs, so listeners already
    /// see it disabled.
    /// </summary>
    internal void TutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
        try
        {
            MissionHelper.instance.DisableServerEvent(type);

            OnTutorialServerEvent(type, unit);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnTutorialServerEvent(type, unit);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnTutorialServerEvent " + e);
        }
    }

    internal void TutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
        try
        {
            MissionHelper.instance.DisableServerEvent(type);

            OnTutorialServerEventExecuteCommand(type, unit, commandType);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnTutorialServerEventExecuteCommand(type, unit, commandType);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnTutorialServerEvent " + e);
        }
    }

    internal void SetControllerMode(bool state)
    {
        try
        {
            OnSetControllerMode(state);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnSetControllerMode(state);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("OnSetControllerMode " + e);
        }
    }

    /// <summary>
    /// Reached from UpdateTimeEvents with the timer's name. DelayCall timers carry generated names
    /// such as "DelayCall_1.5s", so a listener that matches on names also sees those.
    /// </summary>
    internal void TimerEnded(string name)
    {
        try
        {
            OnTimerEnded(name);

            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] != null)
                {
                    this.objectives[i].OnTimerEnded(name);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("TimerEnded " + e);
        }
    }

    /// <summary>
    /// Unlike the other dispatchers, nothing here catches an exception, so one thrown by the hook
    /// or by an objective reaches the caller.
    /// </summary>
    internal void AircraftCalledBack(ServerUnit unit)
    {
        OnAircraftCalledBack(unit);

        for (int i = 0, count = this.objectives.Count; i < count; i++)
        {
            if (this.objectives[i] != null)
            {
                this.objectives[i].OnAircraftCalledBack(unit);
            }
        }
    }

    /// <summary>
    /// The group is looked up by name when the command runs, and an unknown name throws there and
    /// is logged by ProcessCommands. With the Directional flag, the location's yaw in degrees is
    /// passed as the facing: a location rotated 90 degrees about Y gives 90. Without the flag the
    /// facing is 0. A maxUnitsInARowInFormation of -1 is passed through unchanged.
    /// </summary>
    public void MoveToLocation(string group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null, int maxUnitsInARowInFormation = -1)
    {
        AddCommand("MoveToLocation", () =>
        {
            var location = GameLogic.instance.GetLocation(locationName);

            // Convert from unity to kite degree convention.
            var locationDir = 0.0f;
            if (moveMode.HasFlag(MoveMode.Directional))
                locationDir = location.rotation.eulerAngles.y;
            GameLogic.instance.unitGroups[group].MoveToPoint(location.position, completionDelegate, moveMode, locationDir, maxUnitsInARowInFormation);
        });
    }

    /// <summary>
    /// Same as the name-based overload, but the Location and group are already resolved, so no
    /// lookup happens when the command runs.
    /// </summary>
    public void MoveToLocation(UnitGroup group, Location location, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null, int maxUnitsInARowInFormation = -1)
    {
        AddCommand("MoveToLocation", () =>
        {
            // Convert from unity to kite degree convention.
            var locationDir = 0.0f;
            if (moveMode.HasFlag(MoveMode.Directional))
                locationDir = location.rotation.eulerAngles.y;
            group.MoveToPoint(location.position, completionDelegate, moveMode, locationDir, maxUnitsInARowInFormation);
        });
    }

    /// <summary>
    /// The single-unit variant builds a MoveToPoint command directly and takes no facing. The
    /// blockOverride and the extra flags both come from the move mode through UnitGroup's helpers,
    /// and |= keeps whatever flags the UnitCommand constructor already set.
    /// </summary>
    public void MoveToLocation(ServerUnit unit, string locationName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        AddCommand("MoveToLocation", () =>
        {
            var location = GameLogic.instance.GetLocation(locationName);

            var command = new UnitCommand(UnitCommandType.MoveToPoint);
            command.blockOverride = UnitGroup.GetBlockOverride(moveMode);
            command.flags |= UnitGroup.GetCommandFlags(moveMode);
            command.targetPoint = location.position;
            command.CompletionDelegate = completionDelegate;
            unit.ExecuteCommand(command);
        });
    }

    public void MoveToLocation(ServerUnit unit, Location location, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        AddCommand("MoveToLocation", () =>
        {
            var command = new UnitCommand(UnitCommandType.MoveToPoint);
            command.blockOverride = UnitGroup.GetBlockOverride(moveMode);
            command.flags |= UnitGroup.GetCommandFlags(moveMode);
            command.targetPoint = location.position;
            command.CompletionDelegate = completionDelegate;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// Same command shape as the single-unit MoveToLocation, with a target point given directly
    /// instead of a location.
    /// </summary>
    public void MoveToPoint(ServerUnit unit, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        AddCommand("MoveToPoint", () =>
        {
            var command = new UnitCommand(UnitCommandType.MoveToPoint);
            command.blockOverride = UnitGroup.GetBlockOverride(moveMode);
            command.flags |= UnitGroup.GetCommandFlags(moveMode);
            command.targetPoint = targetPoint;
            command.CompletionDelegate = completionDelegate;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// Group moves to a raw point always pass facing 0 and row limit -1, whether or not Directional
    /// is set in moveMode.
    /// </summary>
    public void MoveToPoint(UnitGroup group, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("MoveToPoint", () =>
        {
            group.MoveToPoint(targetPoint, completionDelegate, moveMode, 0.0f, -1);
        });
    }

    public void MoveToPoint(string groupName, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("MoveToPoint", () =>
        {
            var group = GameLogic.instance.unitGroups[groupName];
            group.MoveToPoint(targetPoint, completionDelegate, moveMode, 0.0f, -1);
        });
    }

    /// <summary>
    /// If the path name does not resolve, the command does nothing and logs nothing.
    /// </summary>
    public void MoveOnPath(ServerUnit unit, string pathName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        AddCommand("MoveOnPath", () =>
        {
            var path = GameLogic.instance.GetPath(pathName);
            if (path != null)
            {
                unit.SetPatrolPath(UnitCommandType.MoveOnPath, path, moveMode, null, completionDelegate);
            }
        });
    }

    /// <summary>
    /// The group resolves the path name itself, and the group is looked up when the command runs.
    /// </summary>
    public void MoveOnPath(string group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("MoveOnPath", () =>
        {
            GameLogic.instance.unitGroups[group].MoveOnPath(pathName, completionDelegate, moveMode);
        });
    }

    public void MoveOnPath(UnitGroup group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("MoveOnPath", () =>
        {
            group.MoveOnPath(pathName, completionDelegate, moveMode);
        });
    }

    /// <summary>
    /// SetBasePath passes true as its second argument, while SetBaseLocation below passes false and
    /// a facing of 0.
    /// </summary>
    public void SetBasePath(string group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("SetBasePath", () =>
        {
            GameLogic.instance.unitGroups[group].SetBasePath(pathName, true, moveMode, completionDelegate);
        });
    }

    public void SetBasePath(UnitGroup group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("SetBasePath", () =>
        {
            group.SetBasePath(pathName, true, moveMode, completionDelegate);
        });
    }

    /// <summary>
    /// The location is resolved only when the command runs. Only its position is used, and its
    /// rotation is ignored.
    /// </summary>
    public void SetBaseLocation(string group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("SetBaseLocation", () =>
        {
            var location = GameLogic.instance.GetLocation(locationName);
            GameLogic.instance.unitGroups[group].SetBaseLocation(location.position, false, moveMode, 0f, completionDelegate);
        });
    }

    public void SetBaseLocation(UnitGroup group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("SetBaseLocation", () =>
        {
            var location = GameLogic.instance.GetLocation(locationName);
            group.SetBaseLocation(location.position, false, moveMode, 0f, completionDelegate);
        });
    }

    /// <summary>
    /// The arguments are checked when Hitch is called, not when the command runs. A unit that dies
    /// after this check but before ProcessCommands is not checked again.
    /// </summary>
    public void Hitch(ServerUnit unit, ServerUnit towedUnit, HitchOptions options = HitchOptions.None, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        if (unit == null || towedUnit == null || unit.isDestroyed || !unit.IsAlive() || towedUnit.isDestroyed || !towedUnit.IsAlive())
        {
            Debug.LogWarning("Invalid parameters: Hitch(ServerUnit, ServerUnit, HitchOptions, UnitCommand.UnitCommandDelegate).");
            return;
        }

        AddCommand("Hitch", () =>
        {
            InstaHitch(unit, towedUnit, options, completionDelegate);
        });
    }

    /// <summary>
    /// Runs immediately, without the queue, and Hitch's queued command calls it. Only
    /// TeleportTrailer and TeleportTractor move anything and add CommandFlags.Instant. Any other
    /// option sends a plain RequestTow. The flags are assigned rather than OR-ed, so this replaces
    /// any flags the command had.
    /// </summary>
    internal void InstaHitch(ServerUnit unit, ServerUnit towedUnit, HitchOptions options = HitchOptions.None, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        var flags = CommandFlags.None;

        // The tractor stays put. The trailer's spot is computed with the tractor as reference and
        // aligned to the ground, and the trailer's towing hook is reset and its model updated only
        // after it has moved.
        if (options == HitchOptions.TeleportTrailer)
        {
            var towingPos = unit.ServerPosition;
            float towingRot = unit.ServerYaw.degrees;

            DriverBase.GetInstantTowingLocation(unit, towedUnit, DriverBase.TowingOptions.TractorAsReference, ref towingPos, ref towingRot);

            towedUnit.Teleport(TerrainManager.AlignToGround(towingPos, 0f), Kite.Angle.FromDegrees(towingRot), false);

            var vehicleServerModel = towedUnit.serverModel as VehicleServerModel;
            // Hook reset is skipped when the towed unit has no VehicleServerModel or its server
            // skeleton is missing.
            if (vehicleServerModel != null && vehicleServerModel.serverSkeleton)
            {
                vehicleServerModel.ResetTowingHookPosition();
                vehicleServerModel.ServerUpdate();
            }

            flags = flags | CommandFlags.Instant;
        }
        else if (options == HitchOptions.TeleportTractor)
        {
            var towingPos = towedUnit.ServerPosition;
            float towingRot = towedUnit.ServerYaw.degrees;

            var vehicleServerModel = towedUnit.serverModel as VehicleServerModel;
            if (vehicleServerModel != null && vehicleServerModel.serverSkeleton)
            {
                vehicleServerModel.ResetTowingHookPosition();
                vehicleServerModel.ServerUpdate();
            }

            DriverBase.GetInstantTowingLocation(unit, towedUnit, DriverBase.TowingOptions.TrailerAsReference, ref towingPos, ref towingRot);

            unit.Teleport(TerrainManager.AlignToGround(towingPos, 0f), Kite.Angle.FromDegrees(towingRot), false);
            flags = flags | CommandFlags.Instant;
        }

        var command = new UnitCommand(UnitCommandType.RequestTow);
        command.targetUnit = towedUnit;
        command.CompletionDelegate = completionDelegate;
        command.flags = flags;
        unit.ExecuteCommand(command);
    }

    /// <summary>
    /// The null check happens when UnHitch is called. The UnTow command itself is queued.
    /// </summary>
    public void UnHitch(ServerUnit unit)
    {
        if (unit == null)
        {
            Debug.LogWarning("Invalid parameters: UnHitch(ServerUnit unit). Unit is null!");
            return;
        }

        AddCommand("UnHitch", () =>
        {
            var command = new UnitCommand(UnitCommandType.UnTow);
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// The group is read when the command runs, so a unit with no group by then is ignored without
    /// a log entry.
    /// </summary>
    public void ExecuteExistingGroupCommand(ServerUnit unit)
    {
        if (unit == null)
        {
            Debug.LogWarning("Invalid parameters: ExecuteExistingGroupCommand(ServerUnit unit). Unit is null!");
            return;
        }

        AddCommand("ExecuteExistingGroupCommand", () =>
        {
            if (unit.unitGroup != null)
            {
                unit.unitGroup.ExecuteCurrentCommandOnNewUnit(unit);
            }
        });
    }

    /// <summary>
    /// The location and group are resolved immediately and any failure is logged as a warning. Only
    /// the teleport itself is queued, through the Vector3 overload.
    /// </summary>
    public void TeleportGroupInFormation(string group, string locationName)
    {
        try
        {
            var location = GameLogic.instance.GetLocation(locationName);
            var position = location.position;
            var unitGroup = GameLogic.instance.unitGroups[group];
            TeleportGroupInFormation(unitGroup, position);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("Invalid parameters: TeleportGroupInFormation(string group, string locationName) " + e);
        }
    }

    public void TeleportGroupInFormation(UnitGroup unitGroup, Location location)
    {
        try
        {
            var position = location.position;
            TeleportGroupInFormation(unitGroup, position);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("Invalid parameters: TeleportGroupInFormation(string group, string locationName) " + e);
        }
    }

    /// <summary>
    /// Keeps each unit's offset from the old group centre. For example, with a centre at (10,0,10),
    /// a unit at (12,0,9) and a target of (100,0,50), the unit goes to (102,0,49). Dead or
    /// destroyed units are skipped and stay where they were.
    /// </summary>
    public void TeleportGroupInFormation(UnitGroup unitGroup, Vector3 position)
    {
        AddCommand("TeleportGroupInFormation", () =>
        {
            // The centre is read once, before any unit moves, so each offset is taken against the
            // same centre.
            var oldGroupCenter = (Vector3)unitGroup.center;

            foreach (var unit in unitGroup.units)
            {
                if (unit.isDestroyed || !unit.IsAlive())
                    continue;

                var newUnitPosition = position + unit.ServerPosition - oldGroupCenter;
                unit.Teleport(newUnitPosition, true);
            }

            // The group's base is moved to the target point as well, so later group behaviour that
            // uses the base refers to the new spot.
            unitGroup.basePosition = (Kite.Vec2)position;
        });
    }

    public void AttackMoveOnPath(ServerUnit unit, string pathName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveOnPath", () =>
        {
            var path = GameLogic.instance.GetPath(pathName);
            if (path != null)
            {
                unit.SetPatrolPath(UnitCommandType.AttackMoveOnPath, path, moveMode, null, completionDelegate);
            }
        });
    }

    public void AttackMoveOnPath(string group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveOnPath", () =>
        {
            GameLogic.instance.unitGroups[group].AttackMoveOnPath(pathName, completionDelegate, moveMode);
        });
    }

    public void AttackMoveOnPath(UnitGroup group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveOnPath", () =>
        {
            group.AttackMoveOnPath(pathName, completionDelegate, moveMode);
        });
    }

    /// <summary>
    /// This command only resolves the group and then calls the group overload, which queues a
    /// second command. ProcessCommands runs that second command in the same drain.
    /// </summary>
    public void AttackMoveToLocation(string group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveToLocation", () =>
        {
            UnitGroup unitGroup = GameLogic.instance.unitGroups[group];
            AttackMoveToLocation(unitGroup, locationName, moveMode, completionDelegate);
        });
    }

    /// <summary>
    /// Facing works as in MoveToLocation: the location's yaw with Directional, otherwise 0. There
    /// is no row-limit argument.
    /// </summary>
    public void AttackMoveToLocation(UnitGroup group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveToLocation", () =>
        {
            var location = GameLogic.instance.GetLocation(locationName);
            // Convert from unity to kite degree convention.
            var locationDir = 0.0f;
            if (moveMode.HasFlag(MoveMode.Directional))
                locationDir = location.rotation.eulerAngles.y;
            group.AttackMoveToPoint(location.position, completionDelegate, moveMode, locationDir);
        });
    }

    public void AttackMoveToLocation(ServerUnit unit, string locationName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveToLocation", () =>
        {
            var location = GameLogic.instance.GetLocation(locationName);

            var command = new UnitCommand(UnitCommandType.AttackMoveToPoint);
            command.blockOverride = UnitGroup.GetBlockOverride(moveMode);
            command.flags |= UnitGroup.GetCommandFlags(moveMode);
            command.targetPoint = location.position;
            command.CompletionDelegate = completionDelegate;
            unit.ExecuteCommand(command);
        });
    }

    public void AttackMoveToPoint(string group, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveToPoint", () =>
        {
            GameLogic.instance.unitGroups[group].AttackMoveToPoint(targetPoint, completionDelegate, moveMode, 0.0f);
        });
    }

    public void AttackMoveToPoint(UnitGroup group, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveToPoint", () =>
        {
            group.AttackMoveToPoint(targetPoint, completionDelegate, moveMode, 0.0f);
        });
    }

    /// <summary>
    /// The single-unit attack move mirrors the single-unit MoveToPoint, but with the
    /// AttackMoveToPoint command type.
    /// </summary>
    public void AttackMoveToPoint(ServerUnit unit, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        AddCommand("AttackMoveToPoint", () =>
        {
            var command = new UnitCommand(UnitCommandType.AttackMoveToPoint);
            command.blockOverride = UnitGroup.GetBlockOverride(moveMode);
            command.flags |= UnitGroup.GetCommandFlags(moveMode);
            command.targetPoint = targetPoint;
            command.CompletionDelegate = completionDelegate;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// Builds a TurnToDir command that aims at a point. No move mode or completion delegate is
    /// involved.
    /// </summary>
    public void TurnToPoint(ServerUnit unit, Vector3 targetPoint)
    {
        AddCommand("TurnToPoint", () =>
        {
            var command = new UnitCommand(UnitCommandType.TurnToDir);
            command.targetPoint = targetPoint;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// The location is resolved when this command runs, which then queues the point overload as a
    /// second command.
    /// </summary>
    public void TurnToPoint(ServerUnit unit, string locationName)
    {
        AddCommand("TurnToPoint", () =>
        {
            var loc = GameLogic.instance.GetLocation(locationName);
            TurnToPoint(unit, loc.position);
        });
    }

    /// <summary>
    /// The target is captured as passed and is not checked for life or null, either here or when
    /// the command runs.
    /// </summary>
    public void AttackUnit(ServerUnit unit, ServerUnit targetUnit)
    {
        AddCommand("AttackUnit", () =>
        {
            var command = new UnitCommand(UnitCommandType.AttackUnit);
            command.targetUnit = targetUnit;
            unit.ExecuteCommand(command);
        });
    }

    public void RamUnit(ServerUnit unit, ServerUnit targetUnit)
    {
        AddCommand("RamUnit", () =>
        {
            var command = new UnitCommand(UnitCommandType.AttackUnitWithRAM);
            command.targetUnit = targetUnit;
            unit.ExecuteCommand(command);
        });
    }

    internal void BanzaiChargeUnit(ServerUnit unit, ServerUnit targetUnit)
    {
        AddCommand("BanzaiChargeUnit", () =>
        {
            var command = new UnitCommand(UnitCommandType.AttackUnitWithBanzaiCharge);
            command.targetUnit = targetUnit;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// Takes a move mode like the other attack moves but no completion delegate.
    /// </summary>
    internal void AttackMoveWithBanzaiCharge(ServerUnit unit, Vector3 position, MoveMode moveMode = MoveMode.Normal)
    {
        AddCommand("AttackMoveWithBanzaiCharge", () =>
        {
            var command = new UnitCommand(UnitCommandType.AttackMoveWithBanzaiCharge);
            command.blockOverride = UnitGroup.GetBlockOverride(moveMode);
            command.flags |= UnitGroup.GetCommandFlags(moveMode);
            command.targetPoint = position;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// The location is resolved when the command runs, and only its position becomes the
    /// AttackGround target.
    /// </summary>
    public void AttackGroundToLocation(ServerUnit unit, string locationName, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        AddCommand("AttackGroundToLocation", () =>
        {
            var loc = GameLogic.instance.GetLocation(locationName);
            var command = new UnitCommand(UnitCommandType.AttackGround);
            command.targetPoint = loc.position;
            command.CompletionDelegate = completionDelegate;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// Sends a bare Stop command with no target.
    /// </summary>
    public void StopUnit(ServerUnit unit)
    {
        AddCommand("StopUnit", () =>
        {
            var command = new UnitCommand(UnitCommandType.Stop);
            unit.ExecuteCommand(command);
        });
    }

    public void FollowUnit(ServerUnit unit, ServerUnit targetUnit)
    {
        AddCommand("FollowUnit", () =>
        {
            var command = new UnitCommand(UnitCommandType.FollowUnit);
            command.targetUnit = targetUnit;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// The shorter convoy overloads pass 0 for both range and minRange. Only the overloads that
    /// take those parameters forward them, for example a range of 20 and a minRange of 5.
    /// </summary>
    public void StartConvoyOnPath(string group, string pathName, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
    {
        AddCommand("StartConvoy", () =>
        {
            GameLogic.instance.unitGroups[group].StartConvoy(pathName, 0.0f, 0.0f, moveMode, options, leaderArriveDelegate);
        });
    }

    /// <summary>
    /// Same as the path variant, but the convoy is sent to the location's position, which is
    /// resolved when the command runs.
    /// </summary>
    public void StartConvoyToLocation(string group, string locationName, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
    {
        AddCommand("StartConvoy", () =>
        {
            var loc = GameLogic.instance.GetLocation(locationName);
            GameLogic.instance.unitGroups[group].StartConvoy(loc.position, 0.0f, 0.0f, moveMode, options, leaderArriveDelegate);
        });
    }

    public void StartConvoyOnPath(string group, string pathName, float range, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
    {
        AddCommand("StartConvoy", () =>
        {
            GameLogic.instance.unitGroups[group].StartConvoy(pathName, range, 0.0f, moveMode, options, leaderArriveDelegate);
        });
    }

    public void StartConvoyToLocation(string group, string locationName, float range, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
    {
        AddCommand("StartConvoy", () =>
        {
            var loc = GameLogic.instance.GetLocation(locationName);
            GameLogic.instance.unitGroups[group].StartConvoy(loc.position, range, 0.0f, moveMode, options, leaderArriveDelegate);
        });
    }

    public void StartConvoyOnPath(string group, string pathName, float range, float minRange, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
    {
        AddCommand("StartConvoy", () =>
        {
            GameLogic.instance.unitGroups[group].StartConvoy(pathName, range, minRange, moveMode, options, leaderArriveDelegate);
        });
    }

    public void StartConvoyToLocation(string group, string locationName, float range, float minRange, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
    {
        AddCommand("StartConvoy", () =>
        {
            var loc = GameLogic.instance.GetLocation(locationName);
            GameLogic.instance.unitGroups[group].StartConvoy(loc.position, range, minRange, moveMode, options, leaderArriveDelegate);
        });
    }

    /// <summary>
    /// The group is looked up by name when the command runs.
    /// </summary>
    public void DisbandConvoy(string group)
    {
        AddCommand("DisbandConvoy", () =>
        {
            GameLogic.instance.unitGroups[group].DisbandConvoy();
        });
    }

    public void DisbandConvoy(UnitGroup group)
    {
        AddCommand("DisbandConvoy", () =>
        {
            group.DisbandConvoy();
        });
    }

    public void LoadUnit(ServerUnit unit, ServerUnit targetUnit)
    {
        AddCommand("LoadUnit", () =>
        {
            var command = new UnitCommand(UnitCommandType.LoadUnit);
            command.targetUnit = targetUnit;
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// The group must exist, because there is no null check or catch here. The member list is read
    /// now, and one LoadUnit command is queued per unit from the last index down, so units load in
    /// reverse of their group order.
    /// </summary>
    public void LoadGroupIntoUnit(string unitGroup, ServerUnit targetUnit)
    {
        var _unitGroup = GetUnitGroup(unitGroup);

        if (_unitGroup.units.Count < 1)
        {
            return;
        }

        for (int i = _unitGroup.units.Count - 1; i >= 0; --i)
        {
            LoadUnit(_unitGroup.units[i], targetUnit);
        }
    }

    public void UnloadAllUnit(ServerUnit unit)
    {
        AddCommand("UnloadAllUnit", () =>
        {
            var command = new UnitCommand(UnitCommandType.UnloadAllUnit);
            unit.ExecuteCommand(command);
        });
    }

    public void UnloadPassengers(ServerUnit unit)
    {
        AddCommand("UnloadPassengers", () =>
        {
            var command = new UnitCommand(UnitCommandType.UnloadPassengers);
            unit.ExecuteCommand(command);
        });
    }

    /// <summary>
    /// The flag is set only when the command runs, not at the time of this call.
    /// </summary>
    public void HiddenReseveCavesUnloadAll(ServerUnit unit)
    {
        AddCommand("HiddenReseveCavesUnloadAll", () =>
        {
            unit.hiddenReseveCaveUnloadAll = true;
        });
    }

    /// <summary>
    /// Linear search over the active units that returns the first one whose name matches, or null
    /// when none does.
    /// </summary>
    public ServerUnit GetUnitByName(string name)
    {
        ServerUnit returnUnit = null;

        try
        {
            foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
            {
                if (unit != null && unit.name == name)
                {
                    returnUnit = unit;
                    break;
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: GetUnitByName(string name) " + e);
        }

        return returnUnit;
    }

    /// <summary>
    /// Loads the unit straight into the target's crew manager when the command runs, with no
    /// movement order. ignoreCapacity is passed through to LoadUnit.
    /// </summary>
    public void TeleportUnitInUnit(ServerUnit unit, ServerUnit targetUnit, bool ignoreCapacity = false)
    {
        AddCommand("TeleportUnitInUnit", () =>
        {
            targetUnit.crewManager.LoadUnit(unit, -1, false, ignoreCapacity);
        });
    }

    /// <summary>
    /// Same iteration as LoadGroupIntoUnit, with the same requirement that the group exists and the
    /// same reverse order.
    /// </summary>
    public void TeleportGroupInUnit(string unitGroup, ServerUnit targetUnit, bool ignoreCapacity = false)
    {
        var _unitGroup = GetUnitGroup(unitGroup);

        if (_unitGroup.units.Count < 1)
        {
            return;
        }

        for (int i = _unitGroup.units.Count - 1; i >= 0; --i)
        {
            TeleportUnitInUnit(_unitGroup.units[i], targetUnit, ignoreCapacity);
        }
    }

    /// <summary>
    /// Applied immediately, not queued. A null unit or a unit without a damage system is logged.
    /// </summary>
    public void SetUnitSecondaryAttackTableType(ServerUnit unit, SecondaryAttackTableType type)
    {
        try
        {
            unit.damageSystem.secondaryAttackTableType = type;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetSecondaryAttackTableType() " + e);
        }
    }

    public void SetAircraftListener(AircraftListenerDelegate listenerDelegate)
    {
        aircraftlistener = listenerDelegate;
    }

    public void ResetAircraftListener()
    {
        aircraftlistener = null;
    }

    public void SetAircraftActionListener(AircraftListenerDelegate listenerDelegate)
    {
        aircraftActionlistener = listenerDelegate;
    }

    public void ResetAircraftActionListener()
    {
        aircraftActionlistener = null;
    }

    // player call
    public ServerUnit CallAirStrike(AircraftType type, string locationName, PlayerId player, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, string startLocationName = null)
    {
        // The location's yaw becomes the strike direction for the position overload. A failed
        // lookup is logged, and null is returned.
        ServerUnit unit = null;

        try
        {
            var location = GameLogic.instance.GetLocation(locationName);

            unit = CallAirStrike(type, location.position, location.rotation.eulerAngles.y, player, completionDelegate, crewLandedDelegate, dropUnits, startLocationName);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CallAirStrike() " + e);
        }

        return unit;
    }

    // player call
    public ServerUnit CallAirStrike(AircraftType type, Vector3 targetPosition, float dir, PlayerId player, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, string startLocationName = null)
    {
        // Checked first and outside the try, so when the current weather disables air support
        // nothing else runs and null comes back.
        if (WeatherControl.Instance.currentWeatherSetup.airSupportDisabled)
        {
            UnityEngine.Debug.LogError("Cannot call air strike because aircrafts are disabled in the current weather setup!");
            return null;
        }

        ServerUnit unit = null;

        try
        {
            Location startLocation = null;
            // A start location is looked up only when a name is given. A null or empty name leaves
            // it null for the player's CallAirStrike.
            if (!string.IsNullOrEmpty(startLocationName))
            {
                startLocation = GameLogic.instance.GetLocation(startLocationName);
            }
            // Every player call authenticates the player before indexing GameLogic.players with
            // the PlayerId cast to int.
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            unit = g.CallAirStrike(type, targetPosition, dir, completionDelegate, crewLandedDelegate, dropUnits, false, startLocation);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CallAirStrike() " + e);
        }

        return unit;
    }

    // player call
    public void SetAirSupport(PlayerId player, AircraftType type, int reserve, int supply)
    {
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            g.ValidateAirSupportLocation();
            g.aircraftReserve[(int)type] = reserve;
            g.aircraftSupply[(int)type] = supply;
            if (autotestEnabled)
            {
                // The autotest listener is told only about player index 0, and it receives the
                // values just stored.
                if ((int)player == 0)
                {
                    MissionTest.instance.OnAirSupportRecievedForPlayer(type, g.aircraftReserve[(int)type], g.aircraftSupply[(int)type]);
                }
            }

            GameLogic.instance.AddEvent(new OnAddAirSupportEvent(type, player));
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetAirSupport() " + e);
        }
    }

    // player call
    public void AddAirSupport(PlayerId player, AircraftType type, int reserve = 1, int supply = 1)
    {
        // Adds to the existing counts instead of replacing them. For example, a reserve of 2 plus
        // the default 1 gives 3. Unlike SetAirSupport, it does not validate the support location.
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            g.aircraftReserve[(int)type] += reserve;
            g.aircraftSupply[(int)type] += supply;
            if (autotestEnabled)
            {
                if ((int)player == 0)
                {
                    MissionTest.instance.OnAirSupportRecievedForPlayer(type, g.aircraftReserve[(int)type], g.aircraftSupply[(int)type]);
                }
            }

            GameLogic.instance.AddEvent(new OnAddAirSupportEvent(type, player));
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: AddAirSupport() " + e);
        }
    }

    // player call
    public void ConfigureArtillerySupport(PlayerId player, int reserve, int shotCount, Unit[] artilleryUnits)
    {
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            g.ConfigureArtillerySupport(reserve, shotCount, artilleryUnits);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetArtillerySupport() " + e);
        }
    }

    // player call
    public void ConfigureArtilleryBarrage(PlayerId player, int reserve, int shotCount, Unit[] artilleryUnits)
    {
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            g.ConfigureArtilleryBarrage(reserve, shotCount, artilleryUnits);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetArtilleryBarrage() " + e);
        }
    }

    // player call
    public void SetArtillerySupport(PlayerId player, int supply)
    {
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            g.artillerySupply = supply;

            GameLogic.instance.AddEvent(new OnAddExternalSupportEvent(ExternalSupportType.Artillery, player));
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetArtillerySupport() " + e);
        }
    }

    // player call
    public void AddArtillerySupport(PlayerId player, int supply)
    {
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            g.artillerySupply += supply;

            GameLogic.instance.AddEvent(new OnAddExternalSupportEvent(ExternalSupportType.Artillery, player));
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetArtillerySupport() " + e);
        }
    }

    // player call
    public void SetArtilleryBarrage(PlayerId player, int supply)
    {
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            g.artilleryBarrageSupply = supply;

            GameLogic.instance.AddEvent(new OnAddExternalSupportEvent(ExternalSupportType.Artillery, player));
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetArtilleryBarrage() " + e);
        }
    }

    // player call
    public void AddArtilleryBarrage(PlayerId player, int supply)
    {
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var g = GameLogic.instance.players[(int)player];
            g.artilleryBarrageSupply += supply;

            GameLogic.instance.AddEvent(new OnAddExternalSupportEvent(ExternalSupportType.Artillery, player));
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: AddArtilleryBarrage() " + e);
        }
    }

    // player call
    public void CallArtilleryStrike(Vector3 targetPosition, float dir, PlayerId player)
    {
        // The strike direction is the player's default direction for the target plus the given
        // offset. For example, a default of 90 degrees with dir 30 gives 120 degrees.
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);
            Kite.Angle angle = Kite.Angle.FromDegrees(GameLogic.instance.players[(int)player].GetDefaultArtilleryStrikeDirection(targetPosition)) + Kite.Angle.FromDegrees(dir);
            GameLogic.instance.players[(int)player].CallArtilleryStrike(targetPosition, angle.degrees);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CallArtilleryStrike() " + e);
        }
    }

    // player call
    public void AimArtilleryStrike(Vector3 targetPosition, float dir, PlayerId player)
    {
        // Computes the same angle as CallArtilleryStrike but calls the aiming method instead of
        // firing.
        try
        {
            GameLogic.instance.AuthenticatePlayer(player);
            Kite.Angle angle = Kite.Angle.FromDegrees(GameLogic.instance.players[(int)player].GetDefaultArtilleryStrikeDirection(targetPosition)) + Kite.Angle.FromDegrees(dir);
            GameLogic.instance.players[(int)player].AimArtilleryStrike(targetPosition, angle.degrees);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CallArtilleryStrike() " + e);
        }
    }

    // train call  
    public ServerUnit CallTrain(TrainSetup trainProto, string introPathName, string outroPathName, PlayerId player, List<ServerUnit> dropUnits = null, Player.DeliveryFlags flags = Player.DeliveryFlags.DestroyOnDone, UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null)
    {
        // The intro path is required and is checked before the try, so a missing one logs and
        // returns null. An empty outro name means no outro path. A null outro name throws inside
        // the try and is logged, and null is returned.
        ServerUnit sUnit = null;

        var introPath = GameLogic.instance.GetPath(introPathName);

        if (introPath == null) // DONT REMOVE THIS, WILL LEAD TO NPE
        {
            UnityEngine.Debug.LogError("Path " + introPathName + " cannot be found");
            return null;
        }

        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var outroPath = outroPathName.Length == 0 ? null : GameLogic.instance.GetPath(outroPathName);

            var g = GameLogic.instance.players[(int)player];
            sUnit = g.CallTrain(trainProto, introPath, outroPath, flags, arriveDelegate, unloadDelegate, dropUnits);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CallTrain() " + e);
        }

        return sUnit;
    }

    // landing craft call
    public ServerUnit CallLandingCraft(UnitPrototype watercraft, string introPathName, string turnPathName, string outroPathName, PlayerId player, List<ServerUnit> dropUnits = null, Player.DeliveryFlags flags = Player.DeliveryFlags.DestroyOnDone, UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null)
    {
        // This overload spawns the craft from a prototype and returns it. Empty turn and outro
        // names mean those paths are left out.
        ServerUnit sUnit = null;

        var introPath = GameLogic.instance.GetPath(introPathName);
        if (introPath == null) // DONT REMOVE THIS, WILL LEAD TO NPE
        {
            UnityEngine.Debug.LogError("Path " + introPathName + " cannot be found");
            return null;
        }

        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var turnPath = turnPathName.Length == 0 ? null : GameLogic.instance.GetPath(turnPathName);
            var outroPath = outroPathName.Length == 0 ? null : GameLogic.instance.GetPath(outroPathName);

            var g = GameLogic.instance.players[(int)player];
            sUnit = g.CallLandingCraft(watercraft, introPath, turnPath, outroPath, flags, arriveDelegate, unloadDelegate, dropUnits);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CallLandingCraft() " + e);
        }

        return sUnit;
    }

    // landing craft activate
    public void CallLandingCraft(ServerUnit watercraft, string introPathName, string turnPathName, string outroPathName, PlayerId player, List<ServerUnit> dropUnits = null, Player.DeliveryFlags flags = Player.DeliveryFlags.DestroyOnDone, UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null)
    {
        // Reuses an existing watercraft instead of spawning one, so nothing is returned.
        var introPath = GameLogic.instance.GetPath(introPathName);
        if (introPath == null) // DONT REMOVE THIS, WILL LEAD TO NPE
        {
            UnityEngine.Debug.LogError("Path " + introPathName + " cannot be found");
            return;
        }

        try
        {
            GameLogic.instance.AuthenticatePlayer(player);

            var turnPath = turnPathName.Length == 0 ? null : GameLogic.instance.GetPath(turnPathName);
            var outroPath = outroPathName.Length == 0 ? null : GameLogic.instance.GetPath(outroPathName);

            var g = GameLogic.instance.players[(int)player];
            g.CallLandingCraft(watercraft, introPath, turnPath, outroPath, flags, arriveDelegate, unloadDelegate, dropUnits);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CallLandingCraft() " + e);
        }
    }

    /// <summary>
    /// The player setters have no try, so a failure in authentication or indexing reaches the
    /// caller.
    /// </summary>
    public void SetPlayerTeam(PlayerId player, TeamId team)
    {
        GameLogic.instance.AuthenticatePlayer(player);
        GameLogic.instance.players[(int)player].team = team;
    }

    public void SetPlayerNation(PlayerId player, Nation nation)
    {
        GameLogic.instance.AuthenticatePlayer(player);
        GameLogic.instance.players[(int)player].nation = nation;
    }

    public void SetPlayerCountry(PlayerId player, Country country)
    {
        GameLogic.instance.AuthenticatePlayer(player);
        GameLogic.instance.players[(int)player].country = country;
    }

    /// <summary>
    /// Delegates with a default-constructed rotation. The exception is caught by the inner overload
    /// first, so this catch rarely sees anything.
    /// </summary>
    public ServerUnit CreateUnit(UnitPrototype proto, Vector3 position, PlayerId player)
    {
        ServerUnit unit = null;

        try
        {
            unit = CreateUnit(proto, position, new Quaternion(), player);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CreateUnit() " + e);
        }

        return unit;
    }

    public ServerUnit CreateUnit(UnitPrototype proto, Vector3 position, Quaternion dir, PlayerId player)
    {
        ServerUnit unit = null;

        try
        {
            // A prototype with unitSize 0 is only snapped to the terrain. Any other size is moved
            // to the nearest point in the surface block map that has room for that size, avoiding
            // dynamic blockers.
            var pos = proto.unitSize == 0f ? TerrainManager.AlignToGround(position) : BlockMap.FindNearestValidPoint(position, proto.unitSize, BlockMap.EBlockFlag.Dynamic, TerrainManager.Instance.surfaceMap.blockMap);

            unit = GameLogic.instance.CreateUnit(proto, pos, dir, player);

            // Skills are set up only for units of player index 0.
            if ((int)player == 0)
            {
                SkillSystem.instance.InitSkill(unit);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CreateUnit() " + e);
        }

        return unit;
    }

    /// <summary>
    /// Bit flags that combine. Either compressed flag selects the ring layout. FindNonOccupiedSpace
    /// snaps the result to free space. LoadInfantryUnitsToTransport keeps created infantry out of
    /// the group.
    /// </summary>
    [System.Flags]
    public enum CreateUnitFlags
    {
        None = 0,
        CompressedFormation = 1,
        CompressedInfantryFormation = 2,
        FindNonOccupiedSpace = 4,
        LoadInfantryUnitsToTransport = 8
    }

    /// <summary>
    /// An unknown group name gives null. The inner call then dereferences group.units, and that
    /// exception is logged here, so null is returned.
    /// </summary>
    public ServerUnit CreateUnit(UnitPrototype proto, string locationName, PlayerId player, string groupName, CreateUnitFlags flags = CreateUnitFlags.None)
    {
        ServerUnit unit = null;

        try
        {
            var location = GameLogic.instance.GetLocation(locationName);
            var group = GetUnitGroup(groupName);

            unit = CreateUnit(proto, location, player, group, flags);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CreateUnit(UnitPrototype proto, string locationName, PlayerId player, string groupName, CreateUnitFlags flags = CreateUnitFlags.None) " + e);
        }

        return unit;
    }

    /// <summary>
    /// The group's own unit list serves as the occupancy count, so each call places the new unit in
    /// the next free slot.
    /// </summary>
    public ServerUnit CreateUnit(UnitPrototype proto, Location location, PlayerId player, UnitGroup group, CreateUnitFlags flags = CreateUnitFlags.None)
    {
        return CreateUnit(proto, location, player, group.units, group, flags);
    }

    /// <summary>
    /// Picks a slot from the number of entries already in units, before the new unit joins, then
    /// creates the unit, facing along the location's rotation. Calling it repeatedly for one group
    /// fills successive slots.
    /// </summary>
    public ServerUnit CreateUnit(UnitPrototype proto, Location location, PlayerId player, List<ServerUnit> units, UnitGroup group, CreateUnitFlags flags)
    {
        ServerUnit unit = null;

        try
        {
            Vector3 unitPosition = location.position;
            Quaternion unitRotation = location.rotation;
            Vector3 position = unitPosition;

            // Ring layout: one slot at the centre, then rings whose slot count grows with their
            // radius.
            if ((flags & (CreateUnitFlags.CompressedFormation | CreateUnitFlags.CompressedInfantryFormation)) != 0)
            {
                float layerTh = (flags & CreateUnitFlags.CompressedInfantryFormation) != 0 ? infantryLayerThickness : layerThickness;
                float infantrySpacingFactor = (flags & CreateUnitFlags.CompressedInfantryFormation) != 0 ? 1f : 0.2f;
                int layer = 0; // counter
                int maxNumberUnitInLayer = 1;
                float infantryCounter = 0;

                // Walks the existing units only to find the next free slot. An infantry unit
                // counts 0.2 of a slot unless CompressedInfantryFormation is set, so five infantry
                // share one slot. The fractional part is lost when a ring fills and the counter
                // resets.
                for (int i = 0; i < units.Count; i++)
                {
                    infantryCounter += (units[i].GetUnitType() == UnitType.Infantry ? infantrySpacingFactor : 1f);
                    if ((int)(infantryCounter) >= maxNumberUnitInLayer)
                    {
                        layer += 1;
                        float radius = layer * layerTh;
                        float circleContrunference = 2 * radius * Mathf.PI;
                        // Because the circumference is divided by the same thickness, the slot
                        // count is floor(2·π·layer): 6 for ring 1, 12 for ring 2, 18 for ring 3,
                        // 25 for ring 4.
                        maxNumberUnitInLayer = Mathf.FloorToInt(circleContrunference / layerTh); // unit size = layerThickness
                        infantryCounter = 0;
                    }
                }

                // The angle uses integer division: 360/6 gives 60, but 360/25 gives 14. For
                // example, with three non-infantry units already placed, the first fills the
                // centre and opens ring 1 with 6 slots, and the next two leave the counter at 2,
                // so the new unit goes 120 degrees round ring 1 at radius 7. This offset is not
                // rotated by the location. An empty list gives the location point itself.
                position += (Vector3)(Kite.Vec2.Rotate(Kite.Vec2.forward, (360 / maxNumberUnitInLayer) * infantryCounter) * (float)(layer) * layerTh);
            }
            else
            {
                // create arrangement in unity space, 
                // x to the left, z is the center of the formation
                //User passed a unit group. We should place the new unit within the group ovr time so first we acquire the 
                //filled in section of the base formation (unity coords)
                //We simply extend the border until we reach another Until we have all the possible space then we can place the new units

                ////Let see how many possible section we have left to fill. Based on our width we can ignore the length
                ////this is not perfect so there will be some cases of errors. But for now it should do.
                int maxUnitOnAWidth = Mathf.FloorToInt(location.rect.width / unitArrangementWidth);

                ////Just check that we have at leas 1 unit
                if (maxUnitOnAWidth == 0)
                {
                    // A rect narrower than one cell still gets one column, which also prevents
                    // division by zero below.
                    maxUnitOnAWidth = 1;
                }

                ////How do we fit these new unit start this time using the player group unit count as a spacing indicator
                int count = units.Count;
                // The column index within a row is count modulo the row width, and the row index
                // is count divided by it. Odd indices go to the negative side and even ones to the
                // positive side, alternating outward from the centre.
                int unitsPerRow = count % maxUnitOnAWidth; //one or 2 right or left                
                int unitsPerColumn = count / maxUnitOnAWidth;

                int unitsPerRowDir = unitsPerRow % 2 == 0 ? 1 : -1; //down
                int unitsPerColumnDir = unitsPerColumn % 2 == 0 ? 1 : -1; //right


                float deltaX;
                // With an even row width there is no centre column, so slots sit half a cell off
                // the centre. For a 20-wide rect (2 columns), count 0 gives x +5 and count 1 gives
                // x −5.
                if (maxUnitOnAWidth % 2 == 0)//if the max unit on a width is par
                {
                    unitsPerRow = unitsPerRow / 2;
                    deltaX = (unitsPerRowDir * unitsPerRow + unitsPerRowDir * 0.5f) * unitArrangementWidth;
                }
                else
                {
                    // With an odd row width the centre column comes first. For a 30-wide rect (3
                    // columns), counts 0, 1 and 2 give x 0, −10 and +10. Count 3 starts row 1,
                    // which has an odd index, so it is placed at z −10.
                    unitsPerRow = unitsPerRowDir > 0 ? unitsPerRow / 2 : unitsPerRow / 2 + 1;
                    deltaX = unitsPerRowDir * unitsPerRow * unitArrangementWidth;
                }

                // Rows alternate in the same way: row 0 at z 0, row 1 at −10, row 2 at +10, row 3
                // at −20.
                unitsPerColumn = unitsPerColumnDir > 0 ? unitsPerColumn / 2 : unitsPerColumn / 2 + 1;
                float deltaZ = unitsPerColumnDir * unitsPerColumn * unitArrangementLength;

                // The grid offset is turned by the location's rotation, so the grid follows the
                // location's facing.
                position = unitPosition + unitRotation * new Vector3(deltaX, 0.0f, deltaZ);
            }

            Kite.Vec2 pos = (Kite.Vec2)position;
            // Without this flag the computed point is used as is, even if another unit already
            // stands there.
            if ((flags & CreateUnitFlags.FindNonOccupiedSpace) != 0)
            {
                pos = (Kite.Vec2)BlockMap.FindNearestValidPoint(position, proto.unitSize, BlockMap.EBlockFlag.Dynamic, TerrainManager.Instance.surfaceMap.blockMap);
            }

            // Every unit created this way faces along the location's rotation, whichever layout
            // chose its position.
            unit = GameLogic.instance.CreateUnit(proto, pos, unitRotation, player);

            if (group != null)
            {
                // Infantry created with LoadInfantryUnitsToTransport is not added to the group, so
                // loading it is left to the caller.
                if (!unit.prototype.IsInfantry() || !flags.HasFlag(CreateUnitFlags.LoadInfantryUnitsToTransport))
                {
                    SetUnitGroup(unit, group);
                }
            }

            if ((int)player == 0)
            {
                SkillSystem.instance.InitSkill(unit);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CreateUnit(UnitPrototype proto, Location location, PlayerId player, UnitGroup group, CreateUnitFlags flags = CreateUnitFlags.None) " + e);
        }

        return unit;
    }

    public void SetUnitCountLimit(int value)
    {
        GameLogic.instance.unitCountLimit = value;
    }

    public ServerUnit CreateUnit(UnitPrototype proto, string locationName, PlayerId player)
    {
        ServerUnit unit = null;

        try
        {
            var location = GameLogic.instance.GetLocation(locationName);
            unit = CreateUnit(proto, location, player);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CreateUnit(UnitPrototype proto, string locationName, PlayerId player) " + e);
        }

        return unit;
    }

    /// <summary>
    /// Flattens the location's height to 0 and places the unit exactly there, with no ground
    /// alignment, free-space search, group or skill setup.
    /// </summary>
    public ServerUnit CreateUnit(UnitPrototype proto, Location location, PlayerId player)
    {
        ServerUnit unit = null;

        try
        {
            Vector3 position = location.position;
            position.y = 0.0f;
            Quaternion rotation = location.rotation;

            unit = GameLogic.instance.CreateUnit(proto, position, rotation, player);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: CreateUnit(CreateUnit(UnitPrototype proto, Location location, PlayerId player)) " + e);
        }

        return unit;
    }

    /// <summary>
    /// Destruction is queued. The unit is destroyed when ProcessCommands runs.
    /// </summary>
    public void RemoveUnit(ServerUnit unit)
    {
        AddCommand("RemoveUnit", () =>
        {
            unit.DestroyUnit(true);
        });
    }

    /// <summary>
    /// The group is resolved when the command runs. The count is captured before the loop, and each
    /// member is destroyed in index order.
    /// </summary>
    public void RemoveGroup(string unitGroup)
    {
        AddCommand("AttackMoveToLocation", () =>
        {
            var _unitGroup = GetUnitGroup(unitGroup);

            for (int i = 0, count = _unitGroup.units.Count; i < count; i++)
            {
                _unitGroup.units[i].DestroyUnit(true);
            }
        });
    }

    /// <summary>
    /// Returns null instead of throwing when the lookup fails, and logs the error.
    /// </summary>
    public Location GetLocation(string locationName)
    {
        Location location = null;

        try
        {
            location = GameLogic.instance.GetLocation(locationName);
        }
        catch (System.Exception e)
        {
            Debug.LogError("GetLocation() " + e);
        }

        return location;
    }

    public void MoveCameraToLocation(string locationName)
    {
        try
        {
            var location = GameLogic.instance.GetLocation(locationName);
            MoveCameraToLocation(location);
        }
        catch (System.Exception e)
        {
            Debug.LogError("MoveCameraToLocation(string locationName) " + e);
        }
    }

    /// <summary>
    /// The camera target is flattened to height 0 before any event is posted.
    /// </summary>
    public void MoveCameraToLocation(Location location)
    {
        try
        {
            Vector3 position = location.position;
            position.y = 0.0f;

            MoveCameraToLocation(position);

            GameLogic.instance.AddEvent(new OnMoveCameraToPosition(position));
        }
        catch (System.Exception e)
        {
            Debug.LogError("MoveCameraToLocation(Location location) " + e);
        }
    }

    public void MoveCameraToLocation(Vector3 position)
    {
        try
        {
            position.y = 0.0f;

            GameLogic.instance.AddEvent(new OnMoveCameraToPosition(position));
        }
        catch (System.Exception e)
        {
            Debug.LogError("MoveCameraToLocation(Vector3 position) " + e);
        }
    }

    /// <summary>
    /// With the debug flag set, this returns before anything changes. Otherwise the game is marked
    /// finished even if the state is already Victory, but the result menu event is posted only if
    /// it is not.
    /// </summary>
    public void Victory()
    {
        if (DebugSettings.noVictoryOrDefeatEnabled)
        {
            return;
        }

        GameLogic.instance.isGameFinished = true;

        Debug.Log(string.Format("Victory! Game time: {0}s", GameLogic.serverTime));

        if (MetaGame.instance.gameState != MetaGame.GameState.Victory)
        {
            GameLogic.instance.AddEvent(new OnShowResultMenuEvent(MetaGame.GameState.Victory, MissionHelper.instance.GetCurrentVictoryStarNumber(), TeamId.Team1, GameLogic.instance.isEasyMode, false));
        }
    }

    /// <summary>
    /// Mirrors Victory: the game is marked finished, and the result event is posted once per Defeat
    /// state, with the same fixed team and star lookup.
    /// </summary>
    public void Defeat()
    {
        if (DebugSettings.noVictoryOrDefeatEnabled)
        {
            return;
        }

        GameLogic.instance.isGameFinished = true;

        Debug.Log(string.Format("Defeat! Game time: {0}s", GameLogic.serverTime));

        if (MetaGame.instance.gameState != MetaGame.GameState.Defeat)
        {
            GameLogic.instance.AddEvent(new OnShowResultMenuEvent(MetaGame.GameState.Defeat, MissionHelper.instance.GetCurrentVictoryStarNumber(), TeamId.Team1, GameLogic.instance.isEasyMode, false));
        }
    }

    /// <summary>
    /// Posts the result event only if neither Victory nor Defeat is already the state. The winning
    /// team and the no-winner flag go into the event, and easy mode is always false.
    /// </summary>
    public void MultiplayerGameEnd(TeamId team, bool noWinner = false)
    {
        if (DebugSettings.noVictoryOrDefeatEnabled)
        {
            return;
        }

        GameLogic.instance.isGameFinished = true;

        if ((MetaGame.instance.gameState != MetaGame.GameState.Defeat &&
            MetaGame.instance.gameState != MetaGame.GameState.Victory))
        {
            GameLogic.instance.AddEvent(new OnShowResultMenuEvent(MetaGame.GameState.Defeat, MissionHelper.instance.GetCurrentVictoryStarNumber(), team, false, noWinner));
        }
    }

    /// <summary>
    /// Counts each qualifying unit as 1 plus its active crew, so a vehicle with three active crew
    /// adds 4. Units with an owner are skipped, as are dead or destroyed ones and neutral targets,
    /// supply depots, explosives and destroyable objects.
    /// </summary>
    public int GetPlayerUnitCount(PlayerId player)
    {
        int unitCount = 0;

        try
        {
            for (int i = 0, c = GameLogic.instance.activeServerUnits.Count; i < c; i++)
            {
                var unit = GameLogic.instance.activeServerUnits[i];
                if (unit.state.player == player && !unit.HasOwner() && !unit.isDead && !unit.isDestroyed &&
                    !unit.IsNeutralTarget() && !unit.IsSupplyDepot() && !unit.IsExplosive() && !unit.IsDestroyableObject())
                {
                    unitCount += 1; // the unit is active
                    unitCount += unit.crewManager.GetActiveCrewNumber();
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: GetPlayerUnitCount(PlayerId player " + e);
        }

        return unitCount;
    }

    /// <summary>
    /// The count comes entirely from the location's own per-player tally.
    /// </summary>
    public int GetPlayerUnitCount(PlayerId player, string locationName)
    {
        int unitCount = 0;

        try
        {
            var location = GameLogic.instance.GetLocation(locationName);

            unitCount = location.GetPlayerUnitNum(player);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: GetPlayerUnitCount(PlayerId player, string location) " + e);
        }

        return unitCount;
    }

    /// <summary>
    /// Returns null for an unknown name instead of throwing.
    /// </summary>
    public UnitGroup GetUnitGroup(string group)
    {
        if (GameLogic.instance.unitGroups.ContainsKey(group))
        {
            return GameLogic.instance.unitGroups[@group];
        }

        return null;
    }

    /// <summary>
    /// An empty name returns quietly. An unknown name gives a null group, and the resulting
    /// exception is logged.
    /// </summary>
    public void SetUnitGroup(ServerUnit unit, string unitGroup)
    {
        try
        {
            if (unitGroup.Length == 0)
                return;
            var group = GetUnitGroup(unitGroup);
            group.AddUnit(unit);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetUnitGroup(ServerUnit unit, string unitGroup) " + e);
        }
    }

    public void SetUnitGroup(ServerUnit unit, UnitGroup unitGroup)
    {
        try
        {
            unitGroup.AddUnit(unit);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetUnitGroup(ServerUnit unit, UnitGroup unitGroup) " + e);
        }
    }

    public void ChangeUnitGroupType(string unitGroup, UnitGroup.UnitGroupType groupType)
    {
        try
        {
            if (unitGroup.Length == 0)
                return;
            UnitGroup group = GetUnitGroup(unitGroup);
            ChangeUnitGroupType(group, groupType);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: ChangeUnitGroupType(string unitGroup, UnitGroup.UnitGroupType groupType) " + e);
        }
    }

    public void ChangeUnitGroupType(UnitGroup unitGroup, UnitGroup.UnitGroupType groupType)
    {
        try
        {
            unitGroup.ChangeType(groupType);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: ChangeUnitGroupType(UnitGroup unitGroup, UnitGroup.UnitGroupType groupType) " + e);
        }
    }

    public void EnableUnitGroupTargeting(string unitGroup, bool enable)
    {
        try
        {
            if (unitGroup.Length == 0)
                return;

            UnitGroup group = GetUnitGroup(unitGroup);
            group.EnableTargeting(enable);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: EnableUnitGroupTargeting() " + e);
        }
    }

    /// <summary>
    /// Both groups must exist, otherwise it logs and returns. The loop always takes the last entry
    /// and ends only when AddUnit has taken that unit out of the source list.
    /// </summary>
    public void MoveUnitsToAnotherGroup(string sourceUnitGroup, string destinationUnitGroup)
    {
        try
        {
            UnitGroup srcGroup = GetUnitGroup(sourceUnitGroup);
            UnitGroup dstGroup = GetUnitGroup(destinationUnitGroup);

            if (srcGroup == null || dstGroup == null)
            {
                Debug.LogError("Invalid parameters: MoveUnitsToAnotherGroup() ");
                return;
            }

            while (srcGroup.units.Count > 0)
                SetUnitGroup(srcGroup.units[srcGroup.units.Count - 1], dstGroup);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: MoveUnitsToAnotherGroup() " + e);
        }
    }

    /// <summary>
    /// Same loop as the name-based overload, without the existence check.
    /// </summary>
    public void MoveUnitsToAnotherGroup(UnitGroup sourceUnitGroup, UnitGroup destinationUnitGroup)
    {
        try
        {
            while (sourceUnitGroup.units.Count > 0)
                SetUnitGroup(sourceUnitGroup.units[sourceUnitGroup.units.Count - 1], destinationUnitGroup);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: MoveUnitsToAnotherGroup() " + e);
        }
    }

    public void ShowUnitGroup(string unitGroup, bool show = true)
    {
        try
        {
            UnitGroup group = GetUnitGroup(unitGroup);
            group.ShowUnitGroup(show);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: ShowUnitGroup(string unitGroup, bool state) " + e);
        }
    }

    public void ShowUnitGroup(UnitGroup unitGroup, bool state = true)
    {
        try
        {
            unitGroup.ShowUnitGroup(state);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: ShowUnitGroup(UnitGroup unitGroup, bool state) " + e);
        }
    }

    public void SetPlayerForUnitGroup(string unitGroup, PlayerId player)
    {
        try
        {
            UnitGroup group = GetUnitGroup(unitGroup);
            SetPlayerForUnitGroup(group, player);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetPlayerForUnitGroup(string unitGroup, PlayerId player) " + e);
        }
    }

    /// <summary>
    /// Skill setup and the autotest notice happen only when the group is handed to player index 0.
    /// </summary>
    public void SetPlayerForUnitGroup(UnitGroup unitGroup, PlayerId player)
    {
        try
        {
            unitGroup.SetPlayer(player);

            if ((int)player == 0)
            {
                unitGroup.InitUnitSkills();

                if (autotestEnabled)
                {
                    MissionTest.instance.OnUnitGroupReceivedForPlayer(unitGroup);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SetPlayerForUnitGroup(UnitGroup unitGroup, PlayerId player) " + e);
        }
    }

    public void IncreaseLevelLimits()
    {
        LevelLimits.Instance.IncreaseLevelLimits();
    }

    /// <summary>
    /// Switches off the location's activeLocation flag. An unknown name is logged.
    /// </summary>
    public void DisableLocation(string locationName)
    {
        try
        {
            var location = GameLogic.instance.GetLocation(locationName);
            location.activeLocation = false;
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: DisableLocation(string locationName) " + e);
        }
    }

    /// <summary>
    /// Posts an event carrying only the sound's number.
    /// </summary>
    internal void PlayMissionSound(int soundID)
    {
        GameLogic.instance.AddEvent(new OnPlayMissionSoundEvent(soundID));
    }

    internal void Play3DMissionSound(string name)
    {
        GameLogic.instance.AddEvent(new OnPlay3DMissionSoundEvent(name));
    }

    // objective
    public Objective CreateObjective<T>(string text, params object[] list) where T : ObjectiveLogic, new()
    {
        // The logic joins the list before its Objective exists, and the two are linked both ways
        // before OnStart. If this is called during a dispatch loop, the new logic is past that
        // loop's captured count and misses the current event.
        var logic = new T();
        this.objectives.Add(logic);

        var objective = new Objective();
        objective.text = text;

        objective.list = list;
        objective.AddEvent(new OnCreateObjectiveEvent(text, list));
        objective.objectiveLogic = logic;

        logic.objective = objective;

        if (autotestEnabled)
        {
            MissionTest.instance.OnObjectiveCreated(objective);
        }

        // OnStart runs last, so the logic already sees its objective, text, list and the create
        // event.
        logic.OnStart();

        return objective;
    }

    /// <summary>
    /// Posts a delete event but leaves the logic in the objectives list, so it keeps receiving
    /// events. DestroyObjective is the call that detaches it.
    /// </summary>
    internal void DeleteObjective(Objective objective)
    {
        objective.AddEvent(new OnDeleteObjectiveEvent());
        if (autotestEnabled)
        {
            MissionTest.instance.OnObjectiveDeleted(objective);
        }
    }

    internal void HideObjective(Objective objective)
    {
        objective.AddEvent(new OnHideObjectiveEvent());
        if (autotestEnabled)
        {
            MissionTest.instance.OnObjectiveHidden(objective);
        }
    }

    /// <summary>
    /// Replaces the text and arguments and posts an update event. The objective's state is
    /// untouched.
    /// </summary>
    internal void UpdateObjectiveText(Objective objective, string text, params object[] list)
    {
        objective.text = text;
        objective.list = list;
        objective.AddEvent(new OnUpdateObjectiveTextEvent(text, list));
    }

    /// <summary>
    /// Nulls every slot holding this objective's logic, including duplicates, and posts no event.
    /// ServerUpdate compacts the list later.
    /// </summary>
    internal void DestroyObjective(Objective objective)
    {
        if (objective.objectiveLogic != null)
        {
            for (int i = 0, c = this.objectives.Count; i < c; i++)
            {
                if (this.objectives[i] == objective.objectiveLogic)
                {
                    this.objectives[i] = null;
                }
            }
        }
        if (autotestEnabled)
        {
            MissionTest.instance.OnObjectiveDestroyed(objective);
        }
    }

    /// <summary>
    /// Success and failure both set the state and remove markers. They differ only in the order of
    /// those steps relative to posting the event.
    /// </summary>
    internal void SetObjectiveSuccess(Objective objective)
    {
        objective.AddEvent(new OnSetObjectiveSuccessEvent());
        objective.state = Objective.ObjectiveState.Success;
        objective.RemoveMarkers();
        if (autotestEnabled)
        {
            MissionTest.instance.OnObjectiveSucceeded(objective);
        }
    }

    internal void SetObjectiveFailed(Objective objective)
    {
        objective.RemoveMarkers();
        objective.state = Objective.ObjectiveState.Failed;
        objective.AddEvent(new OnSetObjectiveFailedEvent());
        if (autotestEnabled)
        {
            MissionTest.instance.OnObjectiveFailed(objective);
        }
    }

    /// <summary>
    /// Passes straight to WeatherControl.
    /// </summary>
    internal void ChangeToNextWeather(float changeDuration)
    {
        WeatherControl.Instance.ChangeToNextWeatherSetup(changeDuration);
    }

    internal void ChangeToWeather(int weatherSetupIndex, float changeDuration = 0f)
    {
        WeatherControl.Instance.ChangeToWeatherSetup(weatherSetupIndex, changeDuration);
    }

    // sets the vehicle lights servertime
    internal void SetVehicleLights(bool on, float duration = 5.0f)
    {
        // this is a new method. By default old maps cannot call this method 
        if (vehicleLights)
            GameLogic.instance.AddEvent(new OnSetVehicleLightsEvent(on, duration));
        else
            Debug.LogError("You are calling SetVehicleLights in the mission script, but the vehicle lights property is false! Set the property to true in edit mode!");
    }

    internal void ShowFrontLine(string pathName)
    {
        UnityEngine.Debug.LogWarning("Server side >>Mission.ShowFrontLine<< NOT IMPLEMENTED!");
    }

    internal void HideFrontLine(string pathName)
    {
        UnityEngine.Debug.LogWarning("Server side >>Mission.HideFrontLine<< NOT IMPLEMENTED!");
    }

    // Camera Cutscene
    internal void EnableCameraCutsceneMode()
    {
        // Detaches the camera from units before entering cutscene mode. The server camera then
        // starts from the live camera position with angle 0 and zoom 1.
        CameraControl.instance.UnfollowUnits();
        CameraControl.instance.EnableCutsceneMode();
        this.cutsceneCamera.position = (Vector3)CameraControl.instance.position;
        this.cutsceneCamera.angle = 0.0f;
        this.cutsceneCamera.zoom = 1.0f;

        GameLogic.instance.AddEvent(new OnEnableCameraServerMode());
    }

    internal void DisableCameraCutsceneMode()
    {
        // Zooms up to 1.1 pass without a log. Anything higher is reported but does not stop the
        // switch back.
        if (this.cutsceneCamera.zoom > 1.1f)
        {
            UnityEngine.Debug.LogErrorFormat("Cutscene camera zoom is greater than 1 when disabling cutscene mode. Zoom: {0}", this.cutsceneCamera.zoom);
        }

        CameraControl.instance.UnfollowUnits();
        CameraControl.instance.DisableCutsceneMode();

        GameLogic.instance.AddEvent(new OnDisableCameraServerMode());
    }

    // ==============================================================
    // This methods are here, because MissionScript cannot access, the MetaGame and the PlayerProfile, because it is on a different assembly

    internal GeneralType GetSelectedGeneral()
    {
        return PlayerProfile.instance.GetSelectedGeneral();
    }

    internal ChallengeType GetCurrentChallenge()
    {
        return MetaGame.instance.currentChallenge;
    }

    internal bool GotSkill(SkillType skill)
    {
        return PlayerProfile.instance.IsSkillAvaliable(PlayerId.Player1, skill);
    }

    internal GameType GetMultiplayerGameType()
    {
        return Multiplayer.instance.lobbySettings.gameType;
    }
    // ==============================================================

    internal void MissionChatter(Portrait portrait, string vo, float preDelay = 0, float postDelay = 2, MissionVoiceMode voiceMode = MissionVoiceMode.Normal)
    {
        // Only queues the line with MissionHelper. Note that the argument order changes, with the
        // voice mode passed before the delays.
        MissionHelper.instance.MissionChatterEnqueue(portrait, vo, voiceMode, preDelay, postDelay);
    }

    internal void Shout(string vo, MissionVoiceMode voiceMode = MissionVoiceMode.Normal)
    {
        GameLogic.instance.AddEvent(new OnShout(vo, MissionVoiceMode.Normal));
    }

    /// <summary>
    /// Resolves the location by name and sends the warning at its position. A failed lookup is
    /// logged.
    /// </summary>
    internal void SendMinimapWarning(MinimapWarningType type, string locationName)
    {
        try
        {
            var location = GameLogic.instance.GetLocation(locationName);
            SendMinimapWarning(type, location.position);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SendMinimapWarning(MinimapWarningType type, string locationName) " + e);
        }
    }

    internal void SendMinimapWarning(MinimapWarningType type, Vector3 position)
    {
        try
        {
            GameLogic.instance.AddEvent(new OnMinimapWarningEvent(type, position));

            if (autotestEnabled)
            {
                MissionTest.instance.OnMinimapMarkerOccured(type, position);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Invalid parameters: SendMinimapWarning(MinimapWarningType type, Vector3 position) " + e);
        }
    }

    /// <summary>
    /// A one-shot timer that holds the absolute server frame at which it fires, a name reported to
    /// TimerEnded listeners, and an optional delegate run first.
    /// </summary>
    public class TimeEvent
    {
        internal string name;
        /// <summary>
        /// Absolute frame number, not a remaining count. UpdateTimeEvents fires the event once
        /// Mission.frameCount reaches or passes it.
        /// </summary>
        internal int frameCount;

        internal TimeEvent()
        {
        }

        internal TimeEvent(string name, int frameCount, EndDelegate endDelegate = null)
        {
            this.name = name;
            this.frameCount = frameCount;
            this.endDelegate = endDelegate;
        }
        public delegate void EndDelegate();
        /// <summary>
        /// Optional. OnEnd does nothing when it is null.
        /// </summary>
        EndDelegate endDelegate = null;

        internal void OnEnd()
        {
            if (endDelegate != null)
                endDelegate();
        }
    }

    /// <summary>
    /// Names need not be unique. Several timers with the same name each fire and each report that
    /// name.
    /// </summary>
    internal void StartTimer(string name, float time, TimeEvent.EndDelegate endDelegate = null)
    {
        // Delay is turned into a server frame number at 20 frames per second and truncated, so 1.5
        // s started at frame 100 ends at frame 130 and 0.04 s rounds down to the current frame. A
        // timer fires once the frame count reaches or passes this value.
        timeEvents.Add(new TimeEvent(name, (int)(frameCount + (time * 20f)), endDelegate));
    }

    /// <summary>
    /// The name is built from the delay, so DelayCall(2.5f, ...) reports "DelayCall_2.5s" to
    /// TimerEnded listeners.
    /// </summary>
    internal void DelayCall(float time, TimeEvent.EndDelegate endDelegate = null)
    {
        StartTimer("DelayCall_" + time + "s", time, endDelegate);
    }

    /// <summary>
    /// 0.05 s times 20 gives one frame, so the delegate fires on the first update whose frame count
    /// reaches the cached frame plus 1.
    /// </summary>
    internal void DelayCallNextFrame(TimeEvent.EndDelegate endDelegate = null)
    {
        StartTimer("DelayCallNextFrame", 0.05f, endDelegate);
    }
}
