/*
 * Sends watercraft that carry passengers or cargo to a shore near the command's target point. It
 * spreads them sideways so their landing points do not overlap, and it unloads each one when it
 * arrives. CreateLandingAction builds a live group that issues the move commands, while
 * CreateLandingGhosts only precalculates targets against a given block map and sends nothing to
 * the units. CreateLandCommand does the placement. It measures each member's sideways distance
 * from the group axis, sorts the members, and then walks them from nearest to farthest. The first
 * member lands at the centre and each later one is placed farther out on its own side.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;


internal class LandingGroup : MovementGroup
{
	/// <summary>
	/// The validators are stored once as static delegates, so every group reuses the same
	/// instances.
	/// </summary>
	private static readonly MemberValidator operationalIsValidMember = IsOperationalMemberImpl;
	private static readonly MemberValidator operationalIsValidMovementMember = IsOperationalMovementMemberImpl;

	internal static MovementGroup CreateLandingAction(List<ServerUnit> members, UnitCommand command)
	{
		LandingGroup group = new LandingGroup();

		// Both factories set the validators before members are added and call CreateLandCommand
		// last, because it reads memberList and the group centre.
		group.mode = Mode.Action;

		group.command = command;

		group.SetOperationalMemberValidators();

		group.Create(members);
		
		group.CreateLandCommand(command);

		return group;
	}


	internal static MovementGroup CreateLandingGhosts(List<ServerUnit> members, UnitCommand command, BlockMap dynamicBlockMapToCheck)
	{
		LandingGroup group = new LandingGroup();

		group.mode = Mode.Ghost;

		group.command = command;

		group.SetOperationalMemberValidators();

		// This flag stops CreateLandCommand from sending commands to units and makes the ghost
		// path check the supplied block map before searching for a free point.
		group.isUsedOnlyForPrecalculation = true;
		group.dynamicBlockMapToCheck = dynamicBlockMapToCheck;

		group.FillMembers(members);

		group.CreateLandCommand(command);

		return group;
	}

	protected void SetOperationalMemberValidators()
	{
		IsValidMember = operationalIsValidMember;
		IsValidMovementMember = operationalIsValidMovementMember;
	}

	private void PrepareMember(MovementMember mm, UnitCommand command, float scalingFactor = 1.0f)
	{
		var precalculatedUnitCommand = UnitCommand.Duplicate(command);
		mm.precalculatedUnitCommand = precalculatedUnitCommand;
	}

	private void SetupMemberOffset(MovementMember mm, float scalingFactor = 1.0f)
	{
		// The member's offset is scaled, turned by groupTurn around the vertical axis and added to
		// the command target.
		Vector3 offset = scalingFactor * (Vector3)mm.offset;
		mm.precalculatedUnitCommand.targetPoint = command.targetPoint + Quaternion.AngleAxis(groupTurn, Vector3.up) * offset;
	}

	class LandingRangeMemberComparer : IComparer<MovementMember>
	{
		public int Compare(MovementMember x, MovementMember y)
		{
			// The sign is negated, so the sort is descending. Since the loops walk backward, the
			// member nearest the axis is handled first.
			return -x.distToTargetSqr.CompareTo(y.distToTargetSqr);
		}
	}

	LandingRangeMemberComparer landingRangeComparer = new LandingRangeMemberComparer();

	protected void CreateLandCommand(UnitCommand command)
	{
		groupTurn = 0.0f;
		arriveGroupHeading = Angle.Zero;
		expliciteGroupAlignment = true;

		// Ghost precalculation uses the block map supplied by the caller; a live landing uses the
		// terrain surface map.
		BlockMap bm = dynamicBlockMapToCheck != null ? dynamicBlockMapToCheck : MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap;
		Vec2 closest = (Vec2)command.targetPoint;
		// The group moves from its centre toward the target, and groupSide is the sideways axis
		// used to decide which side each member lies on.
		Vec2 heading = (closest - groupCenter).normalized;
		Vec2 groupSide = Vec2.Perpendicular(heading, 1.0f);
		Vec2 stepSide = groupSide;
		Vec2 circularStepSide = stepSide;
		SplineData shorespline = null;
		bool hasWatercraft = false;

		float shipsSideLimit = 0.0f;
		float landersSideLimit = 0.0f;
		Vec2 rotatedDirection;

		// Order units by their distance from the group axis
		for (int i = memberList.Count - 1; i >= 0; --i)
		{
			MovementMember mmx = memberList[i];

			if (!IsValidMovementMember(mmx))
			{
				continue;
			}

			// distToTargetSqr is reused here to hold the absolute sideways distance from the axis.
			// The sort then orders members by it.
			mmx.distToTargetSqr = Mathf.Abs(Vec2.Dot(mmx.offset, groupSide));

			if (!hasWatercraft)
			{
				hasWatercraft = mmx.unit.IsWatercraft();
			}
		}

		// If a watercraft is present, the target snaps to the nearest point on the shore spline
		// and the heading becomes the rib at the closest node. Mathf.Min keeps that node index
		// within the vertebra count.
		if (hasWatercraft && MonoBehaviourSingletonEditMode<Ocean>.RuntimeInstance != null)
		{
			// Take the closest point on the shore spline and align the steps with the shore direction there
			shorespline = MonoBehaviourSingletonEditMode<Ocean>.RuntimeInstance.shoreSplineData;
			closest = shorespline.GetClosestPoint2D(closest);
			heading = (Vec2)shorespline.GetVertebra(Mathf.Min(shorespline.GetClosestNode((Vector3)closest), shorespline.GetVertebraCount() - 1)).rib;
			stepSide = Vec2.Perpendicular(heading, 1.0f);
			circularStepSide = stepSide;
		}

		memberList.Sort(landingRangeComparer);

		for (int i = memberList.Count - 1; i >= 0; --i)
		{
			MovementMember mmx = memberList[i];

			// A member that cannot land, for example because it is not a loaded watercraft, gets a
			// copy of the original command when the landing is live. It is then dropped from the
			// group; walking backward keeps RemoveAt from skipping entries.
			if (!IsValidMovementMember(mmx))
			{

				if (!isUsedOnlyForPrecalculation)
				{
					UnitCommand newCommand = UnitCommand.Duplicate(command);
					mmx.precalculatedUnitCommand = newCommand;
					mmx.unit.ExecuteCommand(mmx.precalculatedUnitCommand, true);
				}

				memberList.RemoveAt(i);
				continue;
			}

			// Move ship to one side
#region Shoot Ships
			float curRange = Vec2.Dot(mmx.offset, groupSide);
			Vec2 Ortho = groupSide * curRange;

			// Example with unit sizes of 4: the first member lands at 0 and both limits become
			// 0.1. The next member on the negative side gets shipsSideLimit = 0.1 + 6 = 6.1, so it
			// lands at -6.1; a member on the positive side likewise lands at +6.1.
			if (curRange < 0)
			{
				if (shipsSideLimit > 0)
				{
					shipsSideLimit += mmx.unit.prototype.unitSize * 1.5f;
					curRange = -shipsSideLimit;
				}
				else
				{
					curRange = 0;
					shipsSideLimit = 0.1f;
					landersSideLimit = 0.1f;
				}

				Ortho = stepSide * curRange;
			}
			else
			{
				if (landersSideLimit > 0)
				{
					landersSideLimit += mmx.unit.prototype.unitSize * 1.5f;
					curRange = landersSideLimit;
				}
				else
				{
					curRange = 0;
					shipsSideLimit = 0.1f;
					landersSideLimit = 0.1f;
				}
				Ortho = circularStepSide * curRange;
			}
			#endregion

			Vec2 newTarget;
			#region Shore Finder
			if (shorespline != null)
			{
				newTarget = shorespline.GetClosestPoint2D(closest + Ortho);
				if (isUsedOnlyForPrecalculation)
				{
					// In ghost mode the nearest-valid-point search runs only when the check
					// against the supplied map fails; in live mode it always runs, with no block
					// map passed.
					if (!bm.IsBLockFree(newTarget, 2.0f, BlockMap.EBlockFlag.MapEdge))
					{
						newTarget = new Path().FindNearestValidPoint(newTarget, 2.0f, BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Dynamic | BlockMap.EBlockFlag.Land, bm);
					}
				}
				else
				{
					newTarget = new Path().FindNearestValidPoint(newTarget, 2.0f, BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Dynamic | BlockMap.EBlockFlag.Land, null);
				}

				// Make new target "deeper" ashore
				rotatedDirection = (Vec2)shorespline.GetVertebra(Mathf.Min(shorespline.GetClosestNode((Vector3)newTarget), shorespline.GetVertebraCount() - 1)).rib;

				// For example, a unit of size 4 is moved 2 units against the rib direction at its
				// landing point.
				newTarget -= rotatedDirection.normalized * mmx.unit.prototype.unitSize * 0.5f;

				// Update circularStepSide and stepSides
				if (curRange < 0)
				{
					// The step direction for this side follows the shore direction at the point
					// just placed, so the next member on that side is spaced along the curve of
					// the coast.
					stepSide = Vec2.Perpendicular(rotatedDirection, 1.0f);
				}
				else
				{
					circularStepSide = Vec2.Perpendicular(rotatedDirection, 1.0f);
				}
			}
			#endregion
			#region Amphibious Ships
			else
			{
				newTarget = new Path().FindNearestValidPoint(closest + Ortho, 2.0f, BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Dynamic | BlockMap.EBlockFlag.Land, bm);
				rotatedDirection = heading;
				// Whenever the heading's squared length is below 5, the facing becomes the
				// direction from the unit's current position to its landing point.
				if (rotatedDirection.sqrMagnitude < 5.0f)
				{
					rotatedDirection = newTarget - (Vec2)mmx.unit.ServerPosition;
				}
			}
			#endregion

			UnitCommand unitCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir, (Vector3)newTarget, Angle.FromDir(rotatedDirection), 5.0f);
			unitCommand.range = mmx.unit.prototype.unitSize * 0.5f;
			// Each member stops within half its own size of the target, and its arrival triggers
			// OnMemberArrivedAtLand.
			unitCommand.CompletionDelegate = OnMemberArrivedAtLand;

			mmx.precalculatedUnitCommand = unitCommand;
			if (!isUsedOnlyForPrecalculation)
			{
				mmx.unit.ExecuteCommand(mmx.precalculatedUnitCommand, true);
			}

			// Mark the target so that following precalculations see it as occupied
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost.MarkBlockmap(newTarget, mmx.unit.prototype.unitSize, BlockMap.EBlockFlag.Dynamic);
		}

		// This runs once, after every member has been given a target.
		UnmarkTemporaryBlockmapAllocations(bm);
	}

	private static bool IsOperationalMemberImpl(MovementMember mm)
	{
		return IsActiveMemberImpl(mm);
	}

	private static bool IsOperationalMovementMemberImpl(MovementMember mm)
	{
		if (!IsValidMovementMemberImpl(mm))
		{
			return false;
		}
		// Only a watercraft that has passengers or holds at least one cargo unit counts as a
		// moving member. All other members are handled by the removal branch in CreateLandCommand.
		return mm.unit.IsWatercraft() && (mm.unit.crewManager.HasPassengers() || mm.unit.cargoManager.units.Count > 0);
	}

	internal void OnMemberArrivedAtLand(ServerUnit executor, UnitCommand command)
	{
		// Only a movement-type completion unloads. Cargo is deployed when the manager allows it,
		// and the executor's entry is then marked as arrived.
		if (command.IsMovementType())
		{
			if (executor.cargoManager != null && executor.cargoManager.CanUnload())
			{
				executor.ExecuteCommand(new UnitCommand(UnitCommandType.DeployCargo), true);
			}
			for (int i = 0, c = memberList.Count; i < c; ++i)
			{
				ServerUnit mm = memberList[i].unit;

				if (mm == executor)
				{
					memberList[i].hasArrived = true;
				}
			}
		}
	}
}
