/*
 * Manages the vehicles carried inside one host ServerUnit: it stores and releases them, snaps them
 * to the host's cargo points every server frame, animates a loading ramp with gates and an
 * extending section, dispatches cargo one at a time along a fan of exit directions, and answers
 * height queries for points standing on the host's platform grid. ServerStart must run first
 * because it binds the host unit that deployParams and every other method read. Each ServerUpdate
 * prunes destroyed cargo, decides whether the ramp should close, runs the ramp-open, ramp-close
 * and staged-unload steps in that order, then re-attaches and updates every remaining cargo unit.
 * Completion delegates passed to PrepareUnload and UnloadCargo accumulate and are invoked once,
 * then cleared.
 */
using Kite;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CargoManager
{    
    private ServerUnit unit;
    /// <summary>
    /// Order matters: a unit's index here is the cargo point AttachUnit places it on, and unloading
    /// takes units from the end of the list.
    /// </summary>
    internal List<ServerUnit> units = new List<ServerUnit>();
    /// <summary>
    /// Cargo already sent a move command but still held in units until its move completes;
    /// AttachUnit skips these so they can drive off.
    /// </summary>
    internal List<ServerUnit> unloadingUnits = new List<ServerUnit>();
    private UnitPrototype.DeployParams _deployParams;
    /// <summary>
    /// unloading is set by PrepareUnload and cleared by PrepareDeploy; deploying is set by
    /// PrepareDeploy and drives UpdateDeploy.
    /// </summary>
    internal bool unloading, deploying;
    private bool showCanUnloadFeedback;
    private Angle defaultRampAngle = Angle.Zero;
    /// <summary>
    /// Added to the extend section's local z to get its opened position.
    /// </summary>
    private const float maxExtendDistance = 0.92f;
    private Vector3 defaultExtendLocalPosition = Vector3.zero;
    private Vector3 openedExtendLocalPosition = Vector3.zero;
    internal UnitCommand.UnitCommandDelegate prepareCompletionDelegate;
    /// <summary>
    /// Ground contacts that still make the ramp rebound; reset by PrepareDeploy.
    /// </summary>
    private const int defaultBounce = 2;
    private int bounce = defaultBounce;
    /// <summary>
    /// How far the ramp tip drops per frame while opening; grows by fallAcceleration until
    /// maxFallSpeed and is reversed on each bounce.
    /// </summary>
    private float fallStep;
    /// <summary>
    /// Set by CompletePrepareUnload and cleared by PrepareDeploy; also selects open or closed
    /// platform points in CalculateCachedPlatform.
    /// </summary>
    private bool open;
    /// <summary>
    /// Gate rotation in degrees, kept between 0 and gateOpenLimit.
    /// </summary>
    private float gateOpenAngle;

    /// <summary>
    /// Resolved lazily on first use, falling back to a default DeployParams when the prototype has
    /// none; reading it before ServerStart sets unit would fail.
    /// </summary>
    private UnitPrototype.DeployParams deployParams {
        get {
            if (_deployParams == null) {
                _deployParams = (unit.prototype.feedback.deployParams == null ? new UnitPrototype.DeployParams() : unit.prototype.feedback.deployParams);
            }
            return _deployParams;
        }
    }

    internal void ServerStart(ServerUnit unit) {
        this.unit = unit;
        fallStep = deployParams.defaultFallSpeed * GameLogic.serverFrameTime;
        if (unit.serverModel.platformGridPoints.Count > 0) {
            // Left null when the model has no grid points, which makes AlignToPlatform fall back
            // to plain ground.
            platformCache = new PlatformCachePoint[unit.serverModel.platformGridPoints.Count];
        }

        if (unit.serverModel.ramp != null && unit.serverModel.ramp.ramp != null) {
            // The closed ramp pitch, which UpdateDeploy rotates back to.
            defaultRampAngle = Angle.FromDegrees(unit.serverModel.ramp.ramp.localRotation.eulerAngles.x);
        }
        if (unit.serverModel.ramp != null && unit.serverModel.ramp.extend != null) {
            defaultExtendLocalPosition = unit.serverModel.ramp.extend.localPosition;
            openedExtendLocalPosition = defaultExtendLocalPosition;
            // For example a default z of 1.0 gives an opened z of 1.92.
            openedExtendLocalPosition.z += maxExtendDistance;
        }
    }

    /// <summary>
    /// Unlike StoreUnit this runs no checks and raises no store event; the cargo takes the next
    /// cargo point index.
    /// </summary>
    internal void AddUnit(ServerUnit cargo) {
        int index = units.Count;
        units.Add(cargo);
        cargo.SetOwnerUnit(unit);
        cargo.state.player = unit.state.player;
        AttachUnit(cargo, index);
    }

    internal void ServerUpdate() {
        // Pruning first keeps list indexes matching cargo points for the AttachUnit loop below.
        units.RemoveAll(item => item.isDestroyed);

        // Feedback is on only when unloading is possible here and the host is standing still.
        showCanUnloadFeedback = CanUnload() && !unit.state.currentDriverState.isMoving;

        if (open) {
            // && binds tighter than ||, so an open ramp starts closing when the current command
            // carries the Deploy flag or when unloading is no longer possible.
            if (unit.currentCommand != null && Utils.HasFlag(unit.currentCommand.flags, CommandFlags.Deploy) || !showCanUnloadFeedback) {
                PrepareDeploy();
            }
        }

		UpdateUnload();
        UpdateDeploy();
        UpdateCargoUnload();

        // Re-attaching each frame keeps stored cargo riding along with the moving host; the host
        // also drives each cargo's own update.
        for (int i = 0, imax = units.Count; i < imax; ++i) {
            AttachUnit(units[i], i);
            //Also update cargo
            units[i].ServerUpdate();
        }
    }

    internal void OnDieFromTakeDamage(ServerUnit attacker) {
        if (units.Count == 0) {
            return;
        }

        // Cargo dies with a host killed by damage.
        foreach (ServerUnit item in units) {
            item.state.hp = 0f;
        }
    }

    internal void OnDie() {
        // Each cargo is detached; living active cargo goes through its own death, inactive cargo
        // is destroyed outright, and the list itself is not cleared here.
        foreach (var item in units) {
            item.SetOwnerUnit(null);
            if (item.isDead) continue;
            if (item.isActive) {
                item.OnDie();
            } else {
                item.DestroyUnit(false);
            }
        }
    }

    internal void OnDestroyUnits() {
        foreach (var item in units) {
            item.DestroyUnit(false);
        }
    }

    internal void SetActive(bool active) {
        for (int i = 0, imax = units.Count(); i < imax; ++i) {
            ServerUnit u = units[i];
            if (u.isDead) continue;
            u.SetActive(active);
        }
    }

    internal void SetPlayer(PlayerId player) {
        for (int i = 0, imax = units.Count(); i < imax; ++i) {            
            ServerUnit u = units[i];
            if (u == null) continue;
            u.state.player = player;
        }
    }

    internal bool CanStoreUnit() {
		// Capacity is the number of cargo points; when cargo shares space with passengers, free
		// crew slots must also cover cargoSize.
		if (units.Count >= unit.serverModel.cargoPoints.Count) {
			return false;
		}

        if (unit.prototype.cargoAndPassangersShareSpace && unit.crewManager.GetAvailableCrewAndPassangerSlots() < unit.prototype.cargoSize) {
            return false;
        }

		return true;
	}

	internal bool CanStoreThisUnit(ServerUnit cargo, bool teamShare) {
		// Checks run in order: both alive, cargo is Vehicle or Armor with no auxiliary type,
		// subtype allowed by the host's flags, capacity left, then same team when teamShare is set
		// or same player otherwise.
		if (unit.state.hp <= 0f || cargo.state.hp <= 0f) {
            return false;
        }
		if ((cargo.prototype.type != UnitType.Vehicle && cargo.prototype.type != UnitType.Armor) ||
			(cargo.prototype.auxType != AuxiliaryType.None)
		) {
			return false;
		}

		if (!Utils.HasFlag(unit.prototype.allowedCargoTypes, cargo.prototype.subtype)) {
			return false;
		}

		if (!CanStoreUnit()) {
			return false;
		}

        if (teamShare) {
            if (unit.team != cargo.team) {
                return false;
            }
        }
        else {
    		if (unit.state.player != cargo.state.player) {
    			return false;
    		}
        }

		return true;
	}

	internal bool CanUnload() {
		// Land vehicles can unload anywhere; water vehicles only when their load position is not
		// over deep water.
		return !unit.IsWaterVehicle() || !(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsDeepWater(unit.GetLoadPosition(), true));
	}

	internal void StoreUnit(ServerUnit cargo, bool teamShare) {
		if (!CanStoreThisUnit(cargo, teamShare)) {
			return;
		}

		// Taking the index before the Add gives the cargo point the unit will occupy.
		int index = units.Count;
        unit.AddEvent(new OnStoreUnit(cargo));
		AttachUnit(cargo, index);
		cargo.SetOwnerUnit(unit);
		units.Add(cargo);
    }

	internal void UnStoreUnit(ServerUnit cargo, bool selectCargo = false, bool teleportToFront = false) {
		UnStoreUnit(cargo, Vector3.zero, selectCargo, teleportToFront);
	}

	/// <summary>
	/// Removes the cargo from both lists so it is neither re-attached nor paced any more, then
	/// optionally teleports and moves it before raising the unstore event.
	/// </summary>
	internal void UnStoreUnit(ServerUnit cargo, Vector3 targetPoint, bool selectCargo = false, bool teleportToFront = false, bool moveToTargetPoint = false) {
		units.Remove(cargo);
        unloadingUnits.Remove(cargo);
		cargo.SetOwnerUnit(null);

		if (teleportToFront) {
			// Three units ahead of the load position along host yaw, then snapped to the nearest
			// point the cargo can stand on.
			Vector3 teleportPoint = unit.GetLoadPosition() + (Vector3)unit.ServerYaw.ToDir() * 3.0f;
			teleportPoint = BlockMap.FindNearestValidPoint(teleportPoint, cargo.prototype.unitSize, Path.GetMovementFlags(cargo));
			cargo.Teleport(teleportPoint);
		}

		if (moveToTargetPoint) {
			UnitCommand command = new UnitCommand(UnitCommandType.MoveToPoint);
			command.targetPoint = targetPoint;
			command.arrivalTolerance = cargo.prototype.unitSize;
			cargo.ExecuteCommand(command, true);
		}

		unit.AddEvent(new OnUnStoreUnit(cargo, selectCargo));
    }

	internal void UnStoreAllUnits(Vector3 targetPoint, bool selectCargo, bool teleportToFront) {
		if (!CanUnload()) {
			return;
		}

		bool hasUnstoredUnits = false;
		// Walks backwards because UnStoreUnit removes entries; a zero targetPoint means no move
		// command is issued.
		for (int i = units.Count - 1; i >= 0; i--) {
			UnStoreUnit(units[i], targetPoint, selectCargo, teleportToFront, targetPoint != Vector3.zero);
			hasUnstoredUnits = true;
		}

		// The host is deselected only when cargo was selected out and no passengers remain aboard.
		if (selectCargo && hasUnstoredUnits && !unit.crewManager.HasPassengers()) {
			unit.AddEvent(new OnDeselectUnit());
		}
	}

	internal void InitSkills() {
		for (int i = 0, imax = units.Count; i < imax; ++i) {
            if (units[i] != null && !units[i].isDead) {
                MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(units[i]);
                units[i].crewManager.InitSkills();
            }
		}
	}

	/// <summary>
	/// Unloading cargo is left where it drives; others copy position and yaw from their cargo point
	/// and tilt from the host. cargoIndex must be below the cargo point count, which CanStoreUnit
	/// enforces when storing.
	/// </summary>
	private void AttachUnit(ServerUnit cargo, int cargoIndex) {
        if (unloadingUnits.Contains(cargo))
        {
            return;
        }

        cargo.ServerPosition = unit.serverModel.cargoPoints[cargoIndex].position;
		cargo.ServerYaw = Angle.FromDegrees(unit.serverModel.cargoPoints[cargoIndex].rotation.eulerAngles.y);
		cargo.ServerTilt = unit.ServerTilt;
    }


    /// <summary>
    /// Delegates accumulate until CompletePrepareUnload invokes them once.
    /// </summary>
    internal void PrepareUnload(UnitCommand.UnitCommandDelegate completionDelegate = null) {
		unloading = true;
		if (completionDelegate != null) {
			prepareCompletionDelegate += completionDelegate;
		}
	}

    internal void UpdateUnload() {
        // Runs while an unload was requested or while unloading is possible.
        if (!unloading && !showCanUnloadFeedback) {
            return;
        }

        // backwards compatibility for saves
        if (unit.serverModel.ramp == null || unit.serverModel.ramp.ramp == null || open) {
            // Without a ramp the unload is ready at once; once open, this call only re-sets open
            // since the delegates were already cleared, and animation continues.
            CompletePrepareUnload();
            if (unit.serverModel.ramp == null || unit.serverModel.ramp.ramp == null) {
                return;
            }
        }

        // Gates open first and the ramp waits each frame until they reach the limit; for example
        // speed 90, frame time 0.1 and limit 90 take 10 frames.
        if (unit.serverModel.ramp.leftGate != null && unit.serverModel.ramp.rightGate != null && gateOpenAngle < deployParams.gateOpenLimit) {
            gateOpenAngle = Mathf.Clamp(gateOpenAngle + deployParams.gateOpenSpeed * GameLogic.serverFrameTime, 0f, deployParams.gateOpenLimit);
            unit.serverModel.ramp.leftGate.localRotation = unit.serverModel.ramp.leftGateAxis * Quaternion.Euler(0f, 0f, -gateOpenAngle);
            unit.serverModel.ramp.rightGate.localRotation = unit.serverModel.ramp.rightGateAxis * Quaternion.Euler(0f, 0f, -gateOpenAngle);
            return;
        }

        Angle rampAngle = Angle.FromDegrees(unit.serverModel.ramp.ramp.localRotation.eulerAngles.x);
        // light raycast from ramp to the ground
        Vector3 rampPosition = unit.serverModel.ramp.ramp.position;
        Vector3 rampContacts = Vector3.zero;
        float contactsMaxY = float.MinValue;
        Vector3 rampContactPoint = Vector3.zero;
        // For each contact, sums world positions for an average, builds its offset from the ramp
        // by adding parent local positions, and samples the ground under that offset turned by
        // host yaw; the highest ground sample picks the contact whose offset, with x zeroed and
        // turned by the current pitch, becomes the ramp's lever arm.
        for (int i = 0, imax = unit.serverModel.ramp.contacts.Count; i < imax; ++i) {
            rampContacts += unit.serverModel.ramp.contacts[i].position;
            Vector3 localPos = unit.serverModel.ramp.contacts[i].localPosition;
            for (ServerTransform parent = unit.serverModel.ramp.contacts[i].parent; parent != unit.serverModel.ramp.ramp; parent = parent.parent) {
                localPos += parent.localPosition;
            }
            Vector3 globalPos = TerrainManager.AlignToGround((Vec2)rampPosition + Vec2.Rotate((Vec2)localPos, unit.ServerYaw.degrees), 0f);
            float y = globalPos.y;
            if (y > contactsMaxY) {
                contactsMaxY = y;
                rampContactPoint = localPos;
                rampContactPoint.x = 0f;
                rampContactPoint = Quaternion.AngleAxis(rampAngle.degrees, Vector3.right) * rampContactPoint;
            }
        }

        rampContacts /= unit.serverModel.ramp.contacts.Count;

        // platformHeight is the ground under the highest contact relative to the ramp hinge;
        // contactHeight is where the falling tip would be this frame.
        float platformHeight = contactsMaxY - rampPosition.y;
        float contactHeight = rampContactPoint.y - fallStep;
        if (fallStep < deployParams.maxFallSpeed * GameLogic.serverFrameTime) {
            fallStep += deployParams.fallAcceleration * GameLogic.serverFrameTime * GameLogic.serverFrameTime;
        }

        // The tip rests on whichever is higher, the ground or its falling position.
        float height = Mathf.Max(platformHeight, contactHeight);

        // Horizontal reach follows from lever length and height; for length 5 and height -3,
        // forward is 4 and -atan2(-3, 4) gives 36.87 degrees, capped at 45, minus the correction.
        float forward = Mathf.Sqrt(Utils.Sqr(rampContactPoint.magnitude) - Utils.Sqr(height));
        float angle = Mathf.Min(-Mathf.Atan2(height, forward) * Mathf.Rad2Deg, 45.0f) - deployParams.defaultRampCorrection;

        unit.serverModel.ramp.ramp.localRotation = Quaternion.AngleAxis(angle, Vector3.right);

        if (unit.serverModel.ramp.extend != null) {
            unit.serverModel.ramp.extend.localPosition = Vector3.MoveTowards(unit.serverModel.ramp.extend.localPosition, openedExtendLocalPosition, deployParams.extendOpenSpeed * GameLogic.serverFrameTime);
        }

        //Need correction to eliminate sliding on banks
        if (platformHeight > contactHeight && bounce > 0) {
            CompletePrepareUnload();
            if (bounce == defaultBounce) {
                Vector3 defaultPoint = TerrainManager.AlignToGround(rampContacts, 0);
                Vector3 waterPoint = TerrainManager.AlignToWaterWithWaves(rampContacts, 1);
                // The event point is the higher of ground and wave surface under the average
                // contact.
                unit.AddEvent(new OnRampOpenedEvent(waterPoint.y > defaultPoint.y ? waterPoint : defaultPoint));
            }
            fallStep = -0.25f * fallStep;
            --bounce;
        }
    }

    private void CompletePrepareUnload() {
        // Cleared after the call so the delegates fire once even though this runs on later frames.
        if (prepareCompletionDelegate != null) {
            prepareCompletionDelegate(unit, new UnitCommand(UnitCommandType.UnloadPassengers));
            prepareCompletionDelegate = null;
        }
        open = true;
    }

    private void PrepareDeploy() {
		unloading = false;
		deploying = true;
        open = false;

        // Fall state is reset here so the next opening starts from the default speed with full
        // bounces; gateOpenAngle is left for UpdateDeploy to close.
        fallStep = deployParams.defaultFallSpeed * GameLogic.serverFrameTime;
        bounce = defaultBounce;
    }

    private void UpdateDeploy() {
        // Closing pauses whenever unloading is possible again.
        if (!deploying || showCanUnloadFeedback || unit.serverModel.ramp == null || unit.serverModel.ramp.ramp == null) {
            return;
        }

        Angle rampAngle = Angle.FromDegrees(unit.serverModel.ramp.ramp.localRotation.eulerAngles.x);
        // Pitch moves at most one degree per update toward the closed angle, independent of frame
        // time.
        Angle target = Angle.MoveTowards(rampAngle, defaultRampAngle, 1f);

        unit.serverModel.ramp.ramp.localRotation = Quaternion.AngleAxis(target.degrees, Vector3.right);

        if (unit.serverModel.ramp.extend != null) {
            unit.serverModel.ramp.extend.localPosition = Vector3.MoveTowards(unit.serverModel.ramp.extend.localPosition, defaultExtendLocalPosition, deployParams.extendCloseSpeed * GameLogic.serverFrameTime);
        }

        // backwards compatibility for saves
        if (unit.serverModel.ramp.leftGate != null && unit.serverModel.ramp.rightGate != null && Mathf.Approximately(target.degrees, defaultRampAngle.degrees)) {
            gateOpenAngle = Mathf.MoveTowards(gateOpenAngle, 0f, deployParams.gateOpenSpeed * GameLogic.serverFrameTime);
            unit.serverModel.ramp.leftGate.localRotation = unit.serverModel.ramp.leftGateAxis * Quaternion.Euler(0f, 0f, -gateOpenAngle);
            unit.serverModel.ramp.rightGate.localRotation = unit.serverModel.ramp.rightGateAxis * Quaternion.Euler(0f, 0f, -gateOpenAngle);        
        }
    }

	/// <summary>
	/// Records how many units this unload covers and restarts the dispatch count.
	/// </summary>
	internal void UnloadCargo(UnitCommand.UnitCommandDelegate completionDelegate = null) {
		if (completionDelegate != null) {
			unloadCompletionDelegate += completionDelegate;
		}
		unloadCount = units.Count;
		unloadCounter = 0;
		BeginCargoUnload();
	}
	/// <summary>
	/// Invoked once by CompleteCargoUnload and then cleared.
	/// </summary>
	internal UnitCommand.UnitCommandDelegate unloadCompletionDelegate;
	/// <summary>
	/// Cargo count when the unload began; sets the fan spacing and entrance choice.
	/// </summary>
	private int unloadCount;
	/// <summary>
	/// Number of cargo dispatched so far; a nonzero value lets UpdateCargoUnload pace the rest.
	/// </summary>
	private int unloadCounter;

	internal void UnloadNextCargo() {
        // The last unit not yet dispatched.
        ServerUnit cargo = units[units.Count - unloadingUnits.Count - 1];
        if (cargo == null || cargo.isDead) {
            CompleteCargoUnload(cargo, null);
            return;
        }

        float angle;
        // Precise mode fans exits symmetrically; diversion 30 with 2 cargo gives +15 then -15,
        // with 3 cargo gives 0, -20, +20 since unloadCounter/2 is integer division.
        if (unit.prototype.preciseCargoUnload) {
            float preciseDiv = (unit.prototype.cargoUnloadDiversion / unloadCount) * 2;
            float sign = (unloadCounter % 2) == 0 ? 1 : -1;
            if ((unloadCount % 2) == 0) {
                angle = ((unloadCounter / 2) + 0.5f) * preciseDiv * sign;
            }
            else {
                angle = ((unloadCounter + 1) / 2) * preciseDiv * sign;
            }
        }
        else {
            angle = ServerRandom.Range(-unit.prototype.cargoUnloadDiversion, unit.prototype.cargoUnloadDiversion);
        }

        // The first dispatched cargo takes the last entrance; with no entrances Clamp returns -1
        // and the cargo's own position is used.
        int entranceIndex = Mathf.Clamp(unloadCount - unloadCounter - 1, 0, unit.serverModel.entrances.Count - 1);

        Vector3 targetPoint;
        Vec2 rampAlignment;
        if (entranceIndex >= 0) {
            targetPoint = unit.serverModel.entrances[entranceIndex].position;
            rampAlignment = (Vec2)(unit.serverModel.entrances[entranceIndex].rotation * deployParams.rampAlignment);
        }
        else {
            targetPoint = cargo.ServerPosition;
            rampAlignment = (Vec2)deployParams.rampAlignment;
        }
        
        // Normalized so distance alone sets the exit length.
        rampAlignment.Normalize();
        
        float distance = unit.prototype.cargoUnloadDistance;
        if (unit.prototype.cargoUnloadDistanceVariance > 0f) {
            distance += ServerRandom.Range(-unit.prototype.cargoUnloadDistanceVariance, unit.prototype.cargoUnloadDistanceVariance);
        }
        Vector3 targetDirection = Vec2.Rotate(rampAlignment, angle) * distance;

        cargo.currentDriver.Reset();
        Path path = new Path();
        // The release point is snapped to where the cargo can stand; the entrance goes in offset
        // and completion routes back to CompleteCargoUnload.
        Vec2 releasePoint = path.FindNearestValidPoint((Vec2)(targetPoint + targetDirection), cargo.prototype.unitSize, Path.GetMovementFlags(cargo));
        UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPoint, releasePoint, 0.5f);
        moveCommand.offset = targetPoint;
        moveCommand.arrivalTolerance = cargo.prototype.unitSize;
        moveCommand.flags |= CommandFlags.Intro | CommandFlags.IntroCompletionDelegate;
        moveCommand.reverseMode = ReverseMode.StrictConditionalReverse;
        moveCommand.CompletionDelegate = CompleteCargoUnload;
        cargo.ExecuteCommand(moveCommand, true);

        // Marked as unloading so AttachUnit stops pulling it back to its cargo point.
        unloadingUnits.Add(cargo);
        unloadCounter++;
    }

	internal void CompleteCargoUnload(ServerUnit su, UnitCommand ucmd) {
		// Completions for cargo no longer stored are ignored.
		if (!units.Contains(su)) {
			return;
		}
		UnStoreUnit(su);
		StepCargoUnload();
	}

	private void BeginCargoUnload() {
        // With deploySpace set, only the first cargo is dispatched here and UpdateCargoUnload
        // paces the rest; otherwise StepCargoUnload dispatches one per completion.
        if (deployParams.deploySpace > 0f) {
            if (units.Count > 0) {
                UnloadNextCargo();
            }
            else {
                CompleteCargoUnload();
            }
        }
        else {
            StepCargoUnload();
        }
    }

	private void StepCargoUnload() {
		// Finishes the unload once no cargo remains; in spaced mode dispatching is left to
		// UpdateCargoUnload.
		if (units.Count > 0) {
            if (deployParams.deploySpace <= 0f) {
                UnloadNextCargo();
            }
		}
		else {
			CompleteCargoUnload();
		}
	}

    private void UpdateCargoUnload() {
        int unloadingUnitsCount = unloadingUnits.Count;
        // In spaced mode the next cargo waits until the last dispatched one is at least
        // deploySpace away along the host's forward axis, for example 3 with deploySpace 4 waits
        // and 5 dispatches; with none in flight it goes at once.
        if (deployParams.deploySpace > 0f && unloadCounter > 0 && (units.Count - unloadingUnitsCount) > 0) {
            ServerUnit cargo = unloadingUnitsCount > 0 ? unloadingUnits[unloadingUnitsCount-1] : null;
            ServerUnit nextCargo = units[units.Count - unloadingUnits.Count - 1];
            if (cargo != null) {
                Vec2 deltaPosition = (Vec2)(nextCargo.ServerPosition - cargo.ServerPosition);
                float deltaZ = Vec2.Dot(deltaPosition, unit.ServerYaw.ToDir());
                if (Mathf.Abs(deltaZ) < deployParams.deploySpace) {
                    return;
                }
            }
            UnloadNextCargo();
        }
    }

    private void CompleteCargoUnload() {
        if (unloadCompletionDelegate != null) {
			unloadCompletionDelegate(unit, new UnitCommand(UnitCommandType.UnloadPassengers));
			unloadCompletionDelegate = null;
		}
        // Resetting the counter also stops UpdateCargoUnload from dispatching.
        unloadCounter = 0;
	}

    private void CalculateCachedPlatform() {
        // Stamped with the frame so AlignToPlatform recomputes at most once per frame.
        cacheID = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
        if (open) {
            for (int i = 0, imax = unit.serverModel.platformGridPoints.Count; i < imax; ++i) {
                Vec2 position = GlobalToGrid((Vec2)unit.serverModel.platformGridPoints[i].openPoint.position);
                // Grid coordinates are rounded to 0.1, so 1.234 becomes 1.2, letting neighbouring
                // points line up on shared rows and columns.
                platformCache[i].gridPoint.x = Mathf.Round(position.x * 10f) / 10f;
                platformCache[i].gridPoint.z = Mathf.Round(position.z * 10f) / 10f;
                platformCache[i].height = unit.serverModel.platformGridPoints[i].openPoint.position.y;
            }
        }
        else {
            for (int i = 0, imax = unit.serverModel.platformGridPoints.Count; i < imax; ++i) {
                Vec2 position = GlobalToGrid((Vec2)unit.serverModel.platformGridPoints[i].closedPoint.position);
                platformCache[i].gridPoint.x = Mathf.Round(position.x * 10f) / 10f;
                platformCache[i].gridPoint.z = Mathf.Round(position.z * 10f) / 10f;
                platformCache[i].height = unit.serverModel.platformGridPoints[i].closedPoint.position.y;
            }
        }
    }

    /// <summary>
    /// Converts a world point into the host's frame: relative to its position and turned back by
    /// its yaw.
    /// </summary>
    private Vec2 GlobalToGrid(Vec2 gPoint) {
        return Vec2.Rotate(gPoint - (Vec2)unit.ServerPosition, -unit.ServerYaw.degrees);
    }

    /// <summary>
    /// Writes a bilinearly interpolated platform height and returns true when the point lies
    /// between cached grid points; otherwise writes the noisy ground height and returns false.
    /// </summary>
    internal bool AlignToPlatform(ref Vector3 globalPoint) {
        if (platformCache == null) {
            globalPoint = TerrainManager.AlignToGroundWithNoise(globalPoint, 0f);
            return false;
        }

        if (cacheID != MonoBehaviourSingleton<GameLogic>.instance.frameCount) {
            CalculateCachedPlatform();
        }

        Vec2 gridPoint = GlobalToGrid(globalPoint);

        //A   B
        //
        //C   D

        PlatformCachePoint A = new PlatformCachePoint();
        PlatformCachePoint B = new PlatformCachePoint();
        PlatformCachePoint C = new PlatformCachePoint();
        PlatformCachePoint D = new PlatformCachePoint();
        float mindist1 = float.MaxValue;
        float mindist2 = float.MaxValue;
        float mindist3 = float.MaxValue;
        float mindist4 = float.MaxValue;
        // Keeps the nearest cached point in each quadrant around the query: A up-left, B up-right,
        // C down-left, D down-right; with <= a later equally near point replaces an earlier one.
        for (int i = 0; i < platformCache.Length; ++i) {
            float dist = (gridPoint - platformCache[i].gridPoint).sqrMagnitude;

            if (platformCache[i].gridPoint.x <= gridPoint.x
                && platformCache[i].gridPoint.z > gridPoint.z
                && dist <= mindist1
                ) {
                A = platformCache[i];
                mindist1 = dist;
            }

            if (platformCache[i].gridPoint.x > gridPoint.x
                && platformCache[i].gridPoint.z > gridPoint.z
                && dist <= mindist2
                ) {
                B = platformCache[i];
                mindist2 = dist;
            }

            if (platformCache[i].gridPoint.x <= gridPoint.x
                && platformCache[i].gridPoint.z <= gridPoint.z
                && dist <= mindist3
                ) {
                C = platformCache[i];
                mindist3 = dist;
            }

            if (platformCache[i].gridPoint.x > gridPoint.x
                && platformCache[i].gridPoint.z <= gridPoint.z
                && dist <= mindist4
                ) {
                D = platformCache[i];
                mindist4 = dist;
            }
        }

        // Any empty quadrant means the point is off the platform.
        if (mindist1 == float.MaxValue
            || mindist2 == float.MaxValue
            || mindist3 == float.MaxValue
            || mindist4 == float.MaxValue
            ) {
            globalPoint = TerrainManager.AlignToGroundWithNoise(globalPoint, 0f);
            return false;
        }
        // Assumes A and B share a row and A and C share a column; with A.x 0, B.x 2 and query x
        // 0.5 the weight toward B is 0.25.
        float width = B.gridPoint.x - A.gridPoint.x;
        float height = A.gridPoint.z - C.gridPoint.z;

        float interpVertical = 1 - ((B.gridPoint.x - gridPoint.x) / width);
        float interpHorizontal = 1 - ((A.gridPoint.z - gridPoint.z) / height);

        float left = A.height * interpHorizontal + C.height * (1 - interpHorizontal);
        float right = B.height * interpHorizontal + D.height * (1 - interpHorizontal);

        globalPoint.y = right * interpVertical + left * (1 - interpVertical);

        return true;
    }

    /// <summary>
    /// Null when the model has no grid points; cacheID starts at -1 so the first query builds the
    /// cache.
    /// </summary>
    private PlatformCachePoint[] platformCache;
    private int cacheID = -1;

    /// <summary>
    /// A cached grid point in host-frame coordinates with its world height.
    /// </summary>
    private struct PlatformCachePoint {
        internal Vec2 gridPoint;
        internal float height;
    }
}
