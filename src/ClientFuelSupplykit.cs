/*
 * Attaches the weapon's shot effect at a vehicle's engine position while fuel is supplied,
 * tracking one target vehicle and its effect at a time.
 */
using UnityEngine;

public class ClientFuelSupplykit : ClientWeapon
{
	private VehicleFeedback effectTarget;
	private Effect supplyEffect;

	internal void OnStopEffects()
	{
		if (effectTarget && supplyEffect)
		{
			effectTarget.RemoveTargetEffect(supplyEffect);
		}
		effectTarget = null;
		supplyEffect = null;
	}

	internal void OnCreateEffects(Unit targetUnit)
	{
		VehicleFeedback vehicleFeedback = targetUnit.feedback as VehicleFeedback;
		if (vehicleFeedback && vehicleFeedback != effectTarget)
		{
			// Removes the effect from the previous vehicle before switching, so no effect is left
			// behind on it.
			OnStopEffects();
			effectTarget = vehicleFeedback;
			supplyEffect = effectTarget.AddTargetEffect(weaponInfo.shotEffect, effectTarget.enginePos);
		}
	}
}
