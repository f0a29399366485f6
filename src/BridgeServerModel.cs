/*
 * Server model for one bridge segment. The segment switches between intact and ruined based on hit
 * points and rewrites terrain blocks, surfaces and heights to match. PostServerStartComposite
 * links segments into a chain using their sibling order under a shared parent. The head segment
 * sets the portal restriction from the whole chain, and any segment can find the nearest
 * repairable or deployable segment for engineers. Pontoon bridges start at zero hit points in a
 * non-deployed state.
 */
using Kite;
using System;
using System.Collections.Generic;
using UnityEngine;

public class BridgeServerModel : ServerModel
{
    [KiteSerializer.Transient]
    private bool initialized;
    /// <summary>
    /// True while the segment counts as destroyed. Ruined segments are skipped by the line and
    /// sphere hit tests.
    /// </summary>
    private bool isRuin;
    internal float rampAngle;
    internal bool flipped;
    internal BridgeServerModel previousSegment;
    internal BridgeServerModel nextSegment;
    internal ServerPortal portal;
    internal PropDynamics propDynamics = new PropDynamics();
    internal const int engineerSlotCount = ServerUnit.engineerSlotCount;

    public BridgeServerModel()
    {
    }

    internal override void ServerStart(ServerUnit unit)
    {
        base.ServerStart(unit);

        if (prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge))
        {
            // Pontoons begin at zero hit points and non-deployed, so the first damage update
            // treats them as ruins until they are repaired to restoredHp.
            unit.state.hp = 0.0f;
            unit.state.structureState = UnitState.StructureState.NonDeployed;
        }

        lastSeenHP = unit.state.hp;
        unit.state.snowLayerStrength = 1.0f;
    }

    internal override ServerModel Clone()
    {
        var serverModelClone = new BridgeServerModel();
        serverModelClone.prototype = prototype;
        serverModelClone.unit = unit;
        Dictionary<ServerTransform, ServerTransform> dictionary = new Dictionary<ServerTransform, ServerTransform>();
        serverModelClone.serverSkeleton = CloneServerSkeleton(ref dictionary);
        serverModelClone.hitProxy = hitProxy;
        serverModelClone.lastSeenHP = lastSeenHP;

        // Engineer slots and demolish points are mapped through the dictionary filled by
        // CloneServerSkeleton, so the clone refers to its own skeleton's transforms.
        for (int i = 0, _count = engineerTransforms.Count; i < _count; i++)
        {
            var value = GetValueFromPairs(dictionary, engineerTransforms[i]);
            serverModelClone.engineerTransforms.Add(value);
        }

        for (int i = 0, _count = demolishPoints.Count; i < _count; i++)
        {
            var value = GetValueFromPairs(dictionary, demolishPoints[i]);
            serverModelClone.demolishPoints.Add(value);
        }

        return serverModelClone;
    }

    internal override void ServerUpdate()
    {
        base.ServerUpdate();
        UpdateDamageModel();
        UpdatePortal();
    }

    internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
    {
        weaponPosition = unit.ServerPosition;
        weaponRotation = Quaternion.identity;
        return true;
    }

    internal bool IsRepairableBridge()
    {
        // A pontoon in a negative structure state counts as deployable rather than repairable, so
        // this method and IsDeployablePontoon never both return true. Both still require a ruin
        // and a positive restoredHp.
        if (prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge) && unit.state.structureState < 0)
        {
            return false;
        }

        return isRuin && prototype.restoredHp > 0.0f;
    }

    internal bool IsDeployablePontoon()
    {
        if (!prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge) || unit.state.structureState >= 0)
        {
            return false;
        }

        return isRuin && prototype.restoredHp > 0.0f;
    }

    private void UpdateDamageModel()
    {
        lastSeenHP = unit.state.hp;
        
        // The thresholds differ in each direction. An intact segment becomes a ruin once hp
        // reaches 0, but a ruin recovers only when restoredHp is positive and hp reaches it. With
        // restoredHp 50, hp 30 stays a ruin; with restoredHp 0, a ruin never recovers here.
        var damaged = isRuin;

        if (isRuin)
        {
            if (prototype.restoredHp > 0.0f && unit.state.hp >= prototype.restoredHp)
            {
                damaged = false;
            }
        }
        else
        {
            damaged = unit.state.hp <= 0.0f;
        }

        if (isRuin != damaged || !initialized)
        {
            // Negative structure states, such as a non-deployed pontoon, keep their value. Only
            // non-negative states become Destroyed.
            if (damaged && unit.state.structureState >= 0)
            {
                unit.state.structureState = UnitState.StructureState.Destroyed;
            }

            isRuin = damaged;
            initialized = true;
            UpdateSurfaces(isRuin);
        }
    }

    internal override void OnRepair()
    {
        // Uses the same recovery threshold as UpdateDamageModel. Negative states become Intact and
        // non-negative states become Restored.
        if (isRuin && prototype.restoredHp > 0.0f && unit.state.hp >= prototype.restoredHp)
        {
            if (unit.state.structureState < 0)
            {
                unit.state.structureState = UnitState.StructureState.Intact;
            }
            else
            {
                unit.state.structureState = UnitState.StructureState.Restored;
            }
        }
    }

    private void UpdatePortal()
    {
        // Only the head segment that owns a portal evaluates the chain.
        if (previousSegment != null || portal == null)
        {
            return;
        }

        var segment = this;
        var bridgeRestricted = true;

        while (segment != null)
        {
            if (segment.isRuin)
            {
                bridgeRestricted = false;
                break;
            }

            segment = segment.nextSegment;
        }

        // For ordinary bridges, an all-intact chain leaves the portal unrestricted and a single
        // ruin restricts all movement. An obstacle prototype inverts both cases.
        if (prototype.IsObstacle())
        {
            bridgeRestricted = !bridgeRestricted;
        }

        if (bridgeRestricted)
        {
            portal.movementRestriction = BlockMap.EBlockFlag.None;
        }
        else
        {
            portal.movementRestriction = BlockMap.EBlockFlag.RestrictAll;
        }
    }

    private void UpdateSurfaces(bool ruin)
    {
        // Obstacles apply the destruction map while intact and the passable road while ruined.
        // Ordinary bridges do the reverse.
        var applyDestructionMap = prototype.IsObstacle() ? !ruin : ruin;

        var changedSurfaces = new List<Vec2>();
        var min = new Vec2(float.MaxValue, float.MaxValue);
        var max = new Vec2(float.MinValue, float.MinValue);

        if (propDynamics.affectedBlocks != null)
        {
            if (applyDestructionMap)
            {
                for (int i = 0, _count = propDynamics.affectedBlocks.Length; i < _count; i++)
                {
                    // affectedBlocks and surfaceBackup are parallel arrays: index i holds a block
                    // and the surface saved for it.
                    int blockIdx = propDynamics.affectedBlocks[i];
                    var oldSurface = propDynamics.surfaceBackup[i];
                    MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.map[blockIdx] |= BlockMap.EBlockFlag.Ambush | BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.RestrictInfantry;

                    // A saved ice surface is written back as water. Its world positions and their
                    // bounding rectangle are gathered so that one ice-trampled event is raised
                    // afterwards.
                    if (oldSurface == MonoBehaviourSingletonEditMode<TerrainManager>.Instance.iceSurfaceIndex)
                    {
                        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.surfaceMap[blockIdx] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.waterSurfaceIndex;
                        var pos = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SurfaceIndexToWorld(blockIdx);
                        changedSurfaces.Add(pos);
                        min.x = Mathf.Min(min.x, pos.x);
                        min.z = Mathf.Min(min.z, pos.z);
                        max.x = Mathf.Max(max.x, pos.x);
                        max.z = Mathf.Max(max.z, pos.z);
                    }
                    else
                    {
                        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.surfaceMap[blockIdx] = oldSurface;
                    }
                }

                if (changedSurfaces.Count > 0)
                {
                    MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIceAreaTrampledEvent(
                        Rect.MinMaxRect(min.x, min.z, max.x, max.z),
                        changedSurfaces, 0.5f));
                }
            }
            else
            {
                for (int i = 0, _count = propDynamics.affectedBlocks.Length; i < _count; i++)
                {
                    // Clears the ambush and all restriction flags, marks the block paved and sets
                    // the solid road surface so units can cross.
                    MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.map[propDynamics.affectedBlocks[i]] &= ~(BlockMap.EBlockFlag.Ambush | BlockMap.EBlockFlag.RestrictAll);
                    MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.map[propDynamics.affectedBlocks[i]] |= BlockMap.EBlockFlag.Paved;
                    MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.surfaceMap[propDynamics.affectedBlocks[i]] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.solidRoadSurfaceIndex;
                }
            }
        }
        if (propDynamics.restrictions != null)
        {
            // Barrier restriction flags are OR'd in on every call, whichever state is being
            // written.
            for (int i = 0, _count = propDynamics.restrictions.Length; i < _count; i++)
            {
                var barrier = propDynamics.restrictions[i];

                for (int j = 0, _count2 = barrier.restrictions.Length; j < _count2; j++)
                {
                    MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.map[barrier.restrictions[j]] |= barrier.restrictionFlags;
                }
            }
        }

        if (propDynamics.affectedHeightmap != null)
        {
            PropObject.WriteDestructionToVisMap(propDynamics, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap,
                ruin ? PropObject.VisMapDestructionMode.Ruin : PropObject.VisMapDestructionMode.Intact);

            int heightMapIdx = 0;
            // Height map 0 is the intact shape. Ruined pontoons use map 2 when non-deployed and
            // map 1 otherwise; other ruined bridges use the last height map.
            if (ruin)
            {
                if (prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge))
                {
                    if(unit.state.structureState == UnitState.StructureState.NonDeployed)
                    {
                        heightMapIdx = 2;
                    }
                    else
                    {
                        heightMapIdx = 1;
                    }
                }
                else
                {
                    heightMapIdx = propDynamics.heightMaps.Length - 1;
                }
            }

            PropObject.WriteDamageToSurface(propDynamics, heightMapIdx, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap);
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnHeightMapUpdatedEvent());
        }
    }

    public ServerUnit GetBridgeRepairTarget(Vector3 from)
    {
        var bridge = this;

        // Walks back to the head of the chain so every segment is considered, whichever segment
        // was asked.
        while (bridge.previousSegment != null)
        {
            bridge = bridge.previousSegment;
        }

        float minDist = float.MaxValue;
        BridgeServerModel target = null;

        while (bridge != null)
        {
            if (bridge.IsRepairableBridge() || bridge.IsDeployablePontoon())
            {
                // Squared distance is enough for comparing. The method returns null when no
                // segment in the chain is repairable or deployable.
                float dist = (bridge.unit.ServerPosition - from).sqrMagnitude;
                if (dist < minDist)
                {
                    minDist = dist;
                    target = bridge;
                }
            }

            bridge = bridge.nextSegment;
        }

        return target == null ? null : target.unit;
    }

    internal Vector3 GetClosestAccessibleEngineerPosition(ServerUnit engineerUnit)
    {
        var direction = (Vec2)(engineerUnit.ServerPosition - unit.ServerPosition);

        // Only end segments, which have exactly one neighbour, take this path. The first engineer
        // slot whose horizontal offset points the same way as the engineer (dot product ≥ 0) is
        // returned. Otherwise the method falls back to the nearest slot.
        if ((this.previousSegment == null && this.nextSegment != null) ||
            (this.previousSegment != null && this.nextSegment == null))
        {
            for (int i = 0, _count = engineerTransforms.Count; i < _count; i++)
            {
                var vecToSlot = (Vec2)(engineerTransforms[i].position - unit.ServerPosition);

                if (Vec2.Dot(direction, vecToSlot) >= 0.0f)
                {
                    return engineerTransforms[i].position;
                }
            }
        }

        return GetClosestEngineerPosition(engineerUnit);
    }

    private Vector3 GetClosestEngineerPosition(ServerUnit engineerUnit)
    {
        // With no engineer slots, the segment's own position is returned.
        var minPos = unit.ServerPosition;
        float minDistance = float.PositiveInfinity;
        for (int i = 0, _count = engineerTransforms.Count; i < _count; i++)
        {
            var distance = (engineerTransforms[i].position - engineerUnit.ServerPosition).sqrMagnitude;
            if (distance < minDistance)
            {
                minDistance = distance;
                minPos = engineerTransforms[i].position;
            }
        }

        return minPos;
    }

	internal override bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint)
	{
        // Ruined segments cannot be hit. hitPoint and distance get placeholder values only because
        // out parameters must be assigned.
        if (isRuin)
        {
            hitPoint = p1;
            return false;
        }

		return IntersectLine (hitProxy, p1, p2, out hitPoint);
	}

	internal override bool IntersectSphere(Vector3 centre, float range, out float distance)
	{
        if (isRuin)
        {
            distance = float.MaxValue;
            return false;
        }

		return IntersectSphere (hitProxy, centre, range, out distance);
	}

	internal override void InitModel(UnitPrototype prototype)
    {
        base.InitModel(prototype);

        if (prototype.feedback.model)
        {
            // Each child transform whose name starts with "p_" contributes a hit box built from
            // its MeshCollider mesh bounds and its world position and rotation.
            var transforms = prototype.feedback.model.transform.GetComponentsInChildren<Transform>();
            foreach (var t in transforms)
            {
                if (!t.name.StartsWith("p_"))
                {
                    continue;
                }

                var cld = t.GetComponent<MeshCollider>();
                if (!cld)
                {
                    Debug.LogError("There is a transform with a name starting with 'p_', but with no MeshCollider in it");
                    Debug.LogError("Transform: " + t.name);
                    Debug.LogError("Prototype: " + prototype.name);
                }
                else if (!cld.sharedMesh)
                {
                    Debug.LogError("There is no mesh assigned to a MeshCollider in object");
                    Debug.LogError("Transform: " + t.name);
                    Debug.LogError("Prototype: " + prototype.name);
                }

                var col = new HitBox()
                {
                    bounds = cld.sharedMesh.bounds,
                    offset = t.position,
                    rotation = t.rotation,
                };

                // Boxes under a parent whose name contains "Ruin" or "ruin" are left out, so the
                // hit proxy covers only the intact geometry.
                if (!(t.parent != null && (t.parent.name.Contains("Ruin") || t.parent.name.Contains("ruin"))))
                {
                    hitProxy += col;
                }
            }
        }
    }

    internal override void CloneTransformIfNeeded(Transform tr, ref ServerTransform s)
    {
        if (tr.name.StartsWith("repair"))
        {
            engineerTransforms.Add(CloneTransform(tr, ref s));
            // A slot beyond the limit is still kept after the error is logged.
            if (engineerTransforms.Count > BridgeServerModel.engineerSlotCount)
            {
                Debug.LogError("There are more engineer slots in " + prototype.name +
                               " than engineerSlotCount (" + engineerSlotCount + ")!");
            }
        }
        
        if (tr.name.StartsWith("demolish"))
        {
            demolishPoints.Add(CloneTransform(tr, ref s));
        }
    }

    internal override void PostServerStartComposite(GameObject host)
    {
        var parent = host.transform.parent;
        if (parent)
        {
            previousSegment = null;
            BridgeServerModel myModel = null;
            nextSegment = null;

            // Scans siblings in child order. The last bridge model before this one becomes
            // previousSegment, the first one after it becomes nextSegment, and the scan then
            // stops. Seen from B among children A, B, C, this links A and C. Non-bridge children
            // are skipped.
            for (int j = 0, _count2 = parent.childCount; j < _count2; j++)
            {
                var c = parent.GetChild(j);

                var unit = c.GetComponent<Unit>();
                var model = unit ? unit.serverUnit.serverModel as BridgeServerModel : null;
                if (model == null)
                {
                    continue;
                }

                if (myModel != null)
                {
                    nextSegment = model;
                    break;
                }

                if (model == this)
                {
                    myModel = model;
                    continue;
                }

                previousSegment = model;
            }
        }
    }
}
