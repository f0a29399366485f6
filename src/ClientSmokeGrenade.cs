/*
 * Attaches the grenade's shot effect to its own unit's transform when the client weapon starts,
 * and removes it when effects stop.
 */
using UnityEngine;

public class ClientSmokeGrenade : ClientWeapon
{
	private Effect staticEffect;

	internal override void ClientStart(ServerWeapon sw, WeaponPrototype weaponInfo)
	{
		base.ClientStart(sw, weaponInfo);
		ExplosiveFeedback explosiveFeedback = this.unit.feedback as ExplosiveFeedback;
		this.staticEffect = explosiveFeedback.AddTargetEffect(weaponInfo.shotEffect, this.unit.transform);
	}

	internal void OnStopEffects()
	{
		if (staticEffect)
		{
			ExplosiveFeedback explosiveFeedback = this.unit.feedback as ExplosiveFeedback;
			explosiveFeedback.RemoveTargetEffect(this.staticEffect);
		}
		// Cleared after removal, so a second stop call finds nothing to remove.
		this.staticEffect = null;
	}
}
