using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

public abstract class ServerModel
{
    /// <summary>
    /// Groups the transforms of a ramp: the ramp and its extension, two gates with their rotation
    /// axes, and any contact points.
    /// </summary>
    internal class Ramp
    {
        internal ServerTransform ramp;
        internal ServerTransform extend;

        internal ServerTransform leftGate;
        internal Quaternion leftGateAxis;
        internal ServerTransform rightGate;
        internal Quaternion rightGateAxis;

        internal List<ServerTransform> contacts = new List<ServerTransform>();
    }

    internal List<ServerTransform> engineerTransforms = new List<ServerTransform>();
    internal List<ServerTransform> cargoPoints = new List<ServerTransform>();
    internal List<ServerTransform> passengerPoints = new List<ServerTransform>();
    internal List<ServerTransform> demolishPoints = new List<ServerTransform>();
    internal List<ServerTransform> modulePoints = new List<ServerTransform>();

    /// <summary>
    /// The entrances list must be filled before ServerStart, because ServerStart sizes
    /// entranceValidator from its count.
    /// </summary>
    internal bool isVisibleByVisibilitySystem = true;
    internal int satchelChargeModuleID = -1;

    protected UnitPrototype prototype;
    internal ServerUnit unit;
    internal ServerTransform serverSkeleton;
    internal ServerTransform moduleAttachPoint;
    internal HitProxy hitProxy;
    internal ServerTransform deployPoint;
    internal float lastSeenHP;
    internal bool[] entranceValidator;

    internal List<GunnerPos> gunners = new List<GunnerPos>();
    internal List<ServerTransform> entrances = new List<ServerTransform>();
    internal List<PlatformPoint> platformGridPoints = new List<PlatformPoint>();
    internal Ramp ramp;

    /// <summary>
    /// A null key yields null. Any other key must be in the dictionary, because the indexer throws
    /// when it is missing.
    /// </summary>
    protected ServerTransform GetValueFromPairs(Dictionary<ServerTransform, ServerTransform> pairs, ServerTransform key)
    {
        return (key != null) ? pairs[key] : null;
    }

    protected ServerTransform CloneServerSkeleton()
    {
        var apiDictionaryHelper = new Dictionary<ServerTransform, ServerTransform>();
        return CloneServerSkeleton(ref apiDictionaryHelper);
    }

    /// <summary>
    /// The pairs dictionary collects an entry from each original node to its clone, so callers can
    /// later map known nodes such as points or gunners with GetValueFromPairs. It must not already
    /// hold any node of the skeleton, or Add throws.
    /// </summary>
    protected ServerTransform CloneServerSkeleton(ref Dictionary<ServerTransform, ServerTransform> pairs)
    {
        ServerTransform tr = null;

        tr = CloneServerTransformsRecursive(serverSkeleton, ref pairs);

        return tr;
    }

    /// <summary>
    /// Clones every node depth first and re-parents each child clone under its parent's clone. On
    /// the first call s is still null, so tr.Clone() runs; the later call in the loop leaves s as
    /// it is.
    /// </summary>
    private ServerTransform CloneServerTransformsRecursive(ServerTransform tr, ref Dictionary<ServerTransform, ServerTransform> pairs)
    {
        ServerTransform s = null;

        CloneServerTransform(tr, ref s);
        pairs.Add(tr, s);

        for (int i = 0, n = tr.childCount; i < n; i++)
        {
            var childS = CloneServerTransformsRecursive(tr.GetChild(i), ref pairs);
            if (childS != null)
            {
                CloneServerTransform(tr, ref s);
                childS.parent = s;
            }
        }
        return s;
    }

    /// <summary>
    /// Clones only when s is null, so calling it again with the same reference returns the existing
    /// clone.
    /// </summary>
    protected ServerTransform CloneServerTransform(ServerTransform tr, ref ServerTransform s)
    {
        if (s == null)
        {
            s = tr.Clone();
        }
        return s;
    }

    internal class GunnerPos
    {
        internal ServerTransform transform;
        internal ServerUnit requiredCrew;
        internal ServerUnit crew;
        GunnerPos() { }
        internal GunnerPos(ServerTransform s)
        {
            transform = s;
        }
        /// <summary>
        /// Only the transform is cloned; requiredCrew and crew stay null on the copy.
        /// </summary>
        internal GunnerPos Clone()
        {
            GunnerPos gp = new GunnerPos();
            gp.transform = transform.Clone();
            return gp;
        }
    }


    internal class PlatformPoint
    {
        internal int id;
        internal ServerTransform openPoint;
        internal ServerTransform closedPoint;
    }

    /// <summary>
    /// Each update, UpdateSurface moves a vertical offset toward the surface's bog levels. The
    /// comparisons treat a smaller offset as deeper, and sinkBottom is a floor that clamps it.
    /// </summary>
    protected class TerrainInteractionState
    {
        internal ServerUnit unit;

        SurfaceTypes.SurfaceType runningSurface;
        float immerseSpeed;
        float sinkSpeed;
        float bogLevel;
        float bogEntryLevel;
        float bogSinkLevel;
        float sinkBottom;
        UnitState.SinkState sinkMode;
        float offset;
        UnitState.SinkState sinkState;
        bool sunk;
        bool immerseImmune;
        bool updated;
        bool allowSink;

        internal float SinkSpeed
        {
            get
            {
                return sinkSpeed;
            }
        }

        internal bool Sunk
        {
            get
            {
                return sunk;
            }
        }

        /// <summary>
        /// Set by UpdateSurface and cleared by PrepareUpdate, so it tells whether a surface update
        /// ran since the last PrepareUpdate.
        /// </summary>
        internal bool Updated
        {
            get
            {
                return updated;
            }
        }

        internal bool AllowSink
        {
            get
            {
                return allowSink;
            }
            set
            {
                allowSink = value;
            }
        }

        internal float Offset
        {
            get
            {
                return offset;
            }
        }

        internal UnitState.SinkState SinkState
        {
            get
            {
                return sinkState;
            }
        }

        internal UnitState.SinkState SurfaceSinkMode
        {
            get
            {
                return sinkMode;
            }
        }

        /// <summary>
        /// Returns true when the terrain, the immerse immunity or the offset changed during this
        /// call.
        /// </summary>
        internal bool UpdateSurface(SurfaceTypes.SurfaceType surface)
        {
            updated = true;
            // Surfaces count as changed only when their terrain differs, so a new surface object
            // on the same terrain keeps the current levels and offset.
            var surfaceChanged = (runningSurface == null || runningSurface.terrain != surface.terrain);
            var immunizeChanged = false;
            // Immunity is only checked on immerse surfaces for non-infantry units. Once computed,
            // it persists until another such surface is met.
            if (surface.sinkMode == UnitState.SinkState.Immerse && !unit.prototype.IsInfantry())
            {
                var perpetumMobile = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.PerpetumMobile2, unit.prototype.subtype)
                    && !unit.IsAbandoned()
                    && unit.state.sinkState != UnitState.SinkState.Immerse;
                immunizeChanged = (immerseImmune != perpetumMobile);
                immerseImmune = perpetumMobile;
            }

            if (surfaceChanged || immunizeChanged)
            {
                // Reset drops sinkState and allowSink but keeps offset, so the unit carries its
                // depth onto the new surface's levels.
                Reset();

                runningSurface = surface;
                if (unit.prototype.IsInfantry())
                {
                    bogLevel = runningSurface.infantrySinkLevel * unit.prototype.feedback.sinkScale;
                    bogEntryLevel = runningSurface.infantrySinkEntryLevel * unit.prototype.feedback.sinkScale;
                    bogSinkLevel = runningSurface.vehicleStuckLevel * unit.prototype.feedback.sinkScale;
                    sinkBottom = bogSinkLevel;
                    // Infantry speed is the gap between the sink and entry levels spread over
                    // infantrySinkTime, scaled by 0.05. Sinking and immersing use the same speed,
                    // and immerse mode is turned into None.
                    immerseSpeed = (bogLevel - bogEntryLevel) / runningSurface.infantrySinkTime * 0.05f;
                    sinkSpeed = immerseSpeed;
                    sinkMode = runningSurface.sinkMode == UnitState.SinkState.Immerse ? UnitState.SinkState.None : runningSurface.sinkMode;
                }
                else //vehicle
                {
                    var vehicleSink = runningSurface.vehicleSinkLevel;
                    var vehicleEntry = runningSurface.vehicleSinkEntryLevel;
                    var vehicleStuck = runningSurface.vehicleStuckLevel;
                    var immerseTime = runningSurface.vehicleImmerseTime;
                    var sinkTime = runningSurface.vehicleSinkTime;
                    var surfaceSinkMode = runningSurface.sinkMode;

                    // Amphibious vehicles never sink or immerse. On deep water every level and
                    // time is also zeroed.
                    if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Amphibious))
                    {
                        if (TerrainTypeHelper.IsDeepWater(runningSurface.terrain))
                        {
                            vehicleSink = 0;
                            vehicleEntry = 0;
                            vehicleStuck = 0;
                            immerseTime = 0;
                            sinkTime = 0;
                        }
                        surfaceSinkMode = UnitState.SinkState.None;
                    }

                    // For example, vehicleSinkLevel 2, sinkScale 1 and vehicleImmerseTime 5 give
                    // immerseSpeed 2 / 5 * 0.05 = 0.02 per update.
                    bogLevel = vehicleSink * unit.prototype.feedback.sinkScale;
                    bogEntryLevel = vehicleEntry * unit.prototype.feedback.sinkScale;
                    bogSinkLevel = vehicleStuck * unit.prototype.feedback.sinkScale;
                    // Warships sink to the naval ocean bottom instead of the stuck level.
                    sinkBottom = unit.IsWarship() ? DamageSystemPrototype.instance.navalParams.oceanBottom : bogSinkLevel;
                    // A zero sinkTime (for example the amphibious deep-water case) makes this
                    // 0 / 0, which gives NaN in float math rather than throwing; a zero
                    // immerseTime gives no immerse speed.
                    immerseSpeed = immerseTime > 0f ? bogLevel / immerseTime * 0.05f : 0f;
                    sinkSpeed = bogLevel / sinkTime * 0.05f;
                    // Rescue vehicles, sliders and immune units keep any other sink mode but are
                    // spared immersion.
                    if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.RescueVehicle) || unit.IsSlider() || immerseImmune)
                    {
                        sinkMode = (surfaceSinkMode == UnitState.SinkState.Immerse) ? UnitState.SinkState.None : surfaceSinkMode;
                    }
                    else
                    {
                        sinkMode = surfaceSinkMode;
                    }
                }
            }

            var prevOffset = offset;
            // A unit being rescue-towed on an immerse surface does not keep sinking.
            bool skipIfRescueTowed = (sinkMode == UnitState.SinkState.Immerse && unit.IsBeingRescueTowed());
            // Sinking runs only after a caller set AllowSink and the unit has reached a non-None
            // sinkState. The offset then moves by sinkSpeed, and sunk becomes true only in Sink
            // mode once the offset passes the stuck level.
            if (allowSink && sinkState != UnitState.SinkState.None && !skipIfRescueTowed)
            {
                offset += sinkSpeed;
                if (offset < bogSinkLevel)
                {
                    if (offset < sinkBottom)
                    {
                        offset = sinkBottom;
                    }
                    sunk = (sinkMode == UnitState.SinkState.Sink);
                }
            }
            else if (offset > bogEntryLevel || offset < bogLevel)
            {
                // When the offset lies outside the entry-to-sink band, it is pulled toward the
                // entry level, limited per update by the surface's max sink step for infantry or
                // vehicles.
                offset = Mathf.MoveTowards(offset, bogEntryLevel, unit.prototype.IsInfantry() ? runningSurface.infantryMaxSinkPerFrame : runningSurface.vehicleMaxSinkPerFrame);
            }
            else if (offset > bogLevel || immunizeChanged)
            {
                // Inside the band the offset moves by immerseSpeed until it reaches bogLevel. It
                // is then pinned there and sinkState takes the surface's sink mode, which is what
                // later enables the sinking branch.
                offset += immerseSpeed;
                if (offset < bogLevel)
                {
                    offset = bogLevel;
                    sinkState = sinkMode;
                }
            }

            return surfaceChanged || immunizeChanged || prevOffset != offset;
        }

        internal void Reset()
        {
            // Falls back to the first surface type as the running surface.
            runningSurface = SurfaceTypes.instance.surfaceTypes[0];
            sinkState = UnitState.SinkState.None;
            allowSink = false;
            sunk = false;
        }

        internal void PrepareUpdate()
        {
            updated = false;
        }
    }

    private const float snowAccumulation = 0.01f;
    private const float snowBrushOff = -0.05f;

    internal abstract ServerModel Clone();
    internal abstract bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation);

    /// <summary>
    /// Positions the skeleton at the unit's current pose, clears the snow layer, and marks every
    /// entrance as valid.
    /// </summary>
    internal virtual void ServerStart(ServerUnit unit)
    {
        this.unit = unit;

        serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
        serverSkeleton.ServerStart();

        unit.state.snowLayerStrength = 0;
        entranceValidator = new bool[entrances.Count];
        Utils.Fill(entranceValidator, true);
    }

    internal virtual void OnTeleport()
    {
        serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
        serverSkeleton.ServerStart();
    }

    internal virtual void OnDie()
    {}

    internal virtual void ServerUpdate()
    {
        if (!unit.IsAirborneAircraft() && !unit.IsZeppelin())
        {
            ServerUpdateSnowLayer();
        }
    }

    /// <summary>
    /// Structurally dead units, structures, static explosives, zeppelins and destructibles skip
    /// finishing the skeleton frame.
    /// </summary>
    internal void PostServerUpdate()
    {
        if (!unit.IsStructurallyDead() &&
            !unit.IsStructure() &&
            !unit.IsStaticExplosive() &&
            !unit.IsZeppelin() &&
            unit.prototype.type != UnitType.Destructible)
        {
            serverSkeleton.FinishServerFrame();
        }
    }

    internal static float GetMaxSnow(ServerUnit unit)
    {
        return unit.IsStructure() ? 1 : 0.6f;
    }

    /// <summary>
    /// Each update changes the snow by 0.01 * 0.05 = 0.0005 while the unit is still and by -0.05 *
    /// 0.05 = -0.0025 while it moves. The result is clamped to between 0 and 1 for structures and
    /// 0.6 otherwise.
    /// </summary>
    protected void ServerUpdateSnowLayer()
    {
        if (!WeatherControl.Instance.enableSnow)
            return;

        var maxSnow = GetMaxSnow(unit);

        // A unit with an owner that is not a building uses the owner's driver state, so for
        // example a mounted part gathers snow as its carrier moves. A driver state that is not
        // valid counts as standing still.
        UnitDriverState driverState = (unit.HasOwner() && !unit.ownerUnit.IsBuilding()) ? unit.ownerUnit.state.currentDriverState : unit.state.currentDriverState;
        if (driverState.IsValid())
        {
            unit.state.snowLayerStrength =
                Mathf.Clamp(unit.state.snowLayerStrength
                            + ((Mathf.Abs(driverState.compositeSpeed) > Mathf.Epsilon) ? snowBrushOff : snowAccumulation)
                            * 0.05f, 0, maxSnow);
        }
        else
        {
            unit.state.snowLayerStrength = Mathf.Clamp(unit.state.snowLayerStrength + snowAccumulation * 0.05f, 0, maxSnow);
        }
    }

    internal virtual void OnRepair() { }

    internal virtual int GetWeaponMuzzleCount(int weaponId)
    {
        return 1;
    }

    internal virtual void KickSuspension()
    {
    }

    /// <summary>
    /// Any impact, except on sandbag installations, knocks 0.2 off the snow layer. This clamp
    /// allows values up to 1 regardless of unit type.
    /// </summary>
    internal virtual void OnImpact(Vector3 impactDir, float damage)
    {
        if (!Utils.HasFlag(prototype.subtype, Subtype.SandbagInstallation))
        {
            unit.state.snowLayerStrength = Mathf.Clamp(unit.state.snowLayerStrength - 0.2f, 0, 1);
        }

        unit.AddEvent(new OnImpactEvent(impactDir, damage));
    }

    internal virtual void OnWeaponShoot(int weaponIdx, int barrelIdx) { }

    Vector3 ConvertPointFromWorldToUnitSpace(Vector3 worldSpacePoint)
    {
        return worldSpacePoint.ConvertPointFromWorldToUnitSpace(unit);
    }

    Vector3 ConvertPointFromUnitToWorldSpace(Vector3 unitSpacePoint)
    {
        return unitSpacePoint.ConvertPointFromUnitToWorldSpace(unit);
    }

    internal virtual bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint)
    {
        return IntersectLine(hitProxy, p1, p2, out hitPoint);
    }

    /// <summary>
    /// The hit proxy works in unit space, so the end points are converted in and the hit point is
    /// converted back to world space. On a miss, or with no proxy, hitPoint is p1 and the result is
    /// false.
    /// </summary>
    protected bool IntersectLine(HitProxy hitProxy, Vector3 p1, Vector3 p2, out Vector3 hitPoint)
    {
        var a = ConvertPointFromWorldToUnitSpace(p1);
        var b = ConvertPointFromWorldToUnitSpace(p2);
        if (hitProxy != null)
        {
            var intersect = hitProxy.IntersectLine(a, b);
            if (intersect.HasValue)
            {
                hitPoint = ConvertPointFromUnitToWorldSpace(intersect.Value);
                return true;
            }
        }
        hitPoint = p1;

        return false;
    }

    internal virtual bool IntersectSphere(Vector3 p1, float range, out float distance)
    {
        return IntersectSphere(hitProxy, p1, range, out distance);
    }

    /// <summary>
    /// The distance is passed on as the proxy returns it, with no conversion back. A miss reports
    /// float.MaxValue.
    /// </summary>
    protected bool IntersectSphere(HitProxy hitProxy, Vector3 p1, float range, out float distance)
    {
        var a = ConvertPointFromWorldToUnitSpace(p1);
        if (hitProxy != null)
        {
            var intersect = hitProxy.IntersectSphere(a, range);
            if (intersect.HasValue)
            {
                distance = intersect.Value;
                return true;
            }
        }
        distance = float.MaxValue;
        return false;
    }

    internal virtual void InitAfterLoad()
    {
    }

    /// <summary>
    /// Builds an empty root and hangs the cloned model tree under it. With resetTransforms set, the
    /// model's top node is put at the root's origin with no rotation.
    /// </summary>
    internal virtual void InitModel(UnitPrototype prototype)
    {
        this.prototype = prototype;

        serverSkeleton = new ServerTransform();

        if (prototype.feedback.model)
        {
            var s = CloneTransformRecursive(prototype.feedback.model.transform);
            if (s != null)
            {
                s.parent = serverSkeleton;

                if (prototype.feedback.resetTransforms)
                {
                    s.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                }
            }
        }
    }
    /// <summary>
    /// The base CloneTransformIfNeeded clones nothing, so a node gets a ServerTransform only when a
    /// subclass hook creates one or a descendant was cloned. A subtree with no cloned node returns
    /// null.
    /// </summary>
    protected ServerTransform CloneTransformRecursive(Transform tr)
    {
        ServerTransform s = null;

        CloneTransformIfNeeded(tr, ref s);

        for (int i = 0, n = tr.childCount; i < n; i++)
        {
            var childS = CloneTransformRecursive(tr.GetChild(i));
            if (childS != null)
            {
                if (s == null)
                {
                    CloneTransform(tr, ref s);
                }
                childS.parent = s;

                // A parent keeps readonlyChildren only while every cloned child is fully read-only
                // in position, rotation and children, so one movable leaf clears the flag up the
                // chain.
                if (!childS.readonlyPosition || !childS.readonlyRotation || !childS.readonlyChildren)
                {
                    s.readonlyChildren = false;
                }
            }
        }
        return s;
    }

    /// <summary>
    /// A new node starts as read-only for its children and copies the source's world position,
    /// rotation and name.
    /// </summary>
    internal ServerTransform CloneTransform(Transform tr, ref ServerTransform s)
    {
        if (s == null)
        {
            s = new ServerTransform();
            s.readonlyChildren = true;
            s.SetPositionAndRotation(tr.position, tr.rotation);
            s.ServerStart();
            s.name = tr.name;
        }
        return s;
    }

    internal virtual void CloneTransformIfNeeded(Transform tr, ref ServerTransform s) { }

    internal virtual void InitCompositeServerModel(GameObject host)
    { }

    internal virtual void PostServerStartComposite(GameObject host)
    { }

    /// <summary>
    /// Names that contain "module" but are not "module_references" become module points. When the
    /// two characters after the "module_" prefix parse as a number, it is taken as 1-based:
    /// "module_03" gives index 2, and the list is padded with nulls up to that slot.
    /// </summary>
    protected void TryParseModulePoint(Transform tr, ref ServerTransform s)
    {
        if (tr.name != "module_references" && tr.name.IndexOf("module", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            int idx;
            if (tr.name.Length >= "module_".Length + 2 && int.TryParse(tr.name.Substring("module_".Length, 2), out idx))
            {
                idx -= 1;
                for (int length = modulePoints.Count; length <= idx; length++)
                {
                    modulePoints.Add(null);
                }
                modulePoints[idx] = CloneTransform(tr, ref s);
            }
            else if (modulePoints.Count <= 0)
            {
                modulePoints.Add(CloneTransform(tr, ref s));
            }
        }
    }

}
