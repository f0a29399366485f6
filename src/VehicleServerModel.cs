/*
 * Server-side physical model of a ground vehicle or boat. CloneTransformIfNeeded picks wheels,
 * towing parts, weapon parts, seats and other points out of the source model by transform name;
 * InitModel then sorts and averages them, and Clone copies the result into a runtime model by
 * remapping every reference through the skeleton's transform pairs. Each ServerUpdate places
 * wheels on terrain or water, derives tilt and height from them, tracks sinking, runs a spring
 * that sways the body, and drives turrets, weapon elevation and barrel recoil. Impacts and shots
 * feed that spring through AddImpulse, which also forwards them to a carrying vehicle.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Kite;

using UnityEngine;

public partial class VehicleServerModel : ServerModel
{
	internal ServerTransform body;
	/// <summary>
	/// Horizontal offset of the body spring; ServerUpdateBody leans the body toward (x,
	/// SuspensionUpVector, z) and keeps this offset's length within SuspensionMagnitudeLimit.
	/// </summary>
	protected Vec2 bodyPosition;
	protected Vec2 bodyVelocity;
	/// <summary>
	/// Elapsed game time of the last movement or kick. For suspensionCalmTime after it,
	/// ServerUpdate keeps repositioning a vehicle that has no owner and is not a watercraft; after
	/// that the vehicle is left at rest.
	/// </summary>
	protected float suspensionLastContactTime;
	protected const float suspensionCalmTime = 5f;
	internal bool hasHatch;
	internal int visibleDrivers;
	internal int visiblePassengers;

	protected float supportLift;

	/// <summary>
	/// These fields keep their old serialized names so saved data still loads; InitAfterLoad moves
	/// their content into the PartContainer lists and clears them.
	/// </summary>
	[KiteSerializer.Obsolete(OriginalName = "weaponBases")]
	private List<ServerTransform> weaponBasesOld;

	[KiteSerializer.Obsolete(OriginalName = "weaponBarrels")]
	private List<VehicleServerModel.WeaponBarrels> weaponBarrelsOld;

	[KiteSerializer.Obsolete(OriginalName = "weaponMuzzles")]
	private List<VehicleServerModel.WeaponMuzzle> weaponMuzzlesOld;

	public const string bodyName = "body";
	public const string hookName = "hook";
	public const string hookRodName = "hook_rod";
	public const string couplingName = "coupling";

	internal ServerTransform towingHook;
	internal ServerTransform towingRod;
	internal ServerTransform towingRodVertical;
	/// <summary>
	/// False until the untowed path aligns towingHookPosition to the ground. A reset, a towed
	/// update with a rod, or a horizontal hook move of more than about 0.22 (0.05 squared distance)
	/// clears it, so the position is sampled again.
	/// </summary>
	protected bool towingHookPositionValid;
	protected Vector3 towingHookPosition;
	internal ServerTransform masterCoupling;
	/// <summary>
	/// Crew count at the last seat assignment; when it changes, ServerUpdate calls
	/// UpdateStoredUnits again.
	/// </summary>
	protected int storedUnitCount;

	public const string landingStartName = "landing_start";
	public const string landingEndName = "landing_end";
	internal ServerTransform landingStart;
	internal ServerTransform landingEnd;

	/// <summary>
	/// Start index for choosing which wheels may sink. It is redrawn whenever the sink state
	/// changes, so the sinking wheels are not always the same ones.
	/// </summary>
	protected int randomSinkOffset;
	/// <summary>
	/// Largest distance a wheel may move from its rest spot to follow the ground; the squared
	/// constant below must stay equal to this value squared (0.3 × 0.3 = 0.09).
	/// </summary>
	protected const float maxWheelOffset = 0.3f;
	protected const float maxWheelOffsetSqr = 0.09f;
	internal bool allWheelsInWater;
	private const float entranceTestSize = 1f;
	internal bool hasFortifiedModel;
	internal bool hasFortifiedBunkerModel;

	/// <summary>
	/// Every wheel-like contact in discovery order. Each wheel's wheelId is its index here and in
	/// serverWheelStates, and FillClone relies on that when it rebuilds the two filtered lists.
	/// </summary>
	protected List<ServerWheel> serverWheelSources = new List<ServerWheel>();
	/// <summary>
	/// Contacts used when not towed: every contact except the towing hook.
	/// </summary>
	protected List<ServerWheel> serverWheelsNormal = new List<ServerWheel>();
	/// <summary>
	/// Contacts used while towed: supports are left out, and the hook counts as a contact only when
	/// there is no towing rod.
	/// </summary>
	protected List<ServerWheel> serverWheelsTowed = new List<ServerWheel>();
	protected List<TerrainInteractionState> serverWheelStates = new List<TerrainInteractionState>();
	/// <summary>
	/// Mean rest position of the wheel bottoms in model space for each list, set by
	/// RecalculateServerWheelData; subtracting it, rotated, from the live wheel centre gives the
	/// body height.
	/// </summary>
	protected Vector3 averageNormalWheelBottomLocalPosition = Vector3.zero;
	protected Vector3 averageTowedWheelBottomLocalPosition = Vector3.zero;
	/// <summary>
	/// Lever length and lean limit in degrees of the body spring; ServerUpdateBody overwrites both
	/// from prototype feedback on every call.
	/// </summary>
	protected float SuspensionUpVector = 4f;
	protected float SuspensionAngleLimit = 3f;

	internal List<ServerTransform> turrets = new List<ServerTransform>();
	/// <summary>
	/// Indexed by the weapon number parsed from gun_XX names; a container is empty when a weapon
	/// has no part of that kind.
	/// </summary>
	private List<PartContainer<ServerTransform>> weaponBases = new List<PartContainer<ServerTransform>>();
	private List<PartContainer<WeaponBarrel>> weaponBarrels = new List<PartContainer<WeaponBarrel>>();
	private List<PartContainer<ServerTransform>> weaponMuzzles = new List<PartContainer<ServerTransform>>();

	/// <summary>
	/// Last deploy flag applied to the barrels; ServerUpdateDeploy compares it with the unit state
	/// so that it acts only on a change.
	/// </summary>
	protected bool deployed = true;
	/// <summary>
	/// Count of wheels in each wheel sink state for the current update, indexed by the state's
	/// integer value.
	/// </summary>
	protected int[] sunkWheels = new int[3];

	/// <summary>
	/// With the default lever 4 and limit 3 degrees this is 3 × 0.01745 × 4 ≈ 0.21, the largest
	/// sway offset ServerUpdateBody allows; atan(0.21 / 4) keeps the lean at about 3 degrees.
	/// </summary>
	protected float SuspensionMagnitudeLimit { get { return SuspensionAngleLimit * Mathf.Deg2Rad * SuspensionUpVector; } }

	protected float SuspensionMagnitudeLimitSqr { get { return SuspensionMagnitudeLimit * SuspensionMagnitudeLimit; } }

	/// <summary>
	/// Towed units attach to the coupling when the model has one; otherwise the vehicle's own hook
	/// serves both roles.
	/// </summary>
	internal ServerTransform masterTowingHook { get { return masterCoupling ?? towingHook; } }

	internal ServerTransform slaveTowingHook { get { return towingHook; } }

	/// <summary>
	/// Must run after CloneTransformIfNeeded has filled serverWheelSources and the weapon lists. It
	/// builds the towed and normal wheel lists, sorts them by angle around the body, and averages
	/// their rest bottoms. It also orders each weapon's parts, so part indices follow the part
	/// comparison rather than hierarchy order.
	/// </summary>
	protected virtual void InitModelVehicleSpecific()
	{
		for (int i = 0, count = serverWheelSources.Count; i < count; i++)
		{
			ServerWheel wheel = serverWheelSources[i];
			if (wheel.type == ServerWheel.WheelType.TowingHook)
			{
				if (towingRod == null)
				{
					serverWheelsTowed.Add(wheel);
				}
			}
			else if (wheel.type != ServerWheel.WheelType.Support)
			{
				serverWheelsTowed.Add(wheel);
			}
		}
		for (int i = 0, count = serverWheelSources.Count; i < count; i++)
		{
			ServerWheel wheel = serverWheelSources[i];
			if (wheel.type == ServerWheel.WheelType.Support)
			{
				serverWheelsNormal.Add(wheel);
			}
			else if (wheel.type != ServerWheel.WheelType.TowingHook)
			{
				serverWheelsNormal.Add(wheel);
			}
		}
		if (body == null)
		{
			Debug.LogError("Vehicle Model " + prototype.feedback.model.name + " has no body point!");
		}
		// Angle order lets the consecutive cross products in the tilt normal add up instead of
		// cancelling.
		serverWheelsNormal.Sort(new ServerWheelComparer(body.position));
		serverWheelsTowed.Sort(new ServerWheelComparer(body.position));
		RecalculateServerWheelData(serverWheelsNormal, ref averageNormalWheelBottomLocalPosition);
		RecalculateServerWheelData(serverWheelsTowed, ref averageTowedWheelBottomLocalPosition);
		// Barrels sort by transform name, so the barrelIdx used in OnWeaponShoot follows name
		// order.
		foreach (PartContainer<ServerTransform> container in weaponBases)
		{
			container.SortParts();
		}
		foreach (PartContainer<WeaponBarrel> container in weaponBarrels)
		{
			container.SortParts();
		}
		foreach (PartContainer<ServerTransform> container in weaponMuzzles)
		{
			container.SortParts();
		}
		bodyPosition = (Vec2)body.position;
	}

	/// <summary>
	/// Creates one terrain interaction state per source wheel, so wheelId also indexes the states;
	/// it is called from FillClone, and ServerStart later hands each state the unit.
	/// </summary>
	private void InitVehicleRuntimeModel()
	{
		bodyPosition = (Vec2)body.position;
		for (int i = 0, count = serverWheelSources.Count; i < count; i++)
		{
			serverWheelStates.Add(new TerrainInteractionState());
		}
	}

	/// <summary>
	/// Averages the rest bottoms separately for front wheels and for the other wheels, then takes
	/// the mean of the two groups, so a side with fewer wheels still weighs half. A bottom is the
	/// local position minus the radius, plus the rod's offset for rod-mounted wheels. Example: two
	/// front bottoms averaging z = 2 and four rear averaging z = -1 give z = 0.5.
	/// </summary>
	protected virtual void RecalculateServerWheelData(List<ServerWheel> serverWheels, ref Vector3 averageWheelBottomLocalPosition)
	{
		Vector3 frontSum = Vector3.zero;
		Vector3 rearSum = Vector3.zero;
		int frontCount = 0;
		for (int i = 0; i < serverWheels.Count; i++)
		{
			ServerWheel wheel = serverWheels[i];
			if (wheel.type == ServerWheel.WheelType.FrontWheel)
			{
				if (wheel.isParentedToTowingRod)
				{
					frontSum += wheel.parentDefaultLocalPosition + wheel.defaultLocalPosition - Vector3.up * wheel.radius;
				}
				else
				{
					frontSum += wheel.defaultLocalPosition - Vector3.up * wheel.radius;
				}
				frontCount++;
			}
			else if (wheel.isParentedToTowingRod)
			{
				rearSum += wheel.parentDefaultLocalPosition + wheel.defaultLocalPosition - Vector3.up * wheel.radius;
			}
			else
			{
				rearSum += wheel.defaultLocalPosition - Vector3.up * wheel.radius;
			}
		}
		// Both divisions run before the branch; when a group is empty its sum is divided by zero,
		// and the branch below then uses only the non-empty group.
		frontSum /= frontCount;
		rearSum /= serverWheels.Count - frontCount;
		if (frontCount == 0)
		{
			averageWheelBottomLocalPosition = rearSum;
		}
		else if (frontCount == serverWheels.Count)
		{
			averageWheelBottomLocalPosition = frontSum;
		}
		else
		{
			averageWheelBottomLocalPosition = (rearSum + frontSum) / 2f;
		}
	}

	/// <summary>
	/// Clones the skeleton first so that pairs maps each source transform to its copy, which
	/// FillClone needs to remap every reference.
	/// </summary>
	internal override ServerModel Clone()
	{
		VehicleServerModel clone = new VehicleServerModel();
		Dictionary<ServerTransform, ServerTransform> pairs = new Dictionary<ServerTransform, ServerTransform>();
		clone.serverSkeleton = CloneServerSkeleton(ref pairs);
		FillClone(clone, pairs);
		return clone;
	}

	/// <summary>
	/// Points every part reference at its counterpart from pairs, so the clone drives its own
	/// skeleton. Scalar state is copied, and prototype, unit and hitProxy are assigned directly. It
	/// ends by creating the runtime wheel states, so serverWheelSources must be filled before that
	/// call.
	/// </summary>
	protected void FillClone(VehicleServerModel serverModelClone, Dictionary<ServerTransform, ServerTransform> pairs)
	{
		serverModelClone.prototype = prototype;
		serverModelClone.unit = unit;
		serverModelClone.hitProxy = hitProxy;
		serverModelClone.bodyPosition = bodyPosition;
		serverModelClone.bodyVelocity = bodyVelocity;
		serverModelClone.hasHatch = hasHatch;
		serverModelClone.visibleDrivers = visibleDrivers;
		serverModelClone.visiblePassengers = visiblePassengers;
		serverModelClone.body = GetValueFromPairs(pairs, body);
		serverModelClone.towingHook = GetValueFromPairs(pairs, towingHook);
		serverModelClone.towingRod = GetValueFromPairs(pairs, towingRod);
		serverModelClone.towingRodVertical = GetValueFromPairs(pairs, towingRodVertical);
		serverModelClone.masterCoupling = GetValueFromPairs(pairs, masterCoupling);
		serverModelClone.satchelChargeModuleID = satchelChargeModuleID;
		for (int i = 0, count = serverWheelSources.Count; i < count; i++)
		{
			// The wheel's data is copied, then its transform is swapped for the counterpart in the
			// cloned skeleton.
			ServerWheel wheel = serverWheelSources[i].Clone();
			wheel.transform = GetValueFromPairs(pairs, serverWheelSources[i].transform);
			serverModelClone.serverWheelSources.Add(wheel);
		}
		for (int i = 0, count = serverWheelsNormal.Count; i < count; i++)
		{
			// Looks each wheel up by wheelId, which equals its index in serverWheelSources, so the
			// filtered lists keep their sorted order and share objects with the clone's sources.
			serverModelClone.serverWheelsNormal.Add(serverModelClone.serverWheelSources[serverWheelsNormal[i].wheelId]);
		}
		for (int i = 0, count = serverWheelsTowed.Count; i < count; i++)
		{
			serverModelClone.serverWheelsTowed.Add(serverModelClone.serverWheelSources[serverWheelsTowed[i].wheelId]);
		}
		serverModelClone.averageNormalWheelBottomLocalPosition = averageNormalWheelBottomLocalPosition;
		serverModelClone.averageTowedWheelBottomLocalPosition = averageTowedWheelBottomLocalPosition;
		for (int i = 0, count = weaponBarrels.Count; i < count; i++)
		{
			// Each barrel is cloned, then given the skeleton counterpart of its transform, since
			// WeaponBarrel.Clone leaves transform unset.
			PartContainer<WeaponBarrel> barrels = weaponBarrels[i].Clone();
			for (int j = 0; j < barrels.parts.Count; j++)
			{
				barrels.parts[j].transform = GetValueFromPairs(pairs, weaponBarrels[i].parts[j].transform);
			}
			serverModelClone.weaponBarrels.Add(barrels);
		}
		for (int i = 0, count = weaponMuzzles.Count; i < count; i++)
		{
			PartContainer<ServerTransform> muzzles = weaponMuzzles[i].Clone();
			for (int j = 0; j < muzzles.parts.Count; j++)
			{
				muzzles.parts[j] = GetValueFromPairs(pairs, weaponMuzzles[i].parts[j]);
			}
			serverModelClone.weaponMuzzles.Add(muzzles);
		}
		for (int i = 0, count = weaponBases.Count; i < count; i++)
		{
			PartContainer<ServerTransform> bases = weaponBases[i].Clone();
			for (int j = 0; j < bases.parts.Count; j++)
			{
				bases.parts[j] = GetValueFromPairs(pairs, weaponBases[i].parts[j]);
			}
			serverModelClone.weaponBases.Add(bases);
		}
		for (int i = 0, count = turrets.Count; i < count; i++)
		{
			// Null slots are kept so turret indices stay aligned with gunner indices.
			if (turrets[i] != null)
			{
				serverModelClone.turrets.Add(GetValueFromPairs(pairs, turrets[i]));
			}
			else
			{
				serverModelClone.turrets.Add(null);
			}
		}
		for (int i = 0, count = engineerTransforms.Count; i < count; i++)
		{
			ServerTransform engineerTransform = GetValueFromPairs(pairs, engineerTransforms[i]);
			serverModelClone.engineerTransforms.Add(engineerTransform);
		}
		for (int i = 0, count = cargoPoints.Count; i < count; i++)
		{
			ServerTransform cargoPoint = GetValueFromPairs(pairs, cargoPoints[i]);
			serverModelClone.cargoPoints.Add(cargoPoint);
		}
		for (int i = 0, count = passengerPoints.Count; i < count; i++)
		{
			ServerTransform passengerPoint = GetValueFromPairs(pairs, passengerPoints[i]);
			serverModelClone.passengerPoints.Add(passengerPoint);
		}
		if (deployPoint != null)
		{
			serverModelClone.deployPoint = GetValueFromPairs(pairs, deployPoint);
		}
		if (ramp != null)
		{
			serverModelClone.ramp = new Ramp();
			serverModelClone.ramp.ramp = GetValueFromPairs(pairs, ramp.ramp);
			serverModelClone.ramp.extend = GetValueFromPairs(pairs, ramp.extend);
			if (ramp.leftGate != null)
			{
				serverModelClone.ramp.leftGate = GetValueFromPairs(pairs, ramp.leftGate);
				// Stores the gate's local rotation at clone time as the gate's reference axis.
				serverModelClone.ramp.leftGateAxis = ramp.leftGate.localRotation;
			}
			if (ramp.rightGate != null)
			{
				serverModelClone.ramp.rightGate = GetValueFromPairs(pairs, ramp.rightGate);
				serverModelClone.ramp.rightGateAxis = ramp.rightGate.localRotation;
			}
			for (int i = 0, count = ramp.contacts.Count; i < count; i++)
			{
				ServerTransform contact = GetValueFromPairs(pairs, ramp.contacts[i]);
				serverModelClone.ramp.contacts.Add(contact);
			}
		}
		for (int i = 0, count = entrances.Count; i < count; i++)
		{
			serverModelClone.entrances.Add(GetValueFromPairs(pairs, entrances[i]));
		}
		for (int i = 0, count = platformGridPoints.Count; i < count; i++)
		{
			PlatformPoint point = new PlatformPoint();
			point.openPoint = GetValueFromPairs(pairs, platformGridPoints[i].openPoint);
			point.closedPoint = GetValueFromPairs(pairs, platformGridPoints[i].closedPoint);
			serverModelClone.platformGridPoints.Add(point);
		}
		for (int i = 0, count = gunners.Count; i < count; i++)
		{
			// Null gunner slots are carried over so gunner indices stay the same for
			// UpdateStoredUnits.
			GunnerPos gunner = null;
			if (gunners[i] != null)
			{
				gunner = gunners[i].Clone();
				gunner.transform = GetValueFromPairs(pairs, gunners[i].transform);
			}
			serverModelClone.gunners.Add(gunner);
		}
		for (int i = 0, count = modulePoints.Count; i < count; i++)
		{
			serverModelClone.modulePoints.Add(GetValueFromPairs(pairs, modulePoints[i]));
		}
		serverModelClone.landingStart = GetValueFromPairs(pairs, landingStart);
		serverModelClone.landingEnd = GetValueFromPairs(pairs, landingEnd);
		serverModelClone.hasFortifiedModel = hasFortifiedModel;
		serverModelClone.hasFortifiedBunkerModel = hasFortifiedBunkerModel;
		serverModelClone.InitVehicleRuntimeModel();
	}

	/// <summary>
	/// Acts only for a rod-equipped vehicle that has no master. It straightens the rod and marks
	/// the stored hook position stale, so the next untowed update samples the ground again.
	/// </summary>
	internal void ResetTowingHookPosition()
	{
		if (towingHook != null && towingRod != null && !unit.HasMasterUnit())
		{
			towingRod.localRotation = Quaternion.identity;
			towingHookPositionValid = false;
			if (towingRodVertical != null)
			{
				towingRodVertical.localRotation = Quaternion.identity;
			}
		}
	}

	/// <summary>
	/// Per-update placement. Without wheels, without a driver, or when dead, the unit just snaps to
	/// the terrain and tilts to its normal. Otherwise the method handles sink sliding and towing
	/// geometry and samples terrain or water under each wheel of the active list. It then derives
	/// tilt from the wheel ground points and height from their centre, settles the wheel
	/// transforms, updates the sink state and finally runs the body spring.
	/// </summary>
	internal virtual void ServerUpdatePositionAndTilt(bool dead)
	{
		if (serverWheelSources.Count == 0 || unit.currentDriver == null || dead)
		{
			unit.ServerPosition = AlignToGroundWithNoise(unit.ServerPosition);
			Vector3 groundNormal = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal((Vec2)unit.ServerPosition);
			unit.ServerTilt = Quaternion.FromToRotation(Vector3.up, groundNormal);
			serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
			ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriod, unit.prototype.feedback.suspensionDampingFactor, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
			return;
		}
		ServerUpdateSlide();
		for (int i = 0; i < serverWheelStates.Count; i++)
		{
			if (!serverWheelStates[i].Updated)
			{
				serverWheelStates[i].Reset();
			}
			serverWheelStates[i].PrepareUpdate();
		}
		Vector3 frontSum = Vector3.zero;
		Vector3 rearSum = Vector3.zero;
		Vector3 up = Vector3.up;
		int frontCount = 0;
		List<ServerWheel> wheels = serverWheelsNormal;
		Vector3 averageWheelBottom = averageNormalWheelBottomLocalPosition;
		// Towed means this model has a hook and the unit has a master; the towed wheel list and
		// its rest average are then used instead of the normal ones.
		bool isTowed = towingHook != null && unit.HasMasterUnit();
		if (isTowed)
		{
			VehicleServerModel master = unit.state.masterUnit.serverModel as VehicleServerModel;
			Vector3 hookTarget = towingHookPosition;
			if (master != null)
			{
				// The target is the master's coupling or hook, raised by towingHookLift.
				hookTarget = master.masterTowingHook.position + unit.prototype.feedback.towingHookLift * Vector3.up;
			}
			// When actively towed or rod-equipped, the hook goes to the target; otherwise it keeps
			// its horizontal spot and only takes the target's height.
			if (unit.IsActivelyTowed() || towingRod != null)
			{
				towingHookPosition = hookTarget;
			}
			else
			{
				towingHookPosition = towingHook.position;
				towingHookPosition.y = hookTarget.y;
			}
			// Without a rod the hook transform is itself the towing-hook wheel, so moving it sets
			// that wheel's ground point; with a rod the stored position is marked stale, so it is
			// re-sampled once towing ends.
			if (towingRod == null)
			{
				towingHook.position = towingHookPosition;
			}
			else
			{
				towingHookPositionValid = false;
			}
			wheels = serverWheelsTowed;
			averageWheelBottom = averageTowedWheelBottomLocalPosition;
		}
		else if (towingRod != null)
		{
			// Horizontal drift beyond 0.05 squared distance (about 0.22) from the stored spot
			// triggers a new ground sample; smaller moves keep the stored height.
			Vec2 currentHookPosition = (Vec2)towingHook.position;
			Vec2 storedHookPosition = (Vec2)towingHookPosition;
			if ((currentHookPosition - storedHookPosition).sqrMagnitude > 0.05f)
			{
				towingHookPositionValid = false;
			}
			if (!towingHookPositionValid)
			{
				towingHookPosition = AlignToGroundWithNoise(towingHook.position);
			}
			towingHookPositionValid = true;
		}
		int wheelCount = wheels.Count;
		if (unit.currentDriver != null && !isTowed)
		{
			// Moves 0.05 per update toward 0.5 while the driver is moving, so from rest it reaches
			// full lift after 10 updates, and it falls back the same way after stopping.
			supportLift = Mathf.MoveTowards(supportLift, unit.currentDriver.syncState.isMoving ? 0.5f : 0f, 0.05f);
		}
		else
		{
			supportLift = 0f;
		}
		Angle rodAngle = Angle.FromDegrees(0f);
		if (towingRod != null)
		{
			// Height and horizontal length are measured from the vertical rod piece when there is
			// one, otherwise from the rod pivot; pitch is their atan2, so a hook 0.5 higher over a
			// length of 2 gives about 14 degrees.
			float heightDifference = towingRodVertical == null ? towingHookPosition.y - towingRod.position.y : towingHookPosition.y - towingRodVertical.position.y;
			Vec2 rodDirection = (Vec2)towingHookPosition - (Vec2)towingRod.position;
			float rodLength = towingRodVertical == null ? rodDirection.magnitude : ((Vec2)towingHookPosition - (Vec2)towingRodVertical.position).magnitude;
			rodDirection.Normalize();
			float rodPitch;
			// PassiveReverse rods point backward, so the reference direction and the sign of the
			// pitch are flipped.
			if (unit.prototype.towingMode == TowingMode.PassiveReverse)
			{
				rodPitch = Mathf.Atan2(-heightDifference, rodLength);
				rodAngle = Angle.AngleBetween(rodDirection, Vec2.back);
			}
			else
			{
				rodPitch = Mathf.Atan2(heightDifference, rodLength);
				rodAngle = Angle.AngleBetween(rodDirection, Vec2.forward);
			}
			Vec2 vehicleDirection = unit.prototype.towingMode == TowingMode.PassiveReverse ? Vec2.Rotate(Vec2.back, unit.ServerYaw.degrees) : Vec2.Rotate(Vec2.forward, unit.ServerYaw.degrees);
			Angle rodYaw = Angle.AngleBetween(rodDirection, vehicleDirection);
			// Yaw relative to the vehicle heading is limited to ±50 degrees. With a vertical
			// piece, yaw and pitch are split across the two transforms; otherwise both go on the
			// rod.
			if (towingRodVertical == null)
			{
				towingRod.localRotation = Quaternion.AngleAxis(Mathf.Clamp(rodYaw.degrees, -50f, 50f), Vector3.up) * Quaternion.AngleAxis(rodPitch * Mathf.Rad2Deg, Vector3.left);
			}
			else
			{
				towingRod.localRotation = Quaternion.AngleAxis(Mathf.Clamp(rodYaw.degrees, -50f, 50f), Vector3.up);
				towingRodVertical.localRotation = Quaternion.AngleAxis(rodPitch * Mathf.Rad2Deg, Vector3.left);
			}
		}
		bool anyWheelSunk = false;
		for (int i = 0; i < sunkWheels.Length; i++)
		{
			sunkWheels[i] = 0;
		}
		// RoundToInt rounds halves to even: 3 wheels give 2, 4 give 2, 5 give 2, 6 give 3.
		int halfWheelCount = Mathf.RoundToInt(0.5f * wheelCount);
		// While sinking, at most half the wheels may be allowed to sink. The first loop subtracts
		// wheels already allowed that stand on sinkable ground and are not yet sunk. The second
		// loop starts at randomSinkOffset, wraps around, and allows more wheels until the quota is
		// used. Example: with 6 wheels the quota is 3; if one is already allowed, the next two
		// sinkable wheels from the offset are enabled.
		if (unit.state.sinkState != UnitState.SinkState.None)
		{
			int remainingSinkable = halfWheelCount;
			for (int i = 0; i < wheelCount && remainingSinkable > 0; i++)
			{
				TerrainInteractionState wheelState = serverWheelStates[wheels[i].wheelId];
				if (wheelState.AllowSink && wheelState.SurfaceSinkMode != UnitState.SinkState.None && !wheelState.Sunk)
				{
					remainingSinkable--;
				}
			}
			for (int i = 0; i < wheelCount && remainingSinkable > 0; i++)
			{
				int wheelIndex = (i + randomSinkOffset) % wheelCount;
				TerrainInteractionState wheelState = serverWheelStates[wheels[wheelIndex].wheelId];
				if (!wheelState.AllowSink && wheelState.SurfaceSinkMode != UnitState.SinkState.None)
				{
					remainingSinkable--;
					wheelState.AllowSink = true;
				}
			}
		}
		int sinkableWheelCount = 0;
		bool isCargo = unit.IsCargo();
		bool isAmphibious = Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Amphibious);
		// Starts true only for amphibious units; any of their wheels found above water clears it.
		allWheelsInWater = isAmphibious;
		// Only yaw is applied when predicting wheel spots, so the sample points do not depend on
		// the tilt being computed.
		Quaternion yawRotation = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up);
		for (int i = 0; i < wheelCount; i++)
		{
			ServerWheel wheel = wheels[i];
			float heightOffset = 0f;
			// A towed hook wheel rests where the hook was placed above and skips surface sampling.
			if (wheel.type == ServerWheel.WheelType.TowingHook && isTowed)
			{
				wheel.groundPosition = wheel.transform.position;
				rearSum += wheel.transform.position;
			}
			else
			{
				Vector3 wheelPosition = serverSkeleton.position + yawRotation * wheel.defaultLocalPosition;
				if (wheel.isParentedToTowingRod)
				{
					// Rod-mounted wheels add the rod's rest offset under the vehicle yaw and their
					// own offset under the rod yaw.
					wheelPosition = serverSkeleton.position + yawRotation * wheel.parentDefaultLocalPosition + Quaternion.AngleAxis(rodAngle.degrees, Vector3.up) * wheel.defaultLocalPosition;
				}
				Vector3 wheelBottom = wheelPosition - up * wheel.radius;
				TerrainInteractionState wheelState = serverWheelStates[wheel.wheelId];
				// Surface and sink tracking covers only real wheels. Cargo units reset their state
				// instead of sampling, and a surface change kicks the suspension awake.
				if (wheel.type != ServerWheel.WheelType.TowingHook)
				{
					if (isCargo)
					{
						wheelState.Reset();
					}
					else if (wheelState.UpdateSurface(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(wheelBottom, true)))
					{
						KickSuspension();
					}
					sunkWheels[(int)wheelState.SinkState]++;
					anyWheelSunk = anyWheelSunk || wheelState.Sunk;
					if (wheelState.SurfaceSinkMode != UnitState.SinkState.None)
					{
						sinkableWheelCount++;
					}
				}
				heightOffset += wheelState.Offset;
				wheel.groundPosition = AlignToGroundWithNoise(wheelBottom) + up * heightOffset;
				// A wheel whose ground lies below the water line floats: its ground point is
				// replaced by the water height at a draft-scaled spot, and the suspension is kept
				// awake.
				if (isAmphibious)
				{
					Vector3 waterPosition = AlignToWater(wheelBottom) + up * heightOffset + Vector3.up * prototype.feedback.draftOffset;
					wheel.isUnderWater = wheel.groundPosition.y < waterPosition.y;
					if (wheel.isUnderWater)
					{
						Vector3 draftBottom = serverSkeleton.position + yawRotation * Vector3.Scale(wheel.defaultLocalPosition, unit.prototype.feedback.draftWheelPositionScale) - up * wheel.radius;
						Vector3 draftPosition = AlignToWater(draftBottom) + up * heightOffset + Vector3.up * prototype.feedback.draftOffset;
						wheel.groundPosition = draftPosition;
						KickSuspension();
					}
					else
					{
						allWheelsInWater = false;
					}
				}
				// The wheel centre sits one radius above its ground point. Front and other wheels
				// are summed separately, giving the same half-and-half centre as in
				// RecalculateServerWheelData.
				wheel.transform.position = wheel.groundPosition + up * wheel.radius;
				if (wheel.type == ServerWheel.WheelType.FrontWheel)
				{
					frontSum += wheel.groundPosition;
					frontCount++;
				}
				else
				{
					rearSum += wheel.groundPosition;
				}
			}
		}
		// The highest state index reached by at least half the wheels wins. Example with 4 wheels
		// (half 2) and counts [0, 2, 2]: states 1 and 2 both qualify, and state 2 is kept.
		UnitState.SinkState newSinkState = UnitState.SinkState.None;
		for (int i = 1; i < sunkWheels.Length; i++)
		{
			if (sunkWheels[i] >= halfWheelCount)
			{
				newSinkState = (UnitState.SinkState)i;
			}
		}
		if (unit.state.sinkState != newSinkState)
		{
			randomSinkOffset = ServerRandom.Range(0, wheelCount);
		}
		// A unit that is not sinking yet but has half its wheels on sinkable ground gets a
		// warning.
		if (newSinkState == UnitState.SinkState.None && sinkableWheelCount >= halfWheelCount)
		{
			newSinkState = UnitState.SinkState.Warning;
		}
		unit.state.sinkState = newSinkState;
		// As in RecalculateServerWheelData, the average of an empty group is discarded by the
		// branch below.
		frontSum /= frontCount;
		rearSum /= wheelCount - frontCount;
		Vector3 wheelCentre = Vector3.zero;
		if (frontCount == 0)
		{
			wheelCentre = rearSum;
		}
		else if (frontCount == wheelCount)
		{
			wheelCentre = frontSum;
		}
		else
		{
			wheelCentre = (frontSum + rearSum) / 2f;
		}
		Vector3 normal = Vector3.zero;
		// Sums the cross products of consecutive ground points around the centre, wrapping to the
		// first point, like a polygon normal; the angle sort keeps the winding consistent. For
		// four wheels on flat ground all four products point the same way, and the normalised sum
		// is vertical.
		for (int i = 0; i < wheelCount; i++)
		{
			Vector3 current = wheels[i].groundPosition - wheelCentre;
			Vector3 next = wheels[(i + 1) % wheelCount].groundPosition - wheelCentre;
			normal += Vector3.Cross(current, next);
		}
		normal.Normalize();
		unit.ServerTilt = Quaternion.FromToRotation(Vector3.up, normal);
		Quaternion rotation = unit.ServerRotation;
		up = normal;
		// The second pass settles wheels against the skeleton's rotation, which is updated only
		// after this loop. Each wheel may follow the ground by at most maxWheelOffset, so a dip of
		// 0.5 is limited to 0.3.
		for (int i = 0; i < wheelCount; i++)
		{
			ServerWheel wheel = wheels[i];
			if (wheel.type == ServerWheel.WheelType.TowingHook)
			{
				continue;
			}
			Vector3 restBottom = serverSkeleton.position + serverSkeleton.rotation * wheel.defaultLocalPosition - up * wheel.radius;
			float stateOffset = serverWheelStates[wheel.wheelId].Offset;
			if (wheel.isParentedToTowingRod)
			{
				restBottom = wheel.transform.parent.position + wheel.transform.parent.rotation * wheel.defaultLocalPosition - up * wheel.radius;
			}
			// Floating wheels stay at rest height; the others follow the ground plus their state
			// offset.
			Vector3 targetBottom = wheel.isUnderWater ? restBottom : AlignToGroundWithNoise(restBottom) + up * stateOffset;
			Vector3 wheelOffset = targetBottom - restBottom;
			if (wheelOffset.sqrMagnitude > maxWheelOffsetSqr)
			{
				wheelOffset.Normalize();
				wheelOffset *= maxWheelOffset;
			}
			wheel.transform.position = restBottom + wheelOffset + up * wheel.radius;
		}
		// Places the model so its averaged rest wheel bottom lands on the live wheel centre; only
		// the height is taken, and the horizontal position is left to unit movement.
		Vector3 bodyOrigin = wheelCentre + rotation * (-1f * averageWheelBottom);
		unit.ServerPosition = new Vector3(unit.ServerPosition.x, bodyOrigin.y, unit.ServerPosition.z);
		serverSkeleton.SetPositionAndRotation(unit.ServerPosition, rotation);
		// A unit in the full Sink state dies once any wheel is sunk. Otherwise, for units that are
		// neither tow slaves nor trains, the body spring runs, using the water settings when every
		// wheel floats.
		if (unit.state.sinkState == UnitState.SinkState.Sink)
		{
			if (anyWheelSunk)
			{
				unit.SinkKill();
			}
		}
		else if (!unit.state.towSlave && unit.prototype.auxType != AuxiliaryType.Train)
		{
			if (allWheelsInWater)
			{
				ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriodInWater, unit.prototype.feedback.suspensionDampingFactorInWater, unit.prototype.feedback.suspensionLeverInWater, unit.prototype.feedback.suspensionAngleLimitInWater, unit.prototype.feedback.suspensionRotationScaleInWater);
			}
			else
			{
				ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriod, unit.prototype.feedback.suspensionDampingFactor, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
			}
		}
	}

	/// <summary>
	/// Trains take the height of their command spline centre, or plain terrain height without a
	/// spline. Carried units snap to the owner's cargo platform, and every other unit uses terrain
	/// height with noise. Terrain lookups use only the horizontal position of point.
	/// </summary>
	protected Vector3 AlignToGroundWithNoise(Vector3 point)
	{
		if (unit.IsTrain())
		{
			if (unit.currentCommand != null && unit.currentCommand.spline != null)
			{
				return new Vector3(point.x, unit.currentCommand.spline.center.y, point.z);
			}
			return TerrainManager.AlignToGround((Vec2)point, 0f);
		}
		if (unit.ownerUnit == null)
		{
			return TerrainManager.AlignToGroundWithNoise((Vec2)point, 0f);
		}
		unit.ownerUnit.cargoManager.AlignToPlatform(ref point);
		return point;
	}

	/// <summary>
	/// Ocean areas add waves scaled by waveEffectScale, other water is flat, and carried units use
	/// the owner's platform as they do for ground.
	/// </summary>
	protected Vector3 AlignToWater(Vector3 point)
	{
		if (unit.ownerUnit == null)
		{
			SurfaceTypes.TerrainType terrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetTerrainType(point);
			if (TerrainTypeHelper.IsOcean(terrainType))
			{
				return TerrainManager.AlignToWaterWithWaves((Vec2)point, unit.prototype.feedback.waveEffectScale, 0f);
			}
			return TerrainManager.AlignToWater((Vec2)point, 0f);
		}
		unit.ownerUnit.cargoManager.AlignToPlatform(ref point);
		return point;
	}

	/// <summary>
	/// Damped spring for the body sway, stepped by 0.05 per call. Stiffness is (2π/T)² and damping
	/// is factor × 4π/T, the usual 2ζω form; for T = 1 and factor 0.5 these are about 39.5 and 6.3.
	/// The unit's horizontal movement is subtracted from the offset and enters the damping as a
	/// velocity, so starting and stopping swing the body. A change in the unit's up vector, scaled
	/// by the lever, is added to the velocity as a kick.
	/// </summary>
	internal void ServerUpdateBody(float suspensionOscillationPeriod, float suspensionDampingFactor, float suspensionLever, float suspensionAngleLimit, float suspensionRotationScale)
	{
		SuspensionUpVector = suspensionLever;
		SuspensionAngleLimit = suspensionAngleLimit;
		Vec2 movement = (Vec2)(unit.state.serverState.position - unit.state.lastServerState.position);
		Vec2 tiltChange = (Vec2)(unit.state.serverState.tilt * Vector3.up * SuspensionUpVector - unit.state.lastServerState.tilt * Vector3.up * SuspensionUpVector);
		bodyVelocity += tiltChange / 0.05f;
		float stiffness = 2f * Mathf.PI / suspensionOscillationPeriod;
		stiffness *= stiffness;
		float damping = suspensionDampingFactor * (4f * Mathf.PI / suspensionOscillationPeriod);
		Vec2 acceleration = -damping * (bodyVelocity - movement / 0.05f) - stiffness * bodyPosition;
		bodyPosition += (bodyVelocity + 0.5f * acceleration * 0.05f) * 0.05f - movement;
		bodyVelocity += acceleration * 0.05f;
		// Clamped by scaling, so the direction is kept: with a limit of 0.21, an offset of length
		// 0.42 is halved.
		if (bodyPosition.sqrMagnitude > SuspensionMagnitudeLimitSqr)
		{
			bodyPosition *= SuspensionMagnitudeLimit / bodyPosition.magnitude;
		}
		// Leans the body toward the offset vector, scaled by suspensionRotationScale, where values
		// above 1 extrapolate. The lean is applied over the body's world rotation after its local
		// rotation is reset, so the previous lean is discarded rather than accumulated.
		Quaternion bodyRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(bodyPosition.x, SuspensionUpVector, bodyPosition.z));
		bodyRotation = Quaternion.LerpUnclamped(Quaternion.identity, bodyRotation, suspensionRotationScale);
		body.localRotation = Quaternion.identity;
		body.rotation = bodyRotation * body.rotation;
	}

	/// <summary>
	/// Same spring as ServerUpdateBody, but with separate period and damping for the sideways (x)
	/// and forward (z) axes of the unit's heading. Position, velocity and movement are projected
	/// into that frame, stepped, then rotated back by the yaw before clamping.
	/// </summary>
	internal void ServerUpdateBody2D(Vec2 suspensionOscillationPeriod, Vec2 suspensionDampingFactor, float suspensionLever, float suspensionAngleLimit, float suspensionRotationScale)
	{
		SuspensionUpVector = suspensionLever;
		SuspensionAngleLimit = suspensionAngleLimit;
		Vec2 movement = (Vec2)(unit.state.serverState.position - unit.state.lastServerState.position);
		Vec2 tiltChange = (Vec2)(unit.state.serverState.tilt * Vector3.up * SuspensionUpVector - unit.state.lastServerState.tilt * Vector3.up * SuspensionUpVector);
		bodyVelocity += tiltChange / 0.05f;
		Vec2 stiffness = new Vec2(2f * Mathf.PI / suspensionOscillationPeriod.x, 2f * Mathf.PI / suspensionOscillationPeriod.z);
		stiffness = new Vec2(Utils.Sqr(stiffness.x), Utils.Sqr(stiffness.z));
		Vec2 damping = new Vec2(suspensionDampingFactor.x * (4f * Mathf.PI / suspensionOscillationPeriod.x), suspensionDampingFactor.z * (4f * Mathf.PI / suspensionOscillationPeriod.z));
		Vec2 forward = unit.ServerYaw.ToDir();
		Vec2 side = Vec2.Perpendicular(forward, -1f);
		Vec2 localPosition = new Vec2(Vec2.Dot(bodyPosition, side), Vec2.Dot(bodyPosition, forward));
		Vec2 localVelocity = new Vec2(Vec2.Dot(bodyVelocity, side), Vec2.Dot(bodyVelocity, forward));
		Vec2 localMovement = new Vec2(Vec2.Dot(movement, side), Vec2.Dot(movement, forward));
		Vec2 acceleration = new Vec2(-damping.x * (localVelocity.x - localMovement.x / 0.05f) - stiffness.x * localPosition.x, -damping.z * (localVelocity.z - localMovement.z / 0.05f) - stiffness.z * localPosition.z);
		localPosition += (localVelocity + 0.5f * acceleration * 0.05f) * 0.05f - localMovement;
		localVelocity += acceleration * 0.05f;
		bodyPosition = Vec2.Rotate(localPosition, unit.ServerYaw.degrees);
		bodyVelocity = Vec2.Rotate(localVelocity, unit.ServerYaw.degrees);
		if (bodyPosition.sqrMagnitude > SuspensionMagnitudeLimitSqr)
		{
			bodyPosition *= SuspensionMagnitudeLimit / bodyPosition.magnitude;
		}
		Quaternion bodyRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(bodyPosition.x, SuspensionUpVector, bodyPosition.z));
		bodyRotation = Quaternion.LerpUnclamped(Quaternion.identity, bodyRotation, suspensionRotationScale);
		body.localRotation = Quaternion.identity;
		body.rotation = bodyRotation * body.rotation;
	}

	/// <summary>
	/// Dead units keep their barrel offsets. On a deploy change, every barrel of weapon i gets an
	/// offset modifier of 0 when deployed, otherwise that gunner's transportBarrelOffset.
	/// WeaponBarrel.Update then moves toward it by 0.05 per update, so a change of 0.4 takes 8
	/// updates.
	/// </summary>
	private void ServerUpdateDeploy()
	{
		if (unit.isDead)
		{
			return;
		}
		if (deployed != unit.state.deployed)
		{
			deployed = unit.state.deployed;
			for (int i = 0, count = weaponBarrels.Count; i < count; i++)
			{
				float offsetModifier = deployed ? 0f : unit.GetGunner(i).gunnerInfo.transportBarrelOffset;
				for (int j = 0, barrelCount = weaponBarrels[i].parts.Count; j < barrelCount; j++)
				{
					weaponBarrels[i].parts[j].offsetModifier = offsetModifier;
				}
			}
		}
	}

	/// <summary>
	/// While sinking, moves the unit along the direction from the centre of the solid wheels to the
	/// weighted centre of the sinking wheels. Each sinking wheel is weighted by its absolute
	/// offset. The step length is the negated SinkSpeed of the last sinking wheel seen.
	/// </summary>
	protected void ServerUpdateSlide()
	{
		if (unit.IsSinking())
		{
			float sinkWeight = 0f;
			float solidCount = 0f;
			Vec2 sinkCentre = Vec2.zero;
			Vec2 solidCentre = Vec2.zero;
			float slideSpeed = 0f;
			for (int i = 0; i < serverWheelStates.Count; i++)
			{
				if (serverWheelStates[i].Updated)
				{
					if (serverWheelStates[i].SurfaceSinkMode == UnitState.SinkState.Sink)
					{
						float weight = Mathf.Abs(serverWheelStates[i].Offset);
						sinkWeight += weight;
						sinkCentre += (Vec2)serverWheelSources[i].transform.position * weight;
						slideSpeed = -serverWheelStates[i].SinkSpeed;
					}
					else
					{
						solidCount++;
						solidCentre += (Vec2)serverWheelSources[i].transform.position;
					}
				}
			}
			Vec2 slideDirection = sinkCentre / sinkWeight - solidCentre / solidCount;
			slideDirection.Normalize();
			unit.ServerPosition += (Vector3)(slideDirection * slideSpeed);
		}
	}

	/// <summary>
	/// Runs the base update first, then restarts the calm window on any movement or turn. It places
	/// the unit by kind: warships on every update, modules on their attach point, and other
	/// vehicles that are not functionally dead only inside the calm window, unless they are carried
	/// or watercraft. It then drives weapons, barrels, crew seats and entrances.
	/// </summary>
	internal override void ServerUpdate()
	{
		UnitState.SinkState previousSinkState = unit.state.sinkState;
		base.ServerUpdate();
		float time = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
		Vector3 movement = unit.state.serverState.position - unit.state.lastServerState.position;
		float yawChange = unit.state.serverState.yaw.degrees - unit.state.lastServerState.yaw.degrees;
		if (movement.sqrMagnitude > Mathf.Epsilon || Mathf.Abs(yawChange) > Mathf.Epsilon)
		{
			suspensionLastContactTime = time;
		}
		if (unit.IsWarship())
		{
			ServerUpdatePositionAndTilt(false);
		}
		else if (unit.IsModule())
		{
			if (moduleAttachPoint == null)
			{
				serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
			}
			else
			{
				serverSkeleton.SetPositionAndRotation(moduleAttachPoint.position, moduleAttachPoint.rotation);
			}
		}
		else if (!unit.IsFunctionallyDead())
		{
			// After suspensionCalmTime without movement or a kick, an uncarried land vehicle is no
			// longer repositioned until something wakes it.
			if (time < suspensionLastContactTime + suspensionCalmTime || unit.HasOwner() || unit.IsWatercraft())
			{
				ServerUpdatePositionAndTilt(unit.IsFunctionallyDead());
			}
		}
		if (!unit.IsStructurallyDead())
		{
			for (int i = 0, count = unit.GetGunnerCount(); i < count; i++)
			{
				// Index bounds are checked because the gunner count can exceed the parsed turret
				// and base lists; null turret slots left by name padding are skipped.
				if (i < turrets.Count && turrets[i])
				{
					turrets[i].localRotation = Quaternion.AngleAxis(unit.GetGunner(i).GetTurretDir().degrees, Vector3.up);
				}
				if (i < weaponBases.Count && weaponBases[i].parts.Count > 0)
				{
					for (int j = 0, partCount = weaponBases[i].parts.Count; j < partCount; j++)
					{
						if (weaponBases[i].parts[j])
						{
							weaponBases[i].parts[j].localRotation = Quaternion.AngleAxis(unit.GetGunner(i).GetWeaponElevation().degrees, Vector3.left);
						}
					}
				}
			}
		}
		ServerUpdateDeploy();
		for (int i = 0, count = weaponBarrels.Count; i < count; i++)
		{
			for (int j = 0, barrelCount = weaponBarrels[i].parts.Count; j < barrelCount; j++)
			{
				if (weaponBarrels[i].parts[j].transform)
				{
					weaponBarrels[i].parts[j].Update();
				}
			}
		}
		// Seat indices are reassigned only when the crew count changes.
		bool crewChanged = storedUnitCount != unit.crewManager.units.Count;
		if (crewChanged)
		{
			UpdateStoredUnits();
			storedUnitCount = unit.crewManager.units.Count;
		}
		UpdateEntrances();
		// Raises the tutorial bogged event only on the transition into Immerse, using the sink
		// state captured before base.ServerUpdate.
		if (previousSinkState != unit.state.sinkState && unit.state.sinkState == UnitState.SinkState.Immerse && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.UnitBogged))
		{
			MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.UnitBogged, unit);
		}
	}

	internal override void OnTeleport()
	{
		base.OnTeleport();
		KickSuspension();
	}

	/// <summary>
	/// Restarts the calm window so ServerUpdate keeps placing the unit; deployed heavy guns and
	/// sandbag installations are never woken this way.
	/// </summary>
	internal override void KickSuspension()
	{
		if (Utils.HasFlag(prototype.auxType, AuxiliaryType.DeployedHeavyGun) || prototype.subtype == Subtype.SandbagInstallation)
		{
			return;
		}
		suspensionLastContactTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
	}

	/// <summary>
	/// Returns false with the skeleton pose when the weapon, the muzzle index or the muzzle
	/// transform is missing, so callers still get a shot origin.
	/// </summary>
	internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
	{
		if (weaponId >= weaponMuzzles.Count || idx >= weaponMuzzles[weaponId].parts.Count || weaponMuzzles[weaponId].parts[idx] == null)
		{
			weaponPosition = serverSkeleton.position;
			weaponRotation = serverSkeleton.rotation;
			return false;
		}
		ServerTransform muzzle = weaponMuzzles[weaponId].parts[idx];
		weaponPosition = muzzle.position;
		weaponRotation = muzzle.rotation;
		return true;
	}

	/// <summary>
	/// An unknown weapon counts as one muzzle, and GetWeaponTransform answers for that muzzle with
	/// the skeleton pose.
	/// </summary>
	internal override int GetWeaponMuzzleCount(int weaponId)
	{
		if (weaponId >= weaponMuzzles.Count)
		{
			Debug.LogError("Unit " + unit.name + " has no muzzles for weapon " + weaponId);
			return 1;
		}
		return weaponMuzzles[weaponId].parts.Count;
	}

	/// <summary>
	/// Returns null after logging for an unknown weapon; otherwise it returns the model's own
	/// container, which the caller shares.
	/// </summary>
	internal VehicleServerModel.PartContainer<ServerTransform> GetWeaponMuzzle(int weaponId)
	{
		if (weaponId >= weaponMuzzles.Count)
		{
			Debug.LogError("Unit " + unit.name + " has no muzzles for weapon " + weaponId);
			return null;
		}
		return weaponMuzzles[weaponId];
	}

	/// <summary>
	/// The impulse grows with damage relative to full HP: a hit for 25% of HP along a unit
	/// direction gives 3 × 0.25 = 0.75 before the prototype's impact scale.
	/// </summary>
	internal override void OnImpact(Vector3 impactDir, float damage)
	{
		base.OnImpact(impactDir, damage);
		AddImpulse(impactDir * 3f * (damage / unit.GetFullHP()), ImpulseReason.Impact);
	}

	/// <summary>
	/// Recoil needs a valid weapon and barrel index. Weapons with simultaneous barrels kick all
	/// their barrels, others only the firing one; the body is then pushed along the firing barrel's
	/// backward direction.
	/// </summary>
	internal override void OnWeaponShoot(int weaponIdx, int barrelIdx)
	{
		base.OnWeaponShoot(weaponIdx, barrelIdx);
		if (weaponIdx >= 0 && weaponIdx < weaponBarrels.Count && barrelIdx >= 0 && barrelIdx < weaponBarrels[weaponIdx].parts.Count)
		{
			GunnerProperties gunnerInfo = unit.GetGunner(weaponIdx).gunnerInfo;
			if (gunnerInfo.simultaneousBarrels)
			{
				for (int i = 0, count = weaponBarrels[weaponIdx].parts.Count; i < count; i++)
				{
					weaponBarrels[weaponIdx].parts[i].AddImpulse(gunnerInfo.recoilImpulse);
				}
			}
			else
			{
				weaponBarrels[weaponIdx].parts[barrelIdx].AddImpulse(gunnerInfo.recoilImpulse);
			}
			if (weaponBarrels[weaponIdx].parts[barrelIdx].transform)
			{
				AddImpulse(weaponBarrels[weaponIdx].parts[barrelIdx].transform.rotation * Vector3.back * gunnerInfo.recoilSuspensionImpulse, ImpulseReason.WeaponShot);
			}
		}
	}

	/// <summary>
	/// Scales the impulse by the prototype setting for its reason and forwards the scaled impulse
	/// to a carrying ground vehicle or watercraft, which scales it again by its own settings. It
	/// then adds the horizontal part to the body spring velocity and wakes the suspension.
	/// </summary>
	internal void AddImpulse(Vector3 impulse, VehicleServerModel.ImpulseReason reason)
	{
		float scale = reason == ImpulseReason.Impact ? unit.prototype.feedback.suspensionImpactImpulseScale : unit.prototype.feedback.suspensionWeapomImpulseScale;
		impulse *= scale;
		if (unit.HasOwner())
		{
			if (unit.ownerUnit.IsGroundVehicle() || unit.ownerUnit.IsWatercraft())
			{
				VehicleServerModel ownerModel = unit.ownerUnit.serverModel as VehicleServerModel;
				if (ownerModel != null)
				{
					ownerModel.AddImpulse(impulse, reason);
				}
			}
		}
		bodyVelocity += (Vec2)impulse;
		KickSuspension();
	}

	private ServerUnit GetNextCrew(int startIndex)
	{
		if (unit.crewManager.units.Count > startIndex)
		{
			return unit.crewManager.units[startIndex];
		}
		return null;
	}

	/// <summary>
	/// Hands crew members, in list order, to the non-null gunner slots in order, and stops when the
	/// crew runs out. Example: gunners [null, A, B] with one crew member put that member at index 1
	/// and leave B unassigned.
	/// </summary>
	internal void UpdateStoredUnits()
	{
		int crewIndex = 0;
		for (int i = 0, count = gunners.Count; i < count; i++)
		{
			if (gunners[i] == null)
			{
				continue;
			}
			ServerUnit crew = GetNextCrew(crewIndex++);
			if (crew == null)
			{
				return;
			}
			crew.gunnerPositionIdx = i;
		}
	}

	/// <summary>
	/// Converts data loaded in the old layout. Each old weapon base becomes a one-part container,
	/// and old barrel and muzzle groups become containers with the same parts, appended after any
	/// existing entries. Clearing the old fields stops a later call from converting them again.
	/// </summary>
	internal override void InitAfterLoad()
	{
		if (weaponBases == null)
		{
			weaponBases = new List<PartContainer<ServerTransform>>();
		}
		if (weaponBasesOld != null)
		{
			for (int i = 0; i < weaponBasesOld.Count; i++)
			{
				PartContainer<ServerTransform> container = new PartContainer<ServerTransform>();
				container.parts.Add(weaponBasesOld[i]);
				weaponBases.Add(container);
			}
			weaponBasesOld = null;
		}
		if (weaponBarrels == null)
		{
			weaponBarrels = new List<PartContainer<WeaponBarrel>>();
		}
		if (weaponBarrelsOld != null)
		{
			for (int i = 0; i < weaponBarrelsOld.Count; i++)
			{
				WeaponBarrels oldBarrels = weaponBarrelsOld[i];
				PartContainer<WeaponBarrel> container = new PartContainer<WeaponBarrel>();
				for (int j = 0; j < oldBarrels.Barrels.Count; j++)
				{
					container.parts.Add(oldBarrels.Barrels[j]);
				}
				weaponBarrels.Add(container);
			}
			weaponBarrelsOld = null;
		}
		if (weaponMuzzles == null)
		{
			weaponMuzzles = new List<PartContainer<ServerTransform>>();
		}
		if (weaponMuzzlesOld != null)
		{
			for (int i = 0; i < weaponMuzzlesOld.Count; i++)
			{
				WeaponMuzzle oldMuzzle = weaponMuzzlesOld[i];
				PartContainer<ServerTransform> container = new PartContainer<ServerTransform>();
				for (int j = 0; j < oldMuzzle.Muzzles.Count; j++)
				{
					container.parts.Add(oldMuzzle.Muzzles[j]);
				}
				weaponMuzzles.Add(container);
			}
			weaponMuzzlesOld = null;
		}
	}

	/// <summary>
	/// A unit without entrances can always store units. Otherwise at least one entrance must have
	/// its 1-unit test area free of blocks for infantry movement, and each result is kept in
	/// entranceValidator by entrance index.
	/// </summary>
	private void UpdateEntrances()
	{
		if (entrances.Count <= 0)
		{
			unit.state.canStoreUnits = true;
			return;
		}
		bool anyEntranceFree = false;
		BlockMap.EBlockFlag movementFlags = Path.GetMovementFlags(UnitType.Infantry, default(BlockMap.EBlockFlag));
		for (int i = 0, count = entrances.Count; i < count; i++)
		{
			entranceValidator[i] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree((Vec2)entrances[i].position, entranceTestSize, movementFlags);
			if (entranceValidator[i])
			{
				anyEntranceFree = true;
			}
		}
		unit.state.canStoreUnits = anyEntranceFree;
	}

	/// <summary>
	/// Without a source model, the vehicle-specific wheel and weapon setup is skipped after the
	/// error is logged.
	/// </summary>
	internal override void InitModel(UnitPrototype prototype)
	{
		base.InitModel(prototype);
		hasFortifiedModel = prototype.feedback.fortifiedModel != null;
		hasFortifiedBunkerModel = prototype.feedback.fortifiedBunkerModel != null;
		if (prototype.feedback.model == null)
		{
			Debug.LogError("Unit " + prototype.name + " does not have a model!");
			return;
		}
		InitModelVehicleSpecific();
	}

	/// <summary>
	/// Called for each transform of the source model; decides by name whether the transform is kept
	/// in the server skeleton and what role it gets. The checks are mostly independent ifs, so one
	/// name can take several roles, as body does when satchel charges are allowed.
	/// </summary>
	internal override void CloneTransformIfNeeded(Transform tr, ref ServerTransform s)
	{
		if (tr.name == bodyName)
		{
			body = CloneTransform(tr, ref s);
			s.readonlyPosition = true;
		}
		// Wheels must have the body transform as a sibling. The first number in the name picks the
		// radius, so wheel_3_front takes wheelRadii[3] and becomes a front wheel. A name without
		// digits parses to 0, and an index past the end of the array gives radius 1.
		if (tr.name.Contains("wheel_") && !tr.name.Contains("wreck") && tr.parent.Find(bodyName))
		{
			int wheelIndex = 1;
			string digits = Regex.Match(tr.name, "\\d+").Value;
			int.TryParse(digits, out wheelIndex);
			float radius = wheelIndex < prototype.feedback.wheelRadii.Length ? prototype.feedback.wheelRadii[wheelIndex] : 1f;
			serverWheelSources.Add(new ServerWheel
			{
				transform = CloneTransform(tr, ref s),
				type = tr.name.Contains("front") ? ServerWheel.WheelType.FrontWheel : ServerWheel.WheelType.Wheel,
				wheelId = serverWheelSources.Count,
				isParentedToTowingRod = false,
				radius = radius,
				defaultLocalPosition = tr.localPosition
			});
			s.readonlyRotation = true;
		}
		// Suspension points count as contacts with radius 0, except on watercraft, where the
		// radius comes from the name as it does for wheels. Under the towing rod they are
		// rod-mounted and remember the rod's rest offset.
		if (tr.name.Contains("suspension_") && !tr.name.Contains("wreck"))
		{
			bool isFront = tr.name.Contains("front");
			if (tr.parent.Find(bodyName))
			{
				float radius = 0f;
				if (this is WatercraftServerModel)
				{
					int wheelIndex = 1;
					string digits = Regex.Match(tr.name, "\\d+").Value;
					int.TryParse(digits, out wheelIndex);
					radius = wheelIndex < prototype.feedback.wheelRadii.Length ? prototype.feedback.wheelRadii[wheelIndex] : 1f;
				}
				serverWheelSources.Add(new ServerWheel
				{
					transform = CloneTransform(tr, ref s),
					type = isFront ? ServerWheel.WheelType.FrontWheel : ServerWheel.WheelType.Wheel,
					wheelId = serverWheelSources.Count,
					isParentedToTowingRod = false,
					radius = radius,
					defaultLocalPosition = tr.localPosition
				});
				s.readonlyRotation = true;
			}
			else if (tr.parent.name.Contains(hookRodName))
			{
				serverWheelSources.Add(new ServerWheel
				{
					transform = CloneTransform(tr, ref s),
					type = isFront ? ServerWheel.WheelType.FrontWheel : ServerWheel.WheelType.Wheel,
					wheelId = serverWheelSources.Count,
					isParentedToTowingRod = true,
					radius = 0f,
					defaultLocalPosition = tr.localPosition,
					parentDefaultLocalPosition = tr.parent.localPosition
				});
				s.readonlyRotation = true;
			}
		}
		// Hook and spade radii use the last wheelRadii entry, or 1 when there is none. The hook
		// becomes a contact only in towing modes other than Normal and Cascade; spades do so in
		// any mode but Normal.
		if (tr.name == hookName)
		{
			int radiusCount = prototype.feedback.wheelRadii.Length;
			float hookRadius = radiusCount > 0 ? prototype.feedback.wheelRadii[radiusCount - 1] : 1f;
			towingHook = CloneTransform(tr, ref s);
			if (prototype.towingMode != TowingMode.Normal && prototype.towingMode != TowingMode.Cascade)
			{
				serverWheelSources.Add(new ServerWheel
				{
					transform = towingHook,
					type = ServerWheel.WheelType.TowingHook,
					wheelId = serverWheelSources.Count,
					radius = hookRadius,
					defaultLocalPosition = tr.localPosition
				});
				s.readonlyRotation = true;
			}
		}
		else if (tr.name.Contains("spade_"))
		{
			int radiusCount = prototype.feedback.wheelRadii.Length;
			float spadeRadius = radiusCount > 0 ? prototype.feedback.wheelRadii[radiusCount - 1] : 1f;
			if (prototype.towingMode != TowingMode.Normal)
			{
				serverWheelSources.Add(new ServerWheel
				{
					transform = CloneTransform(tr, ref s),
					type = ServerWheel.WheelType.Support,
					wheelId = serverWheelSources.Count,
					radius = spadeRadius,
					defaultLocalPosition = tr.localPosition
				});
				s.readonlyRotation = true;
			}
		}
		else if (tr.name == couplingName)
		{
			// masterTowingHook prefers this coupling as the attach point for towed units.
			masterCoupling = CloneTransform(tr, ref s);
			s.readonlyPosition = true;
			s.readonlyRotation = true;
		}
		if (tr.name == hookRodName)
		{
			towingRod = CloneTransform(tr, ref s);
			s.readonlyPosition = true;
		}
		if (tr.name == "hook_rod_v")
		{
			towingRodVertical = CloneTransform(tr, ref s);
			s.readonlyPosition = true;
		}
		// Weapon parts are named gun_XX_...: the two characters after gun_ are a one-based weapon
		// number, so gun_02_barrel fills index 1. Variant names are ignored.
		if (tr.name.StartsWith("gun_") && !tr.name.Contains("wreck") && !tr.name.Contains("elite") && !tr.name.Contains("camo") && !tr.name.Contains("armor"))
		{
			int weaponIndex = int.Parse(tr.name.Substring(4, 2)) - 1;
			if (tr.name.Contains("turret"))
			{
				// Pads with nulls so the turret lands at weaponIndex when the list is shorter;
				// gun_03_turret added to an empty list adds two nulls first.
				for (int i = turrets.Count; i < weaponIndex; i++)
				{
					turrets.Add(null);
				}
				turrets.Add(CloneTransform(tr, ref s));
				s.readonlyPosition = true;
			}
			else if (tr.name.Contains("vertical"))
			{
				// Containers are created up to and including weaponIndex, so several parts of one
				// weapon share a container and are sorted later.
				for (int i = weaponBases.Count; i <= weaponIndex; i++)
				{
					weaponBases.Add(new PartContainer<ServerTransform>());
				}
				weaponBases[weaponIndex].parts.Add(CloneTransform(tr, ref s));
				s.readonlyPosition = true;
			}
			else if (tr.name.Contains("barrel") || tr.name.Contains("slide"))
			{
				for (int i = weaponBarrels.Count; i <= weaponIndex; i++)
				{
					weaponBarrels.Add(new PartContainer<WeaponBarrel>());
				}
				weaponBarrels[weaponIndex].parts.Add(new WeaponBarrel(CloneTransform(tr, ref s), tr));
				s.readonlyRotation = true;
			}
			else if (tr.name.Contains("muzzle"))
			{
				while (weaponMuzzles.Count <= weaponIndex)
				{
					weaponMuzzles.Add(new PartContainer<ServerTransform>());
				}
				weaponMuzzles[weaponIndex].parts.Add(CloneTransform(tr, ref s));
				s.readonlyPosition = true;
				s.readonlyRotation = true;
			}
		}
		// Mesh colliders on body and turret proxies add to the hit shape: an exact convex polygon
		// with DetailedProxy, otherwise a box from the mesh bounds at the transform's pose.
		if (tr.name.StartsWith("p_body") || (tr.name.StartsWith("p_gun") && tr.name.Contains("turret")))
		{
			MeshCollider meshCollider = tr.GetComponent<MeshCollider>();
			if (meshCollider)
			{
				HitProxy proxy;
				if (Utils.HasFlag(prototype.auxType, AuxiliaryType.DetailedProxy))
				{
					proxy = new ConvexPoly(meshCollider.sharedMesh, tr.rotation, tr.position);
				}
				else
				{
					proxy = new HitBox { bounds = meshCollider.sharedMesh.bounds, offset = tr.position, rotation = tr.rotation };
				}
				hitProxy += proxy;
			}
		}
		if (tr.name == "manhole")
		{
			hasHatch = true;
		}
		if (tr.name.StartsWith("driver"))
		{
			visibleDrivers++;
		}
		if (tr.name.StartsWith("repair"))
		{
			engineerTransforms.Add(CloneTransform(tr, ref s));
			s.readonlyPosition = true;
			s.readonlyRotation = true;
			// Only logs when there are more than 3 repair points; the extra point is still kept.
			if (engineerTransforms.Count > 3)
			{
				Debug.LogError("There are more engineer slots in " + prototype.name + " than engineerSlotCount (" + 3 + ")!");
			}
		}
		if (tr.name.StartsWith("vehicle_mount"))
		{
			AddPointWithOrdinal(tr, "vehicle_mount_", ref s, cargoPoints);
			s.readonlyPosition = true;
			s.readonlyRotation = true;
		}
		if (tr.name.StartsWith("boardingDoor") || tr.name.StartsWith("ramp"))
		{
			if (!tr.name.Contains("wreck"))
			{
				if (ramp == null)
				{
					ramp = new Ramp();
				}
				ramp.ramp = CloneTransform(tr, ref s);
				s.readonlyPosition = true;
			}
		}
		if (tr.name.StartsWith("door_extend"))
		{
			if (ramp == null)
			{
				ramp = new Ramp();
			}
			ramp.extend = CloneTransform(tr, ref s);
			s.readonlyRotation = true;
		}
		if (tr.name.StartsWith("terrainContact"))
		{
			if (ramp == null)
			{
				ramp = new Ramp();
			}
			ramp.contacts.Add(CloneTransform(tr, ref s));
			s.readonlyPosition = true;
			s.readonlyRotation = true;
		}
		if (tr.name.Contains("gate"))
		{
			if (ramp == null)
			{
				ramp = new Ramp();
			}
			// A name containing _l is the left gate; any other gate name becomes the right one.
			if (tr.name.Contains("_l"))
			{
				ramp.leftGate = CloneTransform(tr, ref s);
			}
			else
			{
				ramp.rightGate = CloneTransform(tr, ref s);
			}
			s.readonlyPosition = true;
		}
		if (tr.name.StartsWith("entrance"))
		{
			AddPointWithOrdinal(tr, "entrance_", ref s, entrances);
			s.readonlyPosition = true;
			s.readonlyRotation = true;
		}
		// Open and closed points with the same two-digit id share one PlatformPoint; a name with
		// neither word serves as both.
		if (tr.name.StartsWith("platform_"))
		{
			int platformId;
			if (int.TryParse(tr.name.Substring("platform_".Length, 2), out platformId))
			{
				PlatformPoint platformPoint = platformGridPoints.Find(p => p.id == platformId);
				if (platformPoint == null)
				{
					platformPoint = new PlatformPoint { id = platformId };
					platformGridPoints.Add(platformPoint);
				}
				if (tr.name.Contains("open"))
				{
					platformPoint.openPoint = CloneTransform(tr, ref s);
				}
				else if (tr.name.Contains("closed"))
				{
					platformPoint.closedPoint = CloneTransform(tr, ref s);
				}
				else
				{
					platformPoint.openPoint = CloneTransform(tr, ref s);
					platformPoint.closedPoint = platformPoint.openPoint;
				}
				s.readonlyPosition = true;
				s.readonlyRotation = true;
			}
		}
		// Gunner points can appear anywhere in the name and are matched without regard to case.
		// gunner_01 fills slot 0, and missing lower slots are padded with null; without two digits
		// after the prefix, an error is logged instead.
		int gunnerNameIndex = tr.name.IndexOf("gunner_", System.StringComparison.OrdinalIgnoreCase);
		if (gunnerNameIndex >= 0)
		{
			int gunnerNumber;
			if (int.TryParse(tr.name.Substring(gunnerNameIndex + "gunner_".Length, 2), out gunnerNumber))
			{
				int gunnerIndex = gunnerNumber - 1;
				for (int i = gunners.Count; i <= gunnerIndex; i++)
				{
					gunners.Add(null);
				}
				gunners[gunnerIndex] = new GunnerPos(CloneTransform(tr, ref s));
				s.readonlyPosition = true;
				s.readonlyRotation = true;
			}
			else
			{
				Debug.LogError("Invalid gunner point name: " + tr.name + " in " + unit.name);
			}
		}
		// visiblePassengers counts every parsed passenger point, while the transforms are kept
		// only when the prototype uses server passengers.
		if (tr.name.StartsWith("passenger"))
		{
			int passengerNumber;
			if (int.TryParse(tr.name.Substring("passenger_".Length, 2), out passengerNumber))
			{
				int passengerIndex = passengerNumber - 1;
				if (prototype.serverPassengers)
				{
					for (int i = passengerPoints.Count; i <= passengerIndex; i++)
					{
						passengerPoints.Add(null);
					}
					passengerPoints[passengerIndex] = CloneTransform(tr, ref s);
					s.readonlyPosition = true;
					s.readonlyRotation = true;
				}
				visiblePassengers++;
			}
			else
			{
				Debug.LogError("Invalid passenger point name: " + tr.name + " in " + unit.name);
			}
		}
		if (tr.name.StartsWith("jump"))
		{
			deployPoint = CloneTransform(tr, ref s);
			s.readonlyPosition = true;
			s.readonlyRotation = true;
		}
		// With satchel charges enabled, the body is also a module point, and satchelChargeModuleID
		// remembers its index.
		if (prototype.feedback.canSatchelChargeAttached && tr.name == bodyName)
		{
			satchelChargeModuleID = modulePoints.Count;
			modulePoints.Add(CloneTransform(tr, ref s));
		}
		TryParseModulePoint(tr, ref s);
		// Rebuilds the prototype's module map: every node's index list is cleared, then each child
		// whose name starts with a node id, ignoring case, is cloned under s and registered as a
		// module point. Children without a matching node are skipped.
		if (tr.name == "module_references")
		{
			CloneTransform(tr, ref s);
			foreach (UnitPrototype.ModuleNode moduleNode in prototype.moduleMap)
			{
				moduleNode.moduleIndices.Clear();
			}
			foreach (Transform child in tr)
			{
				UnitPrototype.ModuleNode matchingNode = System.Array.Find(prototype.moduleMap, mn => child.name.StartsWith(mn.id, System.StringComparison.OrdinalIgnoreCase));
				if (matchingNode != null)
				{
					ServerTransform moduleTransform = null;
					CloneTransform(child, ref moduleTransform);
					moduleTransform.readonlyChildren = false;
					moduleTransform.parent = s;
					matchingNode.moduleIndices.Add(modulePoints.Count);
					modulePoints.Add(moduleTransform);
				}
			}
		}
		if (tr.name == landingStartName)
		{
			landingStart = CloneTransform(tr, ref s);
		}
		else if (tr.name == landingEndName)
		{
			landingEnd = CloneTransform(tr, ref s);
		}
	}

	/// <summary>
	/// The two digits after the prefix give a one-based slot. The list is padded up to that slot
	/// with the same point, so entrance_03 added to an empty list appears three times, and a slot
	/// that already exists adds nothing. Names too short for an ordinal are appended, and names
	/// with a non-numeric ordinal are skipped.
	/// </summary>
	private void AddPointWithOrdinal(Transform source, string partName, ref ServerTransform s, System.Collections.IList list)
	{
		if (source.name.Length < partName.Length + 2)
		{
			list.Add(CloneTransform(source, ref s));
			return;
		}
		int ordinal;
		if (int.TryParse(source.name.Substring(partName.Length, 2), out ordinal))
		{
			ServerTransform point = CloneTransform(source, ref s);
			for (int index = ordinal - 1, i = list.Count; i <= index; i++)
			{
				list.Add(point);
			}
		}
	}

	/// <summary>
	/// Marks every model not in Normal towing mode as a tow slave, which
	/// ServerUpdatePositionAndTilt excludes from the body spring, and gives each wheel state the
	/// unit. serverWheelStates is filled in FillClone, so this expects a model produced by Clone.
	/// </summary>
	internal override void ServerStart(ServerUnit unit)
	{
		base.ServerStart(unit);
		unit.state.towSlave = prototype.towingMode != TowingMode.Normal;
		for (int i = 0, count = serverWheelSources.Count; i < count; i++)
		{
			serverWheelStates[i].unit = unit;
		}
	}

}
