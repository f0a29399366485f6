/*
 * Runs a scripted, automated mission test on the server. MissionTest is a singleton base class:
 * subclasses override its empty event hooks and call its protected helpers to order units around.
 * ServerStart sets game speed 4 and creates the grenade lists. ServerUpdate then runs every server
 * frame: it logs a timeout, fires due timers, calls the subclass update, advances supply
 * operations and control groups, and once per 20 frames runs grenade and medkit automation.
 * Helpers only add TestPlayerCommand entries, which are executed together and cleared at the end
 * of each ServerUpdate; difficulty and general set by the Init methods are restored when the
 * component is disabled.
 */
using Kite;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MissionTest : MonoBehaviourSingleton<MissionTest> {
    /// <summary>
    /// Result entry for one mission run; for a failed or timed-out run the constructor also frames
    /// the player's forces and requests a screenshot before returning.
    /// </summary>
    public class ResultRecord : AutoTestSystem.ResultRecord
    {
        public ResultRecord(Missions mission, AutoTestSystem.ResultRecord.Result result, string logs)
            : base(mission, result, logs) {

            // Only Fail and Timeout results take a screenshot; other results just store mission,
            // result and logs through the base constructor.
            if ((result == AutoTestSystem.ResultRecord.Result.Fail) || (result == AutoTestSystem.ResultRecord.Result.Timeout)) {

                // Hides the developer console before the capture so it is not part of the image.
                Debug.developerConsoleVisible = false;

                Vector3 pos = Vector3.zero;
                int unitCount = 0;
                // Walks the client-side active units and sums ServerPosition for each unit that
                // passes the alignment, owner and type test below.
                foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits) {
                    if (unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) == Unit.UnitAlignment.Own && !unit.HasOwner() && (unit.prototype.IsInfantry() || (unit.IsGroundVehicle() && !unit.prototype.IsSupportVehicle()))) {
                        pos += unit.ServerPosition;
                        unitCount++;
                    }
                }

                // Averages only the player's own unowned infantry and ground combat vehicles,
                // leaving out support vehicles. If none qualify, the camera stays where it is.
                if (unitCount > 0) {
                    pos /= unitCount;
                    MonoBehaviourSingleton<CameraControl>.instance.TeleportTo(pos);
                }
                // Called whether or not the camera was teleported, right before the screenshot is
                // requested.
                MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);
             
                // Joins build number, auto-test state, mission, result and seed with underscores,
                // e.g. "<build>_<state>_<mission>_Timeout_<seed>".
                string screenshotFilename = string.Format("{0}_{1}_{2}_{3}_{4}", BuildInfo.buildNumber, MetaGameSingleton<AutoTestSystem>.instance.state, mission, result, seed);
                string fullFilename = screenshotFilename + ".png";
                int i = 0;
                // Takes the first name not already on disk: if base.png exists it tries
                // base_0.png, then base_1.png and so on, so earlier captures with the same key are
                // not overwritten.
                while (System.IO.File.Exists(fullFilename)) {
                    fullFilename = screenshotFilename + string.Format("_{0}.png", i);
                    i++;
                }

                ScreenCapture.CaptureScreenshot(fullFilename);
            }
        }

        public override string ToString()
        {
            // One comma-separated row of mission, result, time and seed, with logs last inside
            // double quotes so commas in the log text stay in a single field.
            return string.Format("{0},{1},{2},{3},\"{4}\"", mission, result, time, seed, logs);
        }

        public override string ToShortString()
        {
            return result.ToString();
        }
    }

    /// <summary>
    /// Set of units tracked by a test; ServerUpdate calls Update on every registered group each
    /// frame to drop units that left play.
    /// </summary>
    protected class TestControlGroup {
        public List<ServerUnit> units;

        private TestControlGroup() { }

        public TestControlGroup(List<ServerUnit> units) {
            // Copies the list, so later changes to the caller's list do not change the group.
            this.units = new List<ServerUnit>(units);
        }

        public void Update() {
            // Walks backward so each Remove does not shift entries that are still to be visited.
            for (int i = units.Count - 1; i >= 0; i--) {
                ServerUnit unit = units[i];
                // Drops units that gained an owner, died, were destroyed or abandoned, and supply
                // trucks whose fuel and ammo are both empty: fuel 0 with ammo 5 keeps the truck,
                // fuel 0 with ammo 0 drops it.
                if (unit.HasOwner() || unit.isDead || unit.isDestroyed || unit.IsAbandoned() || (unit.prototype.subtype == Subtype.Supply && unit.state.resources.supply.fuel <= 0 && unit.state.resources.supply.ammo <= 0)) {
                    units.Remove(unit);
                }
            }
        }

        public void ClearUnits() {
            units.Clear();
        }

        public void AddUnits(ServerUnit unit) {
            AddUnits(new List<ServerUnit>() { unit });
        }
        public void AddUnits(List<ServerUnit> units) {
            foreach (ServerUnit unit in units) {
                // Units already in the group are skipped, so adding the same unit twice leaves one
                // entry.
                if (this.units.Contains(unit)) {
                    continue;
                }

                this.units.Add(unit);
            }
        }

        public void RemoveUnits(ServerUnit unit) {
            RemoveUnits(new List<ServerUnit>() { unit });
        }

        /// <summary>
        /// Removes each given unit from the group; units that are not in the group are ignored,
        /// because List.Remove just returns false for them.
        /// </summary>
        public void RemoveUnits(List<ServerUnit> units) {
            for (int i = units.Count - 1; i >= 0; i--) {
                ServerUnit unit = units[i];
                this.units.Remove(unit);
            }
        }
    }

    /// <summary>
    /// State for one resupply job; UpdateSupplyOperation advances it every server update until
    /// StopSupplyOperation removes it.
    /// </summary>
    protected class SupplyOperation {
        public List<ServerUnit> unitsToCheck;
        public List<ServerUnit> supplyUnits;
        public bool checkFuel;
        public bool checkAmmo;
        /// <summary>
        /// Ammo triggers are fractions of each prototype's AP, HE and bullet capacity, while the
        /// fuel triggers are compared directly with the unit's current fuel value.
        /// </summary>
        public float ammoLowTrigger;
        public float ammoMaxTrigger;
        public float fuelLowTrigger;
        public float fuelMaxTrigger;
        public SupplyOperationDelegate completionDelegate;

        /// <summary>
        /// Units waiting for resupply; created on the first update, a unit joins at a low trigger
        /// and leaves once it reaches the max trigger.
        /// </summary>
        public List<ServerUnit> depletedUnits;
    }

    /// <summary>
    /// One pending order: the command, a copy of its units and the queued flag passed on to
    /// CommandQueue.
    /// </summary>
    public class TestPlayerCommand {
        public UnitCommand command;
        public List<ServerUnit> units;
        public bool queued;
    }

    protected delegate void SupplyOperationDelegate();

    /// <summary>
    /// Used by InitDifficulty: Easy sets the current mission's easy-mode flag, Normal clears it.
    /// </summary>
    public enum Difficulty {
        Easy,
        Normal
    }
    public Campaign campaign;
    public Difficulty difficulty = Difficulty.Normal;
    public GeneralType general;
    [Tooltip("Base skills are enabled for the given nation and general. Select additional skills for the test.")]
    public SkillType[] skills;

    /// <summary>
    /// The saved easy-mode flag plus a marker that it was overwritten, so RestoreDifficulty writes
    /// back only a value that was actually saved.
    /// </summary>
    private bool originalEasyMode;
    private bool difficultySet;
    /// <summary>
    /// The general selected before InitGeneralAndSkills, with profileSet guarding RestoreGeneral
    /// the same way.
    /// </summary>
    private GeneralType originalGeneral;
    private bool profileSet;

    /// <summary>
    /// Converted to server frames at 20 per second; the default of 1800 seconds becomes frame
    /// 36000.
    /// </summary>
    [Tooltip("Timeout in seconds")]
    public float timeout = 1800; // 30 minutes

    /// <summary>
    /// Turns true the first time the camera has at least one target unit, after which ServerUpdate
    /// stops retrying control group 1.
    /// </summary>
    private bool hasCameraFollowBeenSet;

    /// <summary>
    /// Commands added during one frame; executed and cleared at the end of ServerUpdate.
    /// </summary>
    private List<TestPlayerCommand> commands = new List<TestPlayerCommand>();

    /// <summary>
    /// Pending timers from StartTimer, each holding an absolute frame number that UpdateTimeEvents
    /// compares with the current frame.
    /// </summary>
    private List<Mission.TimeEvent> timeEvents = new List<Mission.TimeEvent>();

    /// <summary>
    /// Only groups made through CreateTestControlGroup are listed here, and only listed groups are
    /// pruned each update.
    /// </summary>
    private List<TestControlGroup> testControlGroups = new List<TestControlGroup>();

    /// <summary>
    /// Active operations; an operation with no suppliers removes itself from this list while it is
    /// being updated.
    /// </summary>
    private List<SupplyOperation> supplyOperations = new List<SupplyOperation>();

    protected TestControlGroup CreateTestControlGroup() {
        return CreateTestControlGroup(new List<ServerUnit>());
    }

    /// <summary>
    /// Registers the new group so ServerUpdate prunes it; DisbandTestControlGroup only stops that
    /// pruning and leaves the group's unit list as it is.
    /// </summary>
    protected TestControlGroup CreateTestControlGroup(List<ServerUnit> units) {
        TestControlGroup testControlGroup = new TestControlGroup(units);
        testControlGroups.Add(testControlGroup);
        return testControlGroup;
    }

    protected void DisbandTestControlGroup(TestControlGroup testControlGroup) {
        testControlGroups.Remove(testControlGroup);
    }

    /// <summary>
    /// Setting enabled to false triggers OnDisable, which restores the saved difficulty and
    /// general; game speed and time scale go back to 1.
    /// </summary>
    public void Stop() {
        this.enabled = false;
        MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled = false;
        MonoBehaviourSingleton<GameLogic>.instance.gameSpeed = 1;
        Time.timeScale = MonoBehaviourSingleton<GameLogic>.instance.gameSpeed;

        Debug.Log("MissionTest: Stopped");
    }

    /// <summary>
    /// InitGrenadiers creates the grenade lists, so it must run before AddGrenadiers or the
    /// once-per-second grenade update touch them; OnServerStart comes after it, so subclasses can
    /// already add grenadiers there.
    /// </summary>
    internal void ServerStart() {
        this.enabled = true;
        MonoBehaviourSingleton<GameLogic>.instance.gameSpeed = 4;
        Time.timeScale = MonoBehaviourSingleton<GameLogic>.instance.gameSpeed;

        InitGrenadiers();

        OnServerStart();
    }

    internal void ServerUpdate() {
        // Logs once, on the exact frame ceil(timeout × 20), e.g. frame 36000 for 1800 seconds; it
        // only logs, and nothing here stops the test.
        if (MonoBehaviourSingleton<GameLogic>.instance.frameCount == Mathf.CeilToInt(timeout * 20)) {
            Debug.LogError("MissionTest: Timeout reached (" + timeout + " seconds)");
        }

        //Just for safety. I don't want any test to quit at once because camera cannot find "a suitable target".
        //So, I add a chance for a mission test to set camera follow a suitable unit.
        if (MonoBehaviourSingleton<CameraControl>.instance.targetUnits.Count <= 0 && !hasCameraFollowBeenSet) {
            FollowControlGroupWithCamera(ControlGroupID.Group1);
        }
        else {
            // Any update that finds a camera target ends the retries for good, even if the camera
            // loses its targets later.
            hasCameraFollowBeenSet = true;
        }

        // Timers fire before OnServerUpdate, so delayed callbacks and the subclass update both add
        // commands that are executed together at the end of this frame.
        UpdateTimeEvents();

        OnServerUpdate();

        // Walks backward because an operation with no supply units removes itself from
        // supplyOperations during its own update.
        for (int i = supplyOperations.Count - 1; i >= 0; i--) {
            UpdateSupplyOperation(supplyOperations[i]);
        }

        foreach (TestControlGroup testControlGroup in testControlGroups) {
            testControlGroup.Update();
        }

        // Every 20th frame, i.e. once per game second at 20 frames per second.
        if (MonoBehaviourSingleton<GameLogic>.instance.frameCount % 20 == 0) { //1 sec
            UpdateGrendeTargetSearch();
            UpdateMedkitUsers();
        }

        // Everything queued this frame by timers, hooks, supply, grenade and medkit code goes out
        // at once; clearing afterwards keeps a command from being sent twice.
        CommandQueue.ExecuteTestPlayerCommands(commands);
        commands.Clear();
    }

    private void UpdateTimeEvents() {
        // Walks backward so RemoveAt leaves lower indices in place; timers a callback adds go to
        // the end and are first checked on a later update.
        for (int i = timeEvents.Count - 1; i >= 0; i--) {
            // Fires once the frame is reached or passed, so an event whose frame is already in the
            // past still fires on the next check.
            if (timeEvents[i].frameCount <= MonoBehaviourSingleton<GameLogic>.instance.frameCount) {
                // OnTimerEnd sees every expired timer's name, including generated delay names,
                // before the timer's own delegate runs.
                OnTimerEnd(timeEvents[i].name);
                timeEvents[i].OnEnd();
                timeEvents.RemoveAt(i);
            }
        }
    }

    internal void InitDifficulty() {
        // Saves the current mission's easy-mode flag before overwriting it for the test.
        originalEasyMode = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected;
        MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected = difficulty == Difficulty.Easy;
        difficultySet = true;
    }

    private void RestoreDifficulty() {
        if (difficultySet) {
            MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected = originalEasyMode;
        }
    }

    /// <summary>
    /// Switches the profile's general and skills for the test; only the previous general is saved
    /// for RestoreGeneral.
    /// </summary>
    internal void InitGeneralAndSkills() {
        originalGeneral = MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral();
        MetaGameSingleton<PlayerProfile>.instance.SetGeneral(general);
        MetaGameSingleton<PlayerProfile>.instance.SetSkills(skills);
        profileSet = true;
    }

    private void RestoreGeneral() {
        if (!profileSet) return;
        MetaGameSingleton<PlayerProfile>.instance.SetGeneral(originalGeneral);
    }

    void Update() {

    }

    /// <summary>
    /// Runs whenever the component is disabled, including through Stop; each restore does nothing
    /// if its Init method was never called.
    /// </summary>
    void OnDisable() {
        RestoreDifficulty();
        RestoreGeneral();
    }

    /// <summary>
    /// Goes through game events instead of setting the camera directly, adding two identical
    /// OnSelectControlGroupEvent entries for the group.
    /// </summary>
    internal void FollowControlGroupWithCamera(ControlGroupID id) {
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnSelectControlGroupEvent(id));
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnSelectControlGroupEvent(id));
    }

    /// <summary>
    /// This and the hooks below do nothing by default; subclasses override the ones they need.
    /// OnServerStart runs once from ServerStart, and OnServerUpdate runs each frame from
    /// ServerUpdate after due timers have fired.
    /// </summary>
    protected virtual void OnServerStart() {

    }
    protected virtual void OnServerUpdate() {
        
    }

    internal virtual void OnUnitEnteredLocation(string locationName, ServerUnit unit) {

    }

    internal virtual void OnUnitLeftLocation(string locationName, ServerUnit unit) {

    }

    internal virtual void OnChatterEnded() {

    }

    internal virtual void OnUnitDied(ServerUnit unit) {

    }

    internal virtual void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured) {

    }

    internal virtual void OnObjectiveCreated(Objective obj) {

    }

    internal virtual void OnObjectiveDeleted(Objective obj) {

    }

    internal virtual void OnObjectiveDestroyed(Objective obj) {

    }

    internal virtual void OnObjectiveHidden(Objective obj) {

    }

    internal virtual void OnObjectiveSucceeded(Objective obj) {

    }

    internal virtual void OnObjectiveFailed(Objective obj) {

    }

    internal virtual void OnMarkerCreated(Marker marker) {

    }

    internal virtual void OnMarkerDestroyed(Marker marker) {

    }

    internal virtual void OnReinforcementArrived(UnitGroup reinforcementGroup) {

    }

    internal virtual void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup) {

    }

    internal virtual void OnMinimapMarkerOccured(MinimapWarningType type, Vector3 pos) {

    }
    /// <summary>
    /// Receives the name of every expired timer, including "DelayCall_&lt;seconds&gt;s" and
    /// "DelayCallNextFrame" from the delay helpers, so overrides should compare against names they
    /// started themselves.
    /// </summary>
    internal virtual void OnTimerEnd(string timerName) {

    }

    internal virtual void OnUnitGroupWipedOut(UnitGroup unitGroup) {

    }

    internal virtual void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply) {

    }

    protected ServerUnit GetUnitByName(string unitName) {
        return MonoBehaviourSingleton<Mission>.instance.GetUnitByName(unitName);
    }

    protected Location GetLocation(string locationName) {
        return MonoBehaviourSingleton<Mission>.instance.GetLocation(locationName);
    }

    protected UnitGroup GetUnitGroup(string unitGroupName) {
        return MonoBehaviourSingleton<Mission>.instance.GetUnitGroup(unitGroupName);
    }

    /// <summary>
    /// Copies the unit list so the caller may change its own list afterwards; nothing is executed
    /// before the end of the current ServerUpdate.
    /// </summary>
    protected void AddTestCommand(List<ServerUnit> units, UnitCommand command, bool queued = false) {
        commands.Add(new TestPlayerCommand() { command = command, units = new List<ServerUnit>(units), queued = queued });
    }

    protected void AddTestCommand(ServerUnit unit, UnitCommand command, bool queued = false) {
        AddTestCommand(new List<ServerUnit>() { unit }, command, queued);
    }

    protected void StartTimer(string timerName, float time, Mission.TimeEvent.EndDelegate endDelegate = null) {
        // The deadline is frameCount + time × 20, truncated to an int: 2.5 s from frame 100 gives
        // frame 150, and 0.07 s gives frame 101.
        timeEvents.Add(new Mission.TimeEvent(timerName, (int)(MonoBehaviourSingleton<GameLogic>.instance.frameCount + time * 20), endDelegate)); //20 = 1 sec
    }

    protected void DelayCall(float time, Mission.TimeEvent.EndDelegate delayedDelegate) {
        // The name carries the delay, e.g. 10 gives "DelayCall_10s", so delays of equal length
        // share the same name in OnTimerEnd.
        StartTimer("DelayCall_" + time + "s", time, delayedDelegate);
    }

    protected void DelayCallNextFrame(Mission.TimeEvent.EndDelegate delayedDelegate) {
        // 0.05 s × 20 is one frame, so the delegate fires at the first time-event check of a later
        // frame.
        StartTimer("DelayCallNextFrame", 0.05f, delayedDelegate);
    }

    /// <summary>
    /// completeDistance becomes the command's arrival tolerance; groupCompletionDelegate is passed
    /// through unchanged.
    /// </summary>
    protected void MoveToPoint(List<ServerUnit> units, Vector3 position, bool queued = false, UnitGroup.CommandDelegate groupCompletionDelegate = null, UnitGroup.CommandDelegate groupFirstArrivedDelegate = null, float groupFirstArrivedDelay = 0, float completeDistance = 0) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
        cmd.targetPoint = position;
        cmd.GroupCompletionDelegate = groupCompletionDelegate;
        cmd.arrivalTolerance = completeDistance;

        // The first-arrival delegate is wrapped: on first arrival a timer of
        // groupFirstArrivedDelay seconds starts, and when it fires the delegate is called with
        // null instead of the original argument; a delay of 0 fires at the next time-event check.
        if (groupFirstArrivedDelegate != null) {
            cmd.GroupFirstArrivedDelegate = (a) => {
                DelayCall(groupFirstArrivedDelay, () => {
                    groupFirstArrivedDelegate(null);
                });
            };
        }

        AddTestCommand(units, cmd, queued);
    }

    /// <summary>
    /// Single-unit version: uses the per-unit CompletionDelegate and leaves arrival tolerance at
    /// the command's default.
    /// </summary>
    protected void MoveToPoint(ServerUnit unit, Vector3 position, bool queued = false, UnitCommand.UnitCommandDelegate completionDelegate = null) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
        cmd.targetPoint = position;
        cmd.CompletionDelegate = completionDelegate;

        AddTestCommand(unit, cmd, queued);
    }

    protected void MoveToPointWithFormation(List<ServerUnit> units, Vector3 position, float direction, int maxUnitsInOneRow = 6, bool queued = false, UnitGroup.CommandDelegate groupCompletionDelegate = null, UnitGroup.CommandDelegate groupFirstArrivedDelegate = null, float groupFirstArrivedDelay = 0, float completeDistance = 0) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
        cmd.targetPoint = position;
        cmd.direction = direction;
        // Row width is clamped to 2 through 10: 12 becomes 10 and 1 becomes 2.
        cmd.intParam = Mathf.Clamp(maxUnitsInOneRow, 2, 10);
        cmd.GroupCompletionDelegate = groupCompletionDelegate;
        cmd.arrivalTolerance = completeDistance;

        if (groupFirstArrivedDelegate != null) {
            cmd.GroupFirstArrivedDelegate = (a) => {
                DelayCall(groupFirstArrivedDelay, () => {
                    groupFirstArrivedDelegate(null);
                });
            };
        }

        AddTestCommand(units, cmd, queued);
    }

    protected void MoveToPointWithFormation(List<ServerUnit> units, Location location, int maxUnitsInOneRow = 6, bool queued = false, UnitGroup.CommandDelegate groupCompletionDelegate = null, UnitGroup.CommandDelegate groupFirstArrivedDelegate = null, float groupFirstArrivedDelay = 0, float completeDistance = 0) {
        // The location's yaw, its rotation about the Y axis in degrees, becomes the formation
        // direction.
        MoveToPointWithFormation(units, location.position, location.rotation.eulerAngles.y, maxUnitsInOneRow, queued, groupCompletionDelegate, groupFirstArrivedDelegate, groupFirstArrivedDelay, completeDistance);
    }

    /// <summary>
    /// Same flow as the group MoveToPoint, including the delayed first-arrival wrapper, but with an
    /// attack-move command.
    /// </summary>
    protected void AttackMoveToPoint(List<ServerUnit> units, Vector3 position, bool queued = false, UnitGroup.CommandDelegate groupCompletionDelegate = null, UnitGroup.CommandDelegate groupFirstArrivedDelegate = null, float groupFirstArrivedDelay = 0, float completeDistance = 0) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
        cmd.targetPoint = position;
        cmd.GroupCompletionDelegate = groupCompletionDelegate;
        cmd.arrivalTolerance = completeDistance;

        if (groupFirstArrivedDelegate != null) {
            cmd.GroupFirstArrivedDelegate = (a) => {
                DelayCall(groupFirstArrivedDelay, () => {
                    groupFirstArrivedDelegate(null);
                });
            };
        }

        AddTestCommand(units, cmd, queued);
    }

    protected void AttackMoveToPoint(ServerUnit unit, Vector3 position, bool queued = false, UnitCommand.UnitCommandDelegate completionDelegate = null) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
        cmd.targetPoint = position;
        cmd.CompletionDelegate = completionDelegate;

        AddTestCommand(unit, cmd, queued);
    }

    protected void AttackMoveToPointWithFormation(List<ServerUnit> units, Vector3 position, float direction, int maxUnitsInOneRow = 6, bool queued = false, UnitGroup.CommandDelegate groupCompletionDelegate = null, UnitGroup.CommandDelegate groupFirstArrivedDelegate = null, float groupFirstArrivedDelay = 0, float completeDistance = 0) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPointWithDir);
        cmd.targetPoint = position;
        cmd.direction = direction;
        cmd.intParam = Mathf.Clamp(maxUnitsInOneRow, 2, 10);
        cmd.GroupCompletionDelegate = groupCompletionDelegate;
        cmd.arrivalTolerance = completeDistance;

        if (groupFirstArrivedDelegate != null) {
            cmd.GroupFirstArrivedDelegate = (a) => {
                DelayCall(groupFirstArrivedDelay, () => {
                    groupFirstArrivedDelegate(null);
                });
            };
        }

        AddTestCommand(units, cmd, queued);
    }

    protected void AttackMoveToPointWithFormation(List<ServerUnit> units, Location location, int maxUnitsInOneRow = 6, bool queued = false, UnitGroup.CommandDelegate groupCompletionDelegate = null, UnitGroup.CommandDelegate groupFirstArrivedDelegate = null, float groupFirstArrivedDelay = 0, float completeDistance = 0) {
        AttackMoveToPointWithFormation(units, location.position, location.rotation.eulerAngles.y, maxUnitsInOneRow, queued, groupCompletionDelegate, groupFirstArrivedDelegate, groupFirstArrivedDelay, completeDistance);
    }

    protected List<ServerUnit> GetCombatVehiclesFromList(List<ServerUnit> units, bool includeTank = true, bool includeSPAntiTank = true, bool includeSPArtillery = true, bool includeSPAntiAir = true, bool includeTransport = false, bool includeRecon = false) {
        // Builds a flag mask from the switches, where tanks add light, medium and heavy subtypes;
        // a unit is kept when its subtype shares any flag with the mask. The defaults pick tanks,
        // SP anti-tank, SP artillery and SP anti-air but not transports or recon cars.
        Subtype selectedTypes = Subtype.None;
        if (includeTank) {
            selectedTypes |= Subtype.MediumTank;
            selectedTypes |= Subtype.LightTank;
            selectedTypes |= Subtype.HeavyTank;
        }
        if (includeSPAntiTank)
            selectedTypes |= Subtype.SPAntiTank;

        if (includeSPArtillery)
            selectedTypes |= Subtype.SPArtillery;

        if (includeSPAntiAir)
            selectedTypes |= Subtype.SPAA;

        if (includeTransport)
            selectedTypes |= Subtype.Transporter;

        if (includeRecon)
            selectedTypes |= Subtype.ReconCar;

        return units.Where(u => u.prototype.subtype.HasAnyFlag(selectedTypes)).ToList();
    }

    protected List<ServerUnit> GetTanksFromList(List<ServerUnit> units) {
        return GetCombatVehiclesFromList(units, true, false, false, false, false, false);
    }

    protected List<ServerUnit> GetTransportsFromList(List<ServerUnit> units) {
        return GetCombatVehiclesFromList(units, false, false, false, false, true, false);
    }

    protected List<ServerUnit> GetSPArtilleryFromList(List<ServerUnit> units) {
        return GetCombatVehiclesFromList(units, false, false, true, false, false, false);
    }

    protected List<ServerUnit> GetSPAntiAirFromList(List<ServerUnit> units) {
        return GetCombatVehiclesFromList(units, false, false, false, true, false, false);
    }

    protected List<ServerUnit> GetTowedAntiTankFromList(List<ServerUnit> units) {
        // Exact equality, unlike the flag tests used by the other subtype filters.
        return units.Where(u => u.prototype.subtype == Subtype.TowedAntiTank).ToList();
    }

    protected List<ServerUnit> GetInfantryFromList(List<ServerUnit> units) {
        return units.Where(u => u.IsInfantry()).ToList();
    }

    protected List<ServerUnit> GetSupportFromList(List<ServerUnit> units, bool includeSupply = true, bool includeRepair = false, bool includeMedicTruck = false) {
        Subtype selectedTypes = Subtype.None;
        if (includeSupply)
            selectedTypes |= Subtype.Supply;
        if (includeRepair)
            selectedTypes |= Subtype.Repair;
        if (includeMedicTruck)
            selectedTypes |= Subtype.MedicalTruck;

        return units.Where(u => u.prototype.subtype.HasAnyFlag(selectedTypes)).ToList();
    }

    protected void OpenHatches(List<ServerUnit> units) {
        // Does nothing unless Player1 has the UseHatch skill; then only units with a commander
        // seat and a closed hatch get an OpenHatch order.
        if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.UseHatch)) {
            return;
        }

        foreach (ServerUnit unit in units) {
            if (unit.crewManager.HasCommanderSeat() && !unit.state.hatchOpened) {
                UnitCommand cmd = new UnitCommand(UnitCommandType.OpenHatch);
                AddTestCommand(unit, cmd);
            }
        }
    }

    protected void UnloadPassengers(List<ServerUnit> units, bool queued = false) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.UnloadPassengers);
        // Only units that carry passengers get the order, and the filtered list is queued even
        // when it is empty.
        AddTestCommand(units.Where(u => u.crewManager.HasPassengers()).ToList(), cmd, queued);
    }

    protected void UnloadCrewFromTransporters(List<ServerUnit> units, bool queued = false) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.UnloadAllUnit);
        // Transporters with no passengers get UnloadAllUnit, the opposite filter from
        // UnloadPassengers for that subtype.
        AddTestCommand(units.Where(u => !u.crewManager.HasPassengers() && u.prototype.subtype == Subtype.Transporter).ToList(), cmd, queued);
    }

    protected void UnHitchTowedUnits(List<ServerUnit> units, bool queued = false) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.UnTow);
        AddTestCommand(units.Where(u => u.HasSlaveUnit()).ToList(), cmd, queued);
    }

    protected void FortifyUnits(List<ServerUnit> units, bool queued = false) {
        // Queues nothing unless Player1 has the SandbagCover skill.
        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.SandbagCover)) {
            UnitCommand cmd = new UnitCommand(UnitCommandType.SetFortified);
            AddTestCommand(units, cmd, queued);
        };
    }

    protected void SetHoldFire(List<ServerUnit> units, bool queued = false) {
        // Only units currently Offensive get SetDefensive, so units already in defensive mode are
        // not sent the order again.
        AddTestCommand(units.Where(u => u.state.behaviour == UnitState.Behaviour.Offensive).ToList(), new UnitCommand(UnitCommandType.SetDefensive), queued);
    }

    protected void SetShootOnSight(List<ServerUnit> units, bool queued = false) {
        // Mirror of SetHoldFire: only Defensive units get SetOffensive.
        AddTestCommand(units.Where(u => u.state.behaviour == UnitState.Behaviour.Defensive).ToList(), new UnitCommand(UnitCommandType.SetOffensive), queued);
    }

    protected void ClearFortify(List<ServerUnit> units, bool queued = false) {
        // Only units that are fortified or bunker-fortified get ClearFortified.
        AddTestCommand(units.Where(u => u.state.isFortified || u.state.isFortifiedBunker).ToList(), new UnitCommand(UnitCommandType.ClearFortified), queued);
    }

    protected void SearchOnLocation(List<ServerUnit> units, Location location) {
        // Splits units round-robin by index into four groups that attack-move to one corner each:
        // six units give groups of 2, 2, 1 and 1 for corners 0 to 3. With fewer than four units
        // some groups are empty but are still queued, and the corner array needs at least four
        // entries.
        Vector3[] corners = location.GetWorldSpaceCorners();
        List<ServerUnit> grp0 = new List<ServerUnit>();
        List<ServerUnit> grp1 = new List<ServerUnit>();
        List<ServerUnit> grp2 = new List<ServerUnit>();
        List<ServerUnit> grp3 = new List<ServerUnit>();
        for (int i = 0; i < units.Count; ++i) {
            ServerUnit unit = units[i];
            switch (i % 4) {
                case 0: grp0.Add(unit); break;
                case 1: grp1.Add(unit); break;
                case 2: grp2.Add(unit); break;
                case 3: grp3.Add(unit); break;
            }
        }

        AttackMoveToPoint(grp0, corners[0]);
        AttackMoveToPoint(grp1, corners[1]);
        AttackMoveToPoint(grp2, corners[2]);
        AttackMoveToPoint(grp3, corners[3]);
    }

    protected void CallAirStrike(AircraftType type, Location location) {
        CallAirStrike(type, location.position, location.rotation.eulerAngles.y);
    }

    protected void CallAirStrike(AircraftType type, Vector3 strikePosition, float direction = 0) {
        UnitCommandType commandType = UnitCommandType.CallFighter;
        // Any type not listed here, fighters included, falls back to CallFighter.
        switch (type) {
            case AircraftType.TacBomber: commandType = UnitCommandType.CallTacBomber; break;
            case AircraftType.Recon: commandType = UnitCommandType.CallRecon; break;
            case AircraftType.HeavyBomber: commandType = UnitCommandType.CallHeavyBomber; break;
            case AircraftType.ParatrooperPlane: commandType = UnitCommandType.CallParatroopers; break;
        }

        UnitCommand cmd = new UnitCommand(commandType);
        cmd.targetPoint = strikePosition;
        cmd.direction = direction;

        // The strike is not tied to any unit, so the command carries an empty unit list.
        AddTestCommand(new List<ServerUnit>(), cmd);
    }

    protected void CallArtilleryStrike(Location strikeLocation) {
        CallArtilleryStrike(strikeLocation.position, strikeLocation.rotation.eulerAngles.y);
    }

    protected void CallArtilleryStrike(Vector3 strikePosition, float direction = 0) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.CallArtilleryStrike);
        cmd.targetPoint = strikePosition;
        cmd.direction = direction;

        AddTestCommand(new List<ServerUnit>(), cmd);
    }

    /// <summary>
    /// Copies the units to check and sorts them with MissionHelper's comparer, which sets the order
    /// in which depleted units are found and served. Only Supply-subtype units are kept as
    /// suppliers; if none are left, the first update ends the operation and calls its delegate.
    /// Defaults start resupply at 20% and stop at 60%.
    /// </summary>
    protected SupplyOperation StartSupplyOperation(List<ServerUnit> unitsToCheck, List<ServerUnit> supplyUnits, bool checkFuel = true, bool checkAmmo = true, float ammoLowTrigger = 0.2f, float ammoMaxTrigger = 0.6f, float fuelLowTrigger = 0.2f, float fuelMaxTrigger = 0.6f, SupplyOperationDelegate completionDelegate = null) {
        SupplyOperation op = new SupplyOperation();
        op.unitsToCheck = new List<ServerUnit>(unitsToCheck);
        op.unitsToCheck.Sort(new MissionHelper.UnitComparerForSupplyOperation());
        op.supplyUnits = supplyUnits.Where(u => u.prototype.subtype == Subtype.Supply).ToList();
        op.checkFuel = checkFuel;
        op.checkAmmo = checkAmmo;
        op.ammoLowTrigger = ammoLowTrigger;
        op.ammoMaxTrigger = ammoMaxTrigger;
        op.fuelLowTrigger = fuelLowTrigger;
        op.fuelMaxTrigger = fuelMaxTrigger;
        op.completionDelegate = completionDelegate;
        supplyOperations.Add(op);
        return op;
    }

    /// <summary>
    /// Removes the operation first, then queues a Stop for each of its suppliers, busy or not.
    /// </summary>
    protected void StopSupplyOperation(SupplyOperation op) {
        supplyOperations.Remove(op);
        foreach (ServerUnit unit in op.supplyUnits) {
            StopUnit(unit);
        }
    }

    /// <summary>
    /// Walks backward because StopSupplyOperation removes each entry from the list.
    /// </summary>
    protected void StopAllSupplyOperations() {
        for (int i = supplyOperations.Count - 1; i >= 0; i--) {
            SupplyOperation op = supplyOperations[i];
            StopSupplyOperation(op);
        }
    }

    private void UpdateSupplyOperation(SupplyOperation op) {
        if (op.depletedUnits == null) op.depletedUnits = new List<ServerUnit>();
        // With no suppliers the operation removes itself, so its completion delegate is called
        // only once on this path.
        if (op.supplyUnits.Count == 0) {
            StopSupplyOperation(op);
            if (op.completionDelegate != null)
                op.completionDelegate();
            return;
        }

        foreach (ServerUnit unit in op.unitsToCheck) {
            // A unit is low when any ammo kind it carries is at or below capacity ×
            // ammoLowTrigger: with ammoAP 40 and trigger 0.2, 8 AP rounds or fewer count. Kinds
            // with zero capacity are ignored.
            bool depletedAmmo = op.checkAmmo && ((unit.prototype.ammoAP > 0 && unit.state.resources.GetAmmoCount(AmmoType.AP) <= unit.prototype.ammoAP * op.ammoLowTrigger)
                || (unit.prototype.ammoHE > 0 && unit.state.resources.GetAmmoCount(AmmoType.HE) <= unit.prototype.ammoHE * op.ammoLowTrigger)
                || (unit.prototype.ammoBullet > 0 && unit.state.resources.GetAmmoCount(AmmoType.Bullet) <= unit.prototype.ammoBullet * op.ammoLowTrigger));
            // Fuel is compared directly with fuelLowTrigger, not scaled by prototype.fuel, which
            // only has to be above zero for the check to apply.
            bool depletedFuel = op.checkFuel && (unit.prototype.fuel > 0 && unit.state.resources.fuel <= op.fuelLowTrigger);

            // Only living, intact, non-abandoned units that are not immersed join, and each unit
            // at most once.
            if ((depletedAmmo || depletedFuel) && unit.IsAlive() && !unit.isDestroyed && !unit.IsAbandoned() && !op.depletedUnits.Contains(unit) && unit.state.sinkState != UnitState.SinkState.Immerse) {
                op.depletedUnits.Add(unit);
            }
        }

        // These stay true only if no supplier has any stock of that kind; the loop ends as soon as
        // both are known to be false.
        bool noMoreFuel = true;
        bool noMoreAmmo = true;
        foreach (ServerUnit unit in op.supplyUnits) {
            if (noMoreFuel && unit.state.resources.supply.fuel > 0)
                noMoreFuel = false;
            if (noMoreAmmo && unit.state.resources.supply.ammo > 0)
                noMoreAmmo = false;
            if (!noMoreFuel && !noMoreAmmo) break;
        }

        for (int i = op.depletedUnits.Count - 1; i >= 0; i--) {
            ServerUnit unit = op.depletedUnits[i];

            // A unit is full when each ammo kind it carries reaches capacity × ammoMaxTrigger:
            // ammoAP 40 with 0.6 needs 24 rounds. Because the exit level is above the entry level,
            // a unit given just one round stays in the list.
            bool fullAmmo = (unit.prototype.ammoAP == 0 || unit.state.resources.GetAmmoCount(AmmoType.AP) >= unit.prototype.ammoAP * op.ammoMaxTrigger)
                && (unit.prototype.ammoHE == 0 || unit.state.resources.GetAmmoCount(AmmoType.HE) >= unit.prototype.ammoHE * op.ammoMaxTrigger)
                && (unit.prototype.ammoBullet == 0 || unit.state.resources.GetAmmoCount(AmmoType.Bullet) >= unit.prototype.ammoBullet * op.ammoMaxTrigger);

            bool fullFuel = (unit.prototype.fuel == 0 || unit.state.resources.fuel >= op.fuelMaxTrigger);

            // A resource no supplier has left counts as satisfied, so units are not kept waiting
            // for stock that cannot come; dead, destroyed or abandoned units are also dropped.
            if ((noMoreAmmo || fullAmmo) && (noMoreFuel || fullFuel)        //satisfied with amount of supply (or no supply available)
                    || unit.isDead || unit.isDestroyed || unit.IsAbandoned()) {    //or depleted unit is not reliable to supply
                if (op.depletedUnits.Contains(unit))
                    op.depletedUnits.Remove(unit);
            }
        }

        // The completion delegate is called on every update that finds no depleted unit; the
        // operation stays registered, so the delegate can run many times until the operation is
        // stopped.
        if (op.depletedUnits.Count == 0) {
            if (op.completionDelegate != null)
                op.completionDelegate();
            return;
        }

        List<ServerUnit> alreadyCheckedSupplyUnitList = new List<ServerUnit>();
        foreach (ServerUnit depletedUnit in op.depletedUnits) {
            bool skip = false;
            foreach (SupplyOperation runningOp in supplyOperations) {
                foreach (ServerUnit supUnit in runningOp.supplyUnits) {
                    // A depleted unit already targeted by a supplier of any operation is skipped,
                    // so two operations do not both send a truck to it.
                    if (supUnit.currentCommand != null && supUnit.currentCommand.targetUnit == depletedUnit) {
                        skip = true;
                        break;
                    }
                }
                if (skip) break;
            }
            if (skip) continue;
            bool getSupply = false;
            foreach (ServerUnit supUnit in op.supplyUnits) {
                // A supplier is free if it has no command, is not resupplying, or is resupplying a
                // unit outside this operation's list; it must also not have been assigned yet in
                // this pass and must hold some fuel or ammo.
                bool canSupply = (supUnit.currentCommand == null || (supUnit.currentCommand.commandType != UnitCommandType.FuelResupply && supUnit.currentCommand.commandType != UnitCommandType.AmmoResupply) || !op.depletedUnits.Contains(supUnit.currentCommand.targetUnit)) && !alreadyCheckedSupplyUnitList.Contains(supUnit)
                    && (supUnit.state.resources.supply.fuel > 0 || supUnit.state.resources.supply.ammo > 0);
                if (canSupply) {
                    getSupply = true;
                    // The same supplier gets a fuel and an ammo resupply for the same target, both
                    // unqueued, fuel first.
                    UnitCommand cmdFuel = new UnitCommand(UnitCommandType.FuelResupply);
                    cmdFuel.targetUnit = depletedUnit;
                    AddTestCommand(supUnit, cmdFuel);
                    UnitCommand cmdAmmo = new UnitCommand(UnitCommandType.AmmoResupply);
                    cmdAmmo.targetUnit = depletedUnit;
                    AddTestCommand(supUnit, cmdAmmo);
                    alreadyCheckedSupplyUnitList.Add(supUnit);
                    break;
                }
            }

            // Once no supplier is free, the remaining depleted units wait for a later update, so
            // units earlier in the list are served first.
            if (!getSupply) break;
        }

        foreach (ServerUnit supUnit in op.supplyUnits) {
            // A supplier whose target is no longer depleted is stopped only if every depleted unit
            // already has some supplier targeting it, so stops happen only when no depleted unit
            // is left waiting.
            if (supUnit.currentCommand != null && supUnit.currentCommand.targetUnit != null && !op.depletedUnits.Contains(supUnit.currentCommand.targetUnit)) {
                bool canStop = true;
                foreach (ServerUnit depletedUnit in op.depletedUnits) {
                    if (!IsUnitBeingSupplied(depletedUnit)) {
                        canStop = false;
                        break;
                    }
                }
                if (canStop) {
                    StopUnit(supUnit);
                }
            }
        }
    }

    /// <summary>
    /// Checks suppliers of every registered operation, not just the one being updated.
    /// </summary>
    private bool IsUnitBeingSupplied(ServerUnit unit) {
        foreach (SupplyOperation op in supplyOperations) {
            foreach (ServerUnit supUnit in op.supplyUnits) {
                if (supUnit.currentCommand != null && supUnit.currentCommand.targetUnit != null && supUnit.currentCommand.targetUnit == unit) {
                    return true;
                }
            }
        }
        return false;
    }

    protected void StopUnit(ServerUnit unit, bool queue = false) {
        AddTestCommand(unit, new UnitCommand(UnitCommandType.Stop), queue);
    }

    protected void StopUnits(List<ServerUnit> units, bool queue = false) {
        AddTestCommand(units, new UnitCommand(UnitCommandType.Stop), queue);
    }

    protected void LayDownUnits(List<ServerUnit> units, bool queued = false) {
        // Only infantry that is not already lying down gets SetLay.
        AddTestCommand(units.Where(u => u.IsInfantry() && u.state.baseStance != UnitState.Stance.Lying).ToList(), new UnitCommand(UnitCommandType.SetLay), queued);
    }

    protected void StandUpUnits(List<ServerUnit> units, bool queued = false) {
        AddTestCommand(units.Where(u => u.IsInfantry() && u.state.baseStance != UnitState.Stance.Standing).ToList(), new UnitCommand(UnitCommandType.SetStand), queued);
    }

    protected void LoadUnitsIntoUnit(List<ServerUnit> units, ServerUnit targetUnit, bool queued = false) {
        UnitCommand cmd = new UnitCommand(UnitCommandType.LoadUnit);
        cmd.targetUnit = targetUnit;
        AddTestCommand(units, cmd, queued);
    }

    protected void LoadUnitIntoUnit(ServerUnit unit, ServerUnit targetUnit, bool queued = false) {
        LoadUnitsIntoUnit(new List<ServerUnit>() { unit }, targetUnit, queued);
    }

    protected void DeployBridge(ServerUnit repairUnit, ServerUnit bridgeUnit, bool queued = false) {
        // Does nothing unless the first unit has the Repair subtype and the second has the
        // PontoonBridge auxiliary flag.
        if (repairUnit.prototype.subtype != Subtype.Repair || !Utils.HasFlag(bridgeUnit.prototype.auxType, AuxiliaryType.PontoonBridge)) return;
        UnitCommand cmd = new UnitCommand(UnitCommandType.DeployBridge);
        cmd.targetUnit = bridgeUnit;
        AddTestCommand(repairUnit, cmd, queued);
    }

    protected Vector3 GetUnitListCenter(List<ServerUnit> units) {
        Vector3 center = Vector3.zero;
        foreach (ServerUnit unit in units) {
            center += unit.ServerPosition;
        }
        // An empty list returns Vector3.zero instead of dividing by zero.
        if (units.Count != 0) center /= units.Count;

        return center;
    }

    /// <summary>
    /// Adds infantry that carries grenades or AT grenades, each once; the list exists only after
    /// ServerStart has run InitGrenadiers.
    /// </summary>
    protected void AddGrenadiers(List<ServerUnit> units) {
        foreach (ServerUnit unit in units) {
            if (grenadiers.Contains(unit) || !unit.IsInfantry()) {
                continue;
            }
            if (unit.state.resources.grenade > 0 || unit.state.resources.grenadeAT > 0) {
                grenadiers.Add(unit);
            }
        }
    }

    protected void AddGrenadeTargetPrototype(List<UnitPrototype> targetPrototypes) {
        foreach(UnitPrototype proto in targetPrototypes) {
            if (grenadeTargetPrototypes.Contains(proto)) continue;
            grenadeTargetPrototypes.Add(proto);
        }
    }
    protected void AddGrenadeTargetPrototype(UnitPrototype targetPrototype) {
        AddGrenadeTargetPrototype(new List<UnitPrototype> { targetPrototype });
    }

    /// <summary>
    /// Emptying both lists makes the grenade update return early; hold lists and pending release
    /// timers still run out by themselves.
    /// </summary>
    protected void StopGrenadeTargetSearch() {
        grenadiers.Clear();
        grenadeTargetPrototypes.Clear();
    }

    /// <summary>
    /// The grenadier pool, the grenadiers and targets held for ten seconds after an assignment, and
    /// the enemy prototypes to attack; all null until InitGrenadiers.
    /// </summary>
    private List<ServerUnit> grenadiersOnHold;
    private List<ServerUnit> grenadiers;
    private List<ServerUnit> targetsOnHold;
    private List<UnitPrototype> grenadeTargetPrototypes;

    private void InitGrenadiers() {
        grenadeTargetPrototypes = new List<UnitPrototype>();
        grenadiersOnHold = new List<ServerUnit>();
        grenadiers = new List<ServerUnit>();
        targetsOnHold = new List<ServerUnit>();
    }

    private void UpdateGrendeTargetSearch() {
        // Runs once per second from ServerUpdate and does nothing until both target prototypes and
        // grenadiers have been added.
        if (grenadeTargetPrototypes.Count == 0 || grenadiers.Count == 0) {
            return;
        }

        for (int index = grenadiers.Count - 1; index >= 0; --index) {
            var unit = grenadiers[index];
            // Grenadiers leave the pool when they have no grenades, AT grenades or panzerfausts
            // left, or are neutral, dead or destroyed.
            if ((unit.state.resources.GetAmmoCount(AmmoType.Grenade) == 0 && unit.state.resources.GetAmmoCount(AmmoType.GrenadeAP) == 0 && unit.state.resources.GetAmmoCount(AmmoType.Panzerfaust) == 0) || unit.IsNeutral() || unit.isDead || unit.isDestroyed) {
                grenadiers.Remove(unit);
            }
        }

        for (int index = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1; index >= 0; --index) {
            var targetUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[index];

            // A target must be alive, not neutral, not already held, of a chosen prototype, and an
            // enemy that Player1 can see.
            if (!targetUnit.IsAlive() || targetUnit.IsNeutral() || targetsOnHold.Contains(targetUnit) || !grenadeTargetPrototypes.Contains(targetUnit.prototype) || targetUnit.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy || !targetUnit.IsVisible(PlayerId.Player1)) {
                continue;
            }

            var grenadiersOnTarget = new List<ServerUnit>();
            foreach (var grenadier in grenadiers) {
                // Picks up to 8 free grenadiers within 65 world units of the target, in pool
                // order.
                if (grenadiersOnHold.Contains(grenadier) || (targetUnit.ServerPosition - grenadier.ServerPosition).magnitude > 65) {
                    continue;
                }

                grenadiersOnTarget.Add(grenadier);
                if (grenadiersOnTarget.Count >= 8) {
                    break;
                }
            }

            if (grenadiersOnTarget.Count <= 0) {
                continue;
            }

            targetsOnHold.Add(targetUnit);
            grenadiersOnHold.AddRange(grenadiersOnTarget);

            // Target and grenadiers are held for 10 seconds; the closure captures this iteration's
            // own list and target, so the release frees exactly these units.
            DelayCall(10, () =>
            {
                grenadiersOnHold.RemoveAll(u => grenadiersOnTarget.Contains(u));
                targetsOnHold.Remove(targetUnit);
            });

            foreach (var grenadier in grenadiersOnTarget) {
                UnitCommand cmd;
                // Weapon order: panzerfaust first, then AT grenade, then ordinary grenade.
                if (grenadier.state.resources.GetAmmoCount(AmmoType.Panzerfaust) > 0) {
                    cmd = new UnitCommand(UnitCommandType.AttackUnitWithPanzersfaust);
                }
                else if (grenadier.state.resources.GetAmmoCount(AmmoType.GrenadeAP) > 0) {
                    cmd = new UnitCommand(UnitCommandType.AttackGroundWithGrenadeAT);
                } else {
                    cmd = new UnitCommand(UnitCommandType.AttackUnitWithGrenade);
                }
                cmd.targetUnit = targetUnit;
                AddTestCommand(grenadier, cmd);
            }

        }
    }

    /// <summary>
    /// Needs Player1's FirstAid skill, otherwise it logs and returns; accepts only living infantry
    /// that still has a medkit, each once.
    /// </summary>
    protected void AddMedkitUsers(List<ServerUnit> units) {
        if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.FirstAid)) {
            Debug.Log("FirstAid skill is not available for player!");
            return;
        }

        if (!medkitUsageAllowed) {
            medkitUsageAllowed = true;
        }
        foreach (ServerUnit unit in units) {
            if (!unit.IsInfantry() || unit.isDead || unit.isDestroyed || !unit.state.resources.medkit || unitsCanUseMedkit.Contains(unit)) {
                continue;
            }
            unitsCanUseMedkit.Add(unit);
        }
    }

    protected void StopUsingMedkit() {
        medkitUsageAllowed = false;
        unitsCanUseMedkit.Clear();
    }

    /// <summary>
    /// Units waiting out their 10-second delay, the pool of medkit carriers, and a switch that
    /// StopUsingMedkit clears so pending delays do nothing.
    /// </summary>
    private List<ServerUnit> unitsOnTimerForUsingMedkit = new List<ServerUnit>();
    private List<ServerUnit> unitsCanUseMedkit = new List<ServerUnit>();
    private bool medkitUsageAllowed = false;

    private void UpdateMedkitUsers() {
        if (unitsCanUseMedkit.Count <= 0) {
            return;
        }
        for (int i = unitsCanUseMedkit.Count - 1; i >= 0; --i) {
            var unit = unitsCanUseMedkit[i];
            // Drops units that died, were destroyed or no longer have a medkit.
            if (unit.isDead || unit.isDestroyed || !unit.state.resources.medkit) {
                unitsCanUseMedkit.Remove(unit);
            }
        }

        if (unitsCanUseMedkit.Count <= 0) {
            return;
        }

        // A single UseMedkit command object is shared by every order in this pass, delayed ones
        // included.
        UnitCommand ucmd = new UnitCommand(UnitCommandType.UseMedkit);
        for (int i = unitsCanUseMedkit.Count - 1; i >= 0; --i) {
            var unit = unitsCanUseMedkit[i];
            if (unitsOnTimerForUsingMedkit.Contains(unit)) {
                continue;
            }

            // At hp 0.05 or below the medkit is used at once and the unit leaves the pool; a
            // suffering unit above that waits 10 seconds and is treated only if it still suffers
            // and usage is still allowed.
            if (unit.state.hp <= 0.05f) {
                AddTestCommand(unit, ucmd);
                unitsCanUseMedkit.Remove(unit);
            }
            else if (unit.state.isSuffering) {
                unitsOnTimerForUsingMedkit.Add(unit);
                // While it waits the unit is skipped by later passes, so each unit has at most one
                // pending timer.
                DelayCall(10, () =>
                {
                    unitsOnTimerForUsingMedkit.Remove(unit);
                    if (unit.state.isSuffering && medkitUsageAllowed) {
                        AddTestCommand(unit, ucmd);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Collects the enemy mines visible to Player1, then each unit whose primary gunner has a mine
    /// in range gets a queued attack on it; a unit in range of three mines gets three queued
    /// attacks.
    /// </summary>
    protected void AttackVisibleMinesInRange(List<ServerUnit> units) {
        var mines = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Where(u => u.prototype.type == UnitType.Mine && u.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy && u.IsVisible(PlayerId.Player1)).ToList();

        foreach(var mine in mines) {
            foreach(var unit in units) {
                if (unit.primaryGunner.IsInTargetingRange(mine)) {
                    UnitCommand ucmd = new UnitCommand(UnitCommandType.AttackUnit);
                    ucmd.targetUnit = mine;
                    AddTestCommand(unit, ucmd, true);
                }
            }
        }
    }
}
