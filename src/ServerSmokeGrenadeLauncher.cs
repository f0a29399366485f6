/*
 * Activation spawns a smoke unit at the launcher for its owning player, spends one smoke grenade,
 * then resets the gunner's action counter and completes the command.
 */
using UnityEngine;

public class ServerSmokeGrenadeLauncher : ServerWeapon
{
	internal override void ServerUpdate()
	{
	}

	internal void Activate()
	{
		MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(
			DamageSystemPrototype.instance.smokePrototype,
			unit.ServerPosition,
			new Quaternion(),
			unit.state.player);

		unit.state.resources.Shoot(AmmoType.SmokeGrenade, 1f, false, false);

		gunner.state.actionCounter = 0.0f;
		gunner.CompleteCommand(false);
	}
}
