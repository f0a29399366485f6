/*
 * Places repair effects on a damaged vehicle, choosing where from its damage state, and removes
 * them when repair stops or the target changes. Up to two effects are tracked, both on the one
 * vehicle held in effectTarget.
 */
using UnityEngine;

public class ClientRepairkit : ClientWeapon
{
	private VehicleFeedback effectTarget;
	private Effect repairEffect0;
	private Effect repairEffect1;

	internal void OnStopEffects()
	{
		if (effectTarget)
		{
			if (repairEffect0)
			{
				effectTarget.RemoveTargetEffect(repairEffect0);
			}
			if (repairEffect1)
			{
				effectTarget.RemoveTargetEffect(repairEffect1);
			}
		}
		effectTarget = null;
		repairEffect0 = null;
		repairEffect1 = null;
	}

	internal void OnCreateEffects(Unit targetUnit)
	{
		VehicleFeedback vehicleFeedback = targetUnit.feedback as VehicleFeedback;
		if (!vehicleFeedback || vehicleFeedback == effectTarget)
		{
			return;
		}
		OnStopEffects();
		effectTarget = vehicleFeedback;
		// Only the first damaged part found, checked in the order gun, tracks, engine, gets
		// effects. Tracks get one effect per side, and a vehicle with none of these flags set
		// falls back to the engine.
		if (targetUnit.state.gunDamaged)
		{
			repairEffect0 = effectTarget.AddTargetEffect(weaponInfo.shotEffect, effectTarget.gunPos);
		}
		else if (targetUnit.state.trackDamaged)
		{
			repairEffect0 = effectTarget.AddTargetEffect(weaponInfo.shotEffect, vehicleFeedback.trackPosL);
			repairEffect1 = effectTarget.AddTargetEffect(weaponInfo.shotEffect, vehicleFeedback.trackPosR);
		}
		else if (targetUnit.state.engineDamaged)
		{
			repairEffect0 = effectTarget.AddTargetEffect(weaponInfo.shotEffect, vehicleFeedback.enginePos);
		}
		else
		{
			repairEffect0 = effectTarget.AddTargetEffect(weaponInfo.shotEffect, vehicleFeedback.enginePos);
		}
	}
}
