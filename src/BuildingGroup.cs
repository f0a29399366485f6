/*
 * Chooses targets and gunner positions for the crew units inside a building. ServerStart caches
 * the building model, reads each gunner transform into a position and facing, and rebuilds the
 * crew list now and whenever the crew manager reports a change. On an update frame ServerUpdate
 * collects hostiles from every active crew unit's proximity and from the building's current and
 * queued attack commands, then records which gunner positions face each hostile. PostServerUpdate,
 * which must follow in the same frame since it restarts the timer, sorts hostiles and their engage
 * candidates and hands each candidate at most one target and one free position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

public class BuildingGroup
{
    internal ServerUnit unit;
    internal List<ServerUnit> units = new List<ServerUnit>();
    private BuildingServerModel building;
    private float updateFrequency = 2f;
    private List<GunnerPosition> gunnerPositions = new List<GunnerPosition>();
    internal List<HostileProximity> hostiles = new List<HostileProximity>();
    internal Dictionary<ServerUnit, UnitGroup.TargetInfo> unitsWithTarget = new Dictionary<ServerUnit, UnitGroup.TargetInfo>();
    private bool updateCrew;
    private float timeToNextUpdate;
    private static BuildingEngageCandidateComparer buildingCandidateComparer = new BuildingEngageCandidateComparer();
    private static BuildingHostileComparer buildingHostileComparer = new BuildingHostileComparer();
    private static AttackPositionComparer positionComparer = new AttackPositionComparer();

    private class GunnerPosition
    {
        internal Vec2 position;
        internal Vec2 dir;
    }

    public class GunnerPositions
    {
        /// <summary>
        /// Bit p of data marks position p as valid, so indices must stay in 0..31; maxIndex bounds
        /// the scan in GetNextValidPosition.
        /// </summary>
        int         data;
        int         count;
        int maxIndex;

        const float positionRangeSuperiorityRatioSqr = 2.5600002f; // 1.6 squared
        public GunnerPositions() { }
        public void AddPosition(int p)
        {
            // count grows on every call, so adding the same position twice counts it twice while
            // the bit is set only once.
            data |= 1 << p;
            maxIndex = p > maxIndex ? p : maxIndex;
            count++;
        }
        public bool IsPositionValid(int p)
        {
            return (data & (1 << p)) != 0;
        }
        public int GetNextValidPosition(int prev = -1)
        {
            // Returns the lowest valid index above prev, or -1; the default prev of -1 starts the
            // scan at index 0.
            for (int i = prev + 1; i <= maxIndex; i++)
            {
                int t = 1 << i;
                if ((data & t) != 0) return i;
            }
            return -1;
        }

        public int GetValidPosition(GunnerPositions selector, GunnerPositions lockouts, int preference, float distSqr, List<GunnerPositionDetails> details)
        {
            int pos = -1;
            // Usable positions must be accessible here, valid for the selector and not yet taken
            // in lockouts.
            int idx = data & selector.data & ~lockouts.data;
            if (idx != 0)
            {
                float dist = float.MaxValue;
                // details is sorted by ascending distance, so the first usable entry is the
                // position nearest the hostile.
                for (int i = 0, len = details.Count; i < len; i++)
                {
                    if ((idx & (1 << details[i].index)) != 0)
                    {
                        pos = details[i].index;
                        dist = details[i].distanceSqr;
                        break;
                    }
                }
                // The candidate's current position wins if usable and the candidate's squared
                // distance divided by the nearest position's squared distance is below 2.56.
                // Example: 16 against 9 gives about 1.78, so the preference wins; if no detail
                // entry matched, dist stays at float.MaxValue and any usable preference wins.
                if (preference >= 0 && pos != preference && ((idx & (1 << preference)) != 0) && distSqr / dist < positionRangeSuperiorityRatioSqr)
                {
                    pos = preference;
                }
            }
            return pos;
        }

        public int Count { get { return count; } }
    }

    /// <summary>
    /// A hostile is either a unit or a fixed point; parallelEngagers caps how many candidates
    /// DistributeTargets lets engage it.
    /// </summary>
    public class HostileProximity
    {
        public ServerUnit unit;
        private Vector3 _position;
        public UnitCommand command;
        public bool explicite;  // Is the command an user defined command?
        public float distanceSqr;
        public GunnerPositions accessiblePositions;
        public int parallelEngagers;
        public List<EngageCandidate> candidates = new List<EngageCandidate>();
        public List<GunnerPositionDetails> positionDetails = new List<GunnerPositionDetails>();
        public class EngageCandidate
        {
            public ServerUnit unit;
            public int gunnerID;
            public float distanceSqr;
            public float targetPriority;
            public float targetVulnerability;
            public int currentPosition;
            public GunnerPositions validPositions; // Potentiall valid ones, taking heading in consideration but enemies moving.
            protected EngageCandidate() { }
            public EngageCandidate(ServerUnit u, int gunner, float priority, int pos = -1, float distSqr = float.MaxValue, GunnerPositions poss = null)
            {
                unit = u;
                gunnerID = gunner;
                distanceSqr = distSqr;
                targetPriority = priority;
                currentPosition = pos;
                validPositions = poss;
            }
        }
        private HostileProximity() { }
        public HostileProximity(ServerUnit u, float dist, UnitCommand command, bool explicite, int parallelEngagers =4)
        {
            unit = u;
            distanceSqr = dist;
            this.command = command;
            this.explicite = explicite;
            this.parallelEngagers = parallelEngagers;
        }
        public HostileProximity(Vector3 point, float dist, UnitCommand command, bool explicite, int parallelEngagers=4)
        {
            position = point;
            distanceSqr = dist;
            this.command = command;
            this.explicite = explicite;
            this.parallelEngagers = parallelEngagers;
        }
        /// <summary>
        /// We always return the real unit position, if unit != null, to resolve position for actual units.
        /// If a position Vector3 based hostile is used instead, it requires setting it - we refer to our local
        /// position instead of actual unit position.
        /// </summary>
        public Vector3 position
        {
            get
            {
                return unit == null ? _position : unit.ServerPosition;
            }
            set
            {
                _position = value;
            }
        }
        public UnitCommandType commandType
        {
            // None means not commanded. 0 => None = unmanual (manual is any flag other than none).
            get { return (UnitCommandType)(command == null ? 0 : command.commandType); }
        }
        /// <summary>
        /// Any attached command, not only explicit ones, makes the hostile manual and ranks it
        /// ahead in BuildingHostileComparer.
        /// </summary>
        public bool manual { get { return command != null; } }

        public int GetBestEngagePosition(GunnerPositions selector, GunnerPositions lockouts, int preference, float distSqr)
        {
            return accessiblePositions.GetValidPosition(selector, lockouts, preference, distSqr, this.positionDetails);
        }
        /// <summary>
        /// The Handled flag makes AddHostileFromCommand skip this command on later updates.
        /// </summary>
        public void MarkHandled()
        {
            if (command != null)
                command.flags2 |= CommandFlags2.Handled;
        }
    }

    /// <summary>
    /// We always compare to a building here hence the naming convention
    /// </summary>
    public class BuildingEngageCandidateComparer : IComparer<HostileProximity.EngageCandidate>
    {
        /// <summary>
        /// Higher targetPriority sorts first because the comparison is negated; on equal priority a
        /// candidate already holding a position (currentPosition at least 0) comes before one
        /// without, otherwise they compare equal.
        /// </summary>
        internal static int CompareCandidates(HostileProximity.EngageCandidate x, HostileProximity.EngageCandidate y)
        {
            int p = -x.targetPriority.CompareTo(y.targetPriority);
            if (p == 0)
            {
                if (x.currentPosition >= 0)
                {
                    if (y.currentPosition < 0)
                    {
                        return -1;
                    }
                }
                else if (y.currentPosition >= 0)
                {
                    return 1;
                }
            }
            return p;
        }

        public int Compare(HostileProximity.EngageCandidate x, HostileProximity.EngageCandidate y)
        {
            return CompareCandidates(x, y);
        }
    }

    public class BuildingHostileComparer : IComparer<HostileProximity>
    {
        /// <summary>
        /// Hostiles with candidates sort before those without; among them commanded hostiles come
        /// first, then the order of their first candidates, then nearer first. This relies on each
        /// candidates list already being sorted, which DistributeTargets does before sorting
        /// hostiles.
        /// </summary>
        public int Compare(HostileProximity x, HostileProximity y)
        {
            if (x.candidates.Count > 0)
            {
                if (y.candidates.Count > 0)
                {
                    if (x.manual)
                    {
                        if (!y.manual)
                        {
                            return -1;
                        }
                    }
                    else if (y.manual)
                    {
                        return 1;
                    }

                    int p = BuildingEngageCandidateComparer.CompareCandidates(x.candidates[0], y.candidates[0]);
                    if (p == 0)
                    {
                        return x.distanceSqr.CompareTo(y.distanceSqr);
                    }
                    return p;
                }
                return -1;
            }
            if (y.candidates.Count > 0)
            {
                return 1;
            }
            return 0;
        }
    }

    public class AttackPositionComparer : IComparer<GunnerPositionDetails>
    {
        internal static int ComparePositions(GunnerPositionDetails x, GunnerPositionDetails y)
        {
            // Ascending squared distance, nearest position first.
            return x.distanceSqr.CompareTo(y.distanceSqr);
        }
        public int Compare(GunnerPositionDetails x, GunnerPositionDetails y)
        {
            return ComparePositions(x, y);
        }
    }

    public struct GunnerPositionDetails
    {
        public int index;
        public float distanceSqr;
    }

    //implementation
    internal void ServerStart(ServerUnit unit)
    {
        this.unit = unit;
        building = unit.serverModel as BuildingServerModel;
        // Gunner positions are read before the crew is added; the crewChanged subscription keeps
        // the units list rebuilt on later crew changes.
        UpdateGunnerPositions();
        unit.crewManager.crewChanged += this.UpdateCrew;
        UpdateCrew(unit.crewManager);
    }

    /// <summary>
    /// Due once the countdown, lowered only in PostServerUpdate, reaches zero or below.
    /// </summary>
    public bool DoesUpdateInThisFrame()
    {
        return timeToNextUpdate <= 0;
    }
    internal void ServerUpdate()
    {
        // Dead or destroyed crew is pruned every frame, even between update frames.
        units.RemoveAll(delegate (ServerUnit item)
        {
            return item.isDestroyed || item.isDead;
        });

        if (units.Count == 0)
        {
            return;
        }

        if (!DoesUpdateInThisFrame())
        {
            return;
        }

        if (unit.isDead)
        {
            return;
        }

        UpdateHostiles();

        if (units.Count <= 0)
        {
            return;
        }

        // Command hostiles are added after proximity hostiles, so a non-unique command on a unit
        // already found replaces that entry's command and explicit flag instead of adding a second
        // entry.
        if (unit.currentCommand != null)
            AddHostileFromCommand(unit.currentCommand);

        UnitCommand[] cq = unit.GetCommandQueue();
        foreach (UnitCommand cmd in cq) AddHostileFromCommand(cmd);

        // Runs last so accessible positions are computed for every hostile, including those from
        // commands.
        UpdateTargets();
    }

    private void AddHostileFromCommand(UnitCommand command)
    {
        // Commands already handled or completed are ignored, which stops one command being
        // re-added after MarkHandled.
        if ((command.flags2 & (CommandFlags2.Handled | CommandFlags2.Completed)) != 0)
        {
            return;
        }

        // If no crew gunner can serve the command it is completed on the crew instead of being
        // targeted.
        if (!ValidateCrewForcommand(command))
        {
            unit.CompleteCrewCommand(command);
            return;
        }

        if (command.IsAttackingPoint())
        {
            AddHostile(command.targetPoint, command, command.forceCommand, command.IsSingularGroupActionType());
        }
        else if (command.IsAttacking() && command.targetUnit != null &&
            ServerUnit.CheckHostileConditions(unit, command.targetUnit, true))
        {
            AddHostile(command.targetUnit, command, command.forceCommand, command.IsSingularGroupActionType());
        }
    }

    private void AddHostile(ServerUnit u, UnitCommand command = null, bool explicite = false, bool unique = false)
    {
        // Unit hostiles are matched by unit; unique commands always get a new entry limited to one
        // engager, so a singular action is not merged into a shared entry.
        int i = hostiles.FindIndex(sh => sh.unit == u);

        int engager = (unique ? 1 : 4); // Engagers on the same target return fire parallel

        if (!unique && i >= 0)
        {
            hostiles[i].command = command;
            hostiles[i].explicite = explicite;
        }
        else
        {
            hostiles.Add(new HostileProximity(
                    u,
                    ((Vec2)(u.ServerPosition - unit.ServerPosition)).sqrMagnitude,
                    command,
                    explicite,
                    engager
                )
            );
        }
    }

    private void AddHostile(Vector3 point, UnitCommand command = null, bool explicite = false, bool unique = false)
    {
        // Point hostiles match only on exact Vector3 equality; for unit-backed entries position is
        // the unit's current server position.
        int i = hostiles.FindIndex(sh => sh.position == point);

        int engager = (unique ? 1 : 4); // Engagers on the same target return fire parallel

        if (!unique && i >= 0)
        {
            hostiles[i].command = command;
            hostiles[i].explicite = explicite;
        }
        else
        {
            hostiles.Add(new HostileProximity(
                    point,
                    ((Vec2)(point - unit.ServerPosition)).sqrMagnitude,
                    command,
                    explicite,
                    engager
                )
            );
        }
    }
    /// <summary>
    /// Returns true when the target must not be auto-engaged: never for computer-controlled
    /// members, and for other members only when the target is a mine.
    /// </summary>
    private bool SkipTargetAutoEngage(ServerUnit member, ServerUnit targetUnit)
    {
        // 1) Computer populated member: We can always initiate an autoaggressive attack.
        if (MonoBehaviourSingleton<GameLogic>.instance.IsComputer(member.state.player))
        {
            return false;
        }

        // 2) Player populated Units further in command queue: do not allow Minebots to be attacked automatically around buildings

        return targetUnit.GetUnitType() == UnitType.Mine;
    }

    private void UpdateHostiles()
    {
        // The list is rebuilt from scratch each update; entries added here carry no command, so
        // they are non-manual with four engagers.
        hostiles.Clear();
        for (int i = 0, len = units.Count; i < len; i++)
        {
            ServerUnit u = units[i];
            if (u == null) // unit destroyed, but group wasnt automatically updated as maybe
            {
                continue;
            }
            if (!UnitGroup.IsActiveGroupUnit(u))
            {
                continue;
            }

            // Query targets in serverunits own proximity system.
            var allNearby = u.proximity.proximityUnits;

            for (int j = 0, jlen = allNearby.Count; j < jlen; j++)
            {
                ServerUnit target = allNearby[j];
                if (SkipTargetAutoEngage(u, target))
                {
                    continue;
                }
                // Hostiles reported by several crew units merge into one entry through AddHostile.
                if (ServerUnit.CheckHostileConditions(u, target))
                {
                    AddHostile(target);
                }
            }
        }
    }

    internal Vec2 GetCrewUnitDir(ServerUnit crewUnit)
    {
        // Returns the facing of the crew unit's gunner position, or the zero vector when the
        // building reports no index for it.
        int currentPosNo = building.GetCrewGunnerIndex(crewUnit);
        return currentPosNo >= 0 ? gunnerPositions[currentPosNo].dir : Vec2.zero;
    }

    internal Vector3 GetGunnerPosition(int i)
    {
        return (Vector3)gunnerPositions[i].position;
    }

    void SelectGunnerPosition(ServerUnit crew, int i)
    {
        // Setting updateCrew makes PostServerUpdate refresh the building's stored units after this
        // distribution pass.
        building.SetCrewPosition(crew, i);
        updateCrew = true;
    }

    internal void PostServerUpdate()
    {
        // Between updates the countdown drops 0.05 per call; with updateFrequency 2 that is about
        // 40 calls before the next update.
        if (!DoesUpdateInThisFrame())
        {
            timeToNextUpdate -= 0.05f;
            return;
        }
        timeToNextUpdate = updateFrequency;
        
        if (unit.isDead)
        {
            return;
        }
        // Cleared before DistributeTargets so the check below sees only positions selected in this
        // pass.
        updateCrew = false;

        DistributeTargets();

        // Only unit groups that are not Dumb and use buildings get the chance to unload units.
        if ((unit.unitGroup != null) && (unit.unitGroup.type != UnitGroup.UnitGroupType.Dumb) && unit.unitGroup.buildingUsage)
        {
            unit.unitGroup.UnloadUnitsFromBuildingIfNeeded(this);
        }

        if (updateCrew)
        {
            building.UpdateStoredUnits(true);
        }
        updateCrew = false;
    }

    void DistributeTargets()
    {
        if (units.Count == 0)
        {
            return;
        }
        //there may be no valid engage candidates, and these hostile entries must be removed
        hostiles.RemoveAll(h => h.candidates.Count == 0);

        for (int i = 0, len = hostiles.Count; i < len; i++)
        {
            hostiles[i].candidates.Sort(buildingCandidateComparer);
        }

        hostiles.Sort(buildingHostileComparer);

        unitsWithTarget.Clear();
        // The lockouts are shared across all hostiles, so each gunner position is handed to at
        // most one candidate per pass.
        GunnerPositions positionLockouts = new GunnerPositions();
        foreach (HostileProximity hostile in hostiles)
        {
            int used = 0;
            // Hostiles are visited in priority order, and each takes candidates in sorted order
            // until parallelEngagers have been assigned.
            for (int i = 0, len = hostile.candidates.Count; i < len; i++)
            {
                if (used >= hostile.parallelEngagers)
                {
                    break;
                }

                HostileProximity.EngageCandidate candidate = hostile.candidates[i];
                int position = -1;
                if (hostile.accessiblePositions != null)
                {
                    // A hostile that has a position mask with no accessible position cannot be
                    // engaged by anyone, so its loop ends.
                    if (hostile.accessiblePositions.Count == 0)
                    {
                        break;
                    }
                    position = hostile.GetBestEngagePosition(
                        candidate.validPositions,
                        positionLockouts,
                        candidate.currentPosition,
                        candidate.distanceSqr
                    );
                    // No free usable position for this candidate: move to the next candidate
                    // without using an engager slot.
                    if (position < 0)
                    {
                        continue;
                    }
                }

                // Each unit takes one target per pass; the first, higher-ranked hostile keeps it.
                if (unitsWithTarget.ContainsKey(candidate.unit))
                {
                    continue;
                }

                if (position >= 0)
                {
                    positionLockouts.AddPosition(position);
                    SelectGunnerPosition(candidate.unit, position);
                }

                candidate.unit.GetGunner(candidate.gunnerID).TargetHostile(hostile, CommandAuthority.Client);
                // For point hostiles the recorded target unit is null.
                unitsWithTarget.Add(candidate.unit, new UnitGroup.TargetInfo(hostile.unit, candidate.gunnerID, candidate.targetVulnerability));

                hostile.MarkHandled();
                used++;
            }
        }
    }

    private void AddUnit(ServerUnit unit)
    {
        // A unit belongs to one building group; it is taken out of any other before joining this
        // one.
        if (unit.buildingGroup != null && unit.buildingGroup != this)
        {
            unit.buildingGroup.RemoveUnit(unit);
        }
        unit.state.buildingGroup = this;
        units.Add(unit);
    }

    private void RemoveUnit(ServerUnit unit)
    {
        for (int i = 0, len = units.Count; i < len; i++)
        {
            if (unit == units[i])
            {
                units.RemoveAt(i);
                break;
            }
        }
        // The unit's group link is cleared even when it was not found in the list.
        unit.state.buildingGroup = null;
    }

    private void UpdateCrew(CrewManager cm)
    {
        // The roster is rebuilt from scratch: all current units are removed, then every
        // crew-manager unit is added.
        for (int i = units.Count - 1; i >= 0; i--)
        {
            RemoveUnit(units[i]);
        }
        for (int i = 0, len = cm.units.Count; i < len; i++)
        {
            AddUnit(cm.units[i]);
        }
    }

    private void UpdateGunnerPositions()
    {
        gunnerPositions.Clear();
        for (int i = 0, len = building.gunners.Count; i < len; i++)
        {
            gunnerPositions.Add(new GunnerPosition());
            // Positions are cast to Vec2 and facing comes from the transform's Y euler angle
            // alone.
            gunnerPositions[i].position = (Vec2)building.gunners[i].transform.position;
            gunnerPositions[i].dir = Angle.FromDegrees(building.gunners[i].transform.rotation.eulerAngles.y).ToDir();
        }
    }

    internal bool ValidateGunnerDirection(Vec2 direction, int gunnerPos)
    {
        // Trenches accept any direction; other buildings accept a target within 50 degrees either
        // side of the gunner's facing, a 100-degree arc. Example: a target 60 degrees off the
        // facing is rejected.
        if (unit.GetUnitType() == UnitType.Trench)
        {
            return true;
        }

        Angle angle = Angle.AngleBetween(gunnerPositions[gunnerPos].dir, direction.normalized);
        return Angle.Abs(angle).degrees < 50;
    }

    private void UpdateTargets()
    {
        for (int i = 0, hlen = hostiles.Count; i < hlen; i++)
        {
            // Each hostile gets a fresh mask; positionDetails then holds only facing positions,
            // sorted nearest first for GetValidPosition.
            hostiles[i].accessiblePositions = new GunnerPositions();
            Vec2 position = (Vec2)hostiles[i].position;
            for (int j = 0, jlen = gunnerPositions.Count; j < jlen; j++)
            {
                Vec2 direction = position - gunnerPositions[j].position;
                if (ValidateGunnerDirection(direction, j))
                {
                    hostiles[i].accessiblePositions.AddPosition(j);
                    hostiles[i].positionDetails.Add(new GunnerPositionDetails() { index = j, distanceSqr = direction.sqrMagnitude });
                }
            }
            hostiles[i].positionDetails.Sort(positionComparer);
        }
    }

    internal int GetNumOfGoodPositions(ServerUnit hostileUnit = null)
    {
        // Without a hostile every gunner position counts as good.
        if (hostileUnit == null)
        {
            return gunnerPositions.Count;
        }

        int count = 0;
        for (int i = 0, jlen = gunnerPositions.Count; i < jlen; i++)
        {
            Vec2 direction = (Vec2)hostileUnit.ServerPosition - gunnerPositions[i].position;

            if (ValidateGunnerDirection(direction, i))
            {
                count++;
            }
        }
        return count;
    }

    internal bool HasFreePositionsAgainstTarget(ServerUnit targetUnit, float range)
    {
        if (targetUnit == null)
        {
            return false;
        }

        int count = 0;
        for (int i = 0, jlen = gunnerPositions.Count; i < jlen; i++)
        {
            Vec2 direction = (Vec2)targetUnit.ServerPosition - gunnerPositions[i].position;

            // A position counts if the target is strictly inside range, compared squared, and
            // within its facing arc.
            if (direction.sqrMagnitude < Utils.Sqr(range) && ValidateGunnerDirection(direction, i))
            {
                count++;
            }
        }

        // True only when such positions outnumber active crew. Example: three qualifying positions
        // and two active crew give true; two and two give false.
        return (count - unit.crewManager.GetActiveCrewNumber()) > 0;
    }

    bool ValidateCrewForcommand(UnitCommand cmd)
    {
        // True as soon as any crew gunner with a weapon suits the command type and has a usable
        // projectile: an area projectile for a command without a target unit, otherwise one for
        // the target's prototype type.
        foreach (ServerUnit unit in units)
        {
            foreach (Gunner gunner in unit.gunners)
            {
                if (gunner == null || gunner.serverWeapon == null)
                {
                    continue;
                }
                if (!gunner.IsSuitableForCommandType(cmd.commandType))
                {
                    continue;
                }
                if (cmd.targetUnit == null)
                {
                    if (gunner.serverWeapon.GetBestAreaProjectileIdx() < 0)
                    {
                        continue;
                    }
                }
                else if (gunner.serverWeapon.GetBestProjectileIdx(cmd.targetUnit.prototype.type) < 0)
                {
                    continue;
                }
                return true;
            }
        }
        return false;
    }
}
