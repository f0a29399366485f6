/*
 * Keeps a simple unit on the ground, on the water or at a set height, and tilts it to the terrain
 * normal. A module instead follows its attach point. Position and tilt are recomputed on every
 * update unless the unit is functionally dead. A position event is sent only when either one
 * changed.
 */
using Kite;
using UnityEngine;

public class MinimalServerModel : ServerModel
{
	/// <summary>
	/// When set, the unit keeps its x/z and is held at elevation, and no ground or water alignment
	/// happens.
	/// </summary>
	internal bool expliciteElevation;

	internal float elevation;

	public MinimalServerModel()
	{
	}

	internal override void InitModel(UnitPrototype prototype)
	{
		base.InitModel(prototype);
	}

	internal override void ServerStart(ServerUnit unit)
	{
		base.ServerStart(unit);
	}

	internal override ServerModel Clone()
	{
		MinimalServerModel minimalServerModel = new MinimalServerModel();
		this.FillClone(ref minimalServerModel);
		return minimalServerModel;
	}

	protected void FillClone(ref MinimalServerModel serverModelClone)
	{
		serverModelClone.prototype = this.prototype;
		serverModelClone.unit = this.unit;
		serverModelClone.serverSkeleton = this.CloneServerSkeleton();
		serverModelClone.hitProxy = this.hitProxy;
	}

	internal override void CloneTransformIfNeeded(Transform tr, ref ServerTransform s)
	{
	}

	internal virtual void ServerUpdatePositionAndTilt()
	{
		// A module copies its attach point's transform, or the unit's own transform if it has
		// none, and sends no position event.
		if (this.unit.IsModule())
		{
			if (this.moduleAttachPoint == null)
			{
				this.serverSkeleton.SetPositionAndRotation(this.unit.ServerPosition, this.unit.ServerRotation);
				return;
			}
			this.serverSkeleton.SetPositionAndRotation(this.moduleAttachPoint.position, this.moduleAttachPoint.rotation);
			return;
		}
		Vector3 serverPosition = this.unit.ServerPosition;
		if (this.expliciteElevation)
		{
			this.unit.ServerPosition = new Vector3(serverPosition.x, this.elevation, serverPosition.z);
		}
		else if (!Utils.HasFlag<AuxiliaryType>(this.prototype.auxType, AuxiliaryType.AquaticObject))
		{
			this.unit.ServerPosition = TerrainManager.AlignToGround((Vec2)serverPosition, 0f);
		}
		else
		{
			this.unit.ServerPosition = TerrainManager.AlignToWaterWithWaves((Vec2)serverPosition, 1f, 0f);
		}
		// The position and tilt from before the update are kept so the change test below can
		// compare against them.
		Quaternion serverTilt = this.unit.ServerTilt;
		// Zeppelins keep their current tilt; every other unit is tilted from world up to the
		// terrain normal at its position.
		if (!this.unit.IsZeppelin())
		{
			Vector3 groundNormal = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal((Vec2)this.unit.ServerPosition);
			this.unit.ServerTilt = Quaternion.FromToRotation(Vector3.up, groundNormal);
		}
		this.serverSkeleton.SetPositionAndRotation(this.unit.ServerPosition, this.unit.ServerRotation);
		if (serverPosition != this.unit.ServerPosition || serverTilt != this.unit.ServerTilt)
		{
			this.unit.AddEvent(new OnPositionChangedEvent(this.serverSkeleton.position, this.serverSkeleton.rotation));
		}
	}

	internal override void ServerUpdate()
	{
		base.ServerUpdate();
		if (this.unit.IsFunctionallyDead())
		{
			return;
		}
		this.ServerUpdatePositionAndTilt();
	}

	internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
	{
		weaponPosition = this.serverSkeleton.position;
		weaponRotation = this.serverSkeleton.rotation;
		return true;
	}

	internal override void OnImpact(Vector3 impactDir, float damage)
	{
		base.OnImpact(impactDir, damage);
	}

	internal override void OnWeaponShoot(int weaponIdx, int barrelIdx)
	{
		base.OnWeaponShoot(weaponIdx, barrelIdx);
	}
}
