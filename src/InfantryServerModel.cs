/*
 * Keeps an infantry unit's server position and skeleton in step with the terrain. Each update
 * picks a surface, lets the terrain-interaction state work out how far the unit sinks, and sets
 * the sink state. A unit that sinks fully is killed, or sent back to its supply owner if it is an
 * engineer. Clone creates a new terrain-interaction state, and ServerStart then binds it to the
 * unit. GetWeaponTransform gives muzzle positions from fixed offsets chosen by stance and weapon
 * type.
 */
using Kite;
using UnityEngine;

public class InfantryServerModel : ServerModel
{
	private TerrainInteractionState terrainInteractionState;

	/// <summary>
	/// True when the terrain-interaction offset is non-zero beyond float epsilon, in either
	/// direction.
	/// </summary>
	internal bool isSunkIntoTerrain
	{
		get
		{
			return Mathf.Abs(this.terrainInteractionState.Offset) > Mathf.Epsilon;
		}
	}

	public InfantryServerModel()
	{
	}

	internal override void ServerStart(ServerUnit unit)
	{
		base.ServerStart(unit);
		this.terrainInteractionState.unit = unit;
	}

	internal override ServerModel Clone()
	{
		InfantryServerModel infantryServerModel = new InfantryServerModel()
		{
			prototype = this.prototype,
			unit = this.unit,
			serverSkeleton = this.CloneServerSkeleton(),
			hitProxy = this.hitProxy
		};
		// The clone gets its own terrain-interaction state and does not share the source's; its
		// unit is assigned later, in ServerStart.
		infantryServerModel.InitInfantryRuntimeModel();
		return infantryServerModel;
	}

	private void InitInfantryRuntimeModel()
	{
		this.terrainInteractionState = new ServerModel.TerrainInteractionState();
	}

	internal override void ServerUpdate()
	{
		base.ServerUpdate();
		// Height and sinking are handled only for units with no owner that are not passive. Every
		// other unit just has its skeleton synced to the position it already has.
		if (!this.unit.HasOwner() && !this.unit.IsPassive())
		{
			this.terrainInteractionState.PrepareUpdate();
			this.terrainInteractionState.AllowSink = true;
			Vector3 serverPosition = this.unit.ServerPosition;
			// The unit sits on a platform only when its current command is a dependent one with a
			// target, and that target's cargo manager adjusts the position.
			bool onPlatform = InfantryServerModel.IsDependingCommand(this.unit.currentCommand) && this.unit.currentCommand.auxTarget.cargoManager.AlignToPlatform(ref serverPosition);
			SurfaceTypes.SurfaceType surfaceInfo = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(this.serverSkeleton.position, true);
			// A sinking surface always applies. A lying or suffering unit on any other surface is
			// treated as being on plain field.
			if (surfaceInfo.sinkMode == UnitState.SinkState.Sink || this.unit.state.stance != UnitState.Stance.Lying && !this.unit.state.isSuffering)
			{
				this.terrainInteractionState.UpdateSurface(surfaceInfo);
			}
			else
			{
				this.terrainInteractionState.UpdateSurface(SurfaceTypes.instance.field);
			}
			if (onPlatform)
			{
				this.unit.state.sinkState = UnitState.SinkState.OnPlatform;
			}
			else if (surfaceInfo.sinkMode != UnitState.SinkState.Sink)
			{
				this.unit.state.sinkState = this.terrainInteractionState.SinkState;
			}
			else
			{
				this.unit.state.sinkState = surfaceInfo.sinkMode;
				if (this.terrainInteractionState.SinkState == UnitState.SinkState.Sink)
				{
					if (this.unit.prototype.subtype == Subtype.Engineer)
					{
						this.unit.ReturnToSupplyOwner();
						// The engineer leaves early, so this tick does not update its position or
						// skeleton.
						return;
					}
					this.unit.SinkKill();
				}
			}
			if (!onPlatform)
			{
				// Height is the ground, or the surface height when standing on sinking ground,
				// plus the sink offset. A unit with an owner keeps its own y value.
				serverPosition.y = this.GetMovementHeight(serverPosition, surfaceInfo.sinkMode == UnitState.SinkState.Sink) + this.terrainInteractionState.Offset;
			}
			this.unit.ServerPosition = serverPosition;
		}
		this.serverSkeleton.SetPositionAndRotation(this.unit.ServerPosition, Quaternion.AngleAxis(this.unit.ServerYaw.degrees, Vector3.up));
	}

	/// <summary>
	/// Dependent only if the command exists, reports itself as dependent and has an auxiliary
	/// target.
	/// </summary>
	private static bool IsDependingCommand(UnitCommand command)
	{
		if (command == null || !command.IsDependent())
		{
			return false;
		}
		return command.auxTarget != null;
	}

	private float GetMovementHeight(Vector3 point, bool checkWater)
	{
		if (this.unit.ownerUnit == null)
		{
			if (checkWater)
			{
				return TerrainManager.GetSurfaceHeightWithNoise(point);
			}
			return TerrainManager.AlignToGroundWithNoise((Vec2)point, 0f).y;
		}
		return point.y;
	}

	internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
	{
		// The muzzle offset is given in the unit's yaw frame (x right, y up, z forward). Example:
		// standing, not kneeling, not a grenade gives (0.2, 1.85, 1.7); at a yaw of 90° this
		// becomes (1.7, 1.85, -0.2) added to the position. Stances not covered here keep a zero
		// offset, so the weapon sits at the unit position.
		Quaternion yawRotation = Quaternion.AngleAxis(this.unit.ServerYaw.degrees, Vector3.up);
		weaponRotation = yawRotation;
		Vector3 muzzleOffset = Vector3.zero;
		bool isGrenade = this.unit.GetGunner(weaponId).weaponInfo.gunnerType == GunnerType.Grenade;
		bool isMortar = this.unit.prototype.subtype == Subtype.Mortar;
		if (isGrenade)
		{
			// Only grenades are pitched up by the weapon's elevation; other weapons use yaw only.
			weaponRotation = yawRotation * Quaternion.AngleAxis(-this.unit.GetGunner(weaponId).GetWeaponElevation().degrees, Vector3.right);
		}
		if (isMortar)
		{
			muzzleOffset.x = 0.47f;
			muzzleOffset.y = 1.21f;
			muzzleOffset.z = 0.82f;
		}
		else
		{
			switch (this.unit.GetStance())
			{
				case UnitState.Stance.Standing:
				{
					if (!this.unit.state.isKneeling)
					{
						if (!isGrenade)
						{
							muzzleOffset.z = 1.7f;
							muzzleOffset.x = 0.2f;
							muzzleOffset.y = 1.85f;
						}
						else
						{
							muzzleOffset.z = 0f;
							muzzleOffset.x = -0.2f;
							muzzleOffset.y = 2.3f;
						}
					}
					else if (!isGrenade)
					{
						muzzleOffset.z = 1.7f;
						muzzleOffset.y = 1.2f;
					}
					else
					{
						muzzleOffset.z = 0f;
						muzzleOffset.x = -0.2f;
						muzzleOffset.y = 2.3f;
					}
					break;
				}
				case UnitState.Stance.Lying:
				{
					if (!isGrenade)
					{
						muzzleOffset.z = 2.3f;
						muzzleOffset.y = 0.45f;
					}
					else
					{
						muzzleOffset.z = 0.6f;
						muzzleOffset.x = -0.15f;
						muzzleOffset.y = 1.1f;
					}
					break;
				}
			}
		}
		weaponPosition = this.unit.ServerPosition + yawRotation * muzzleOffset;
		return true;
	}
}
