/*
 * Places a mine instead of firing a projectile. ShootProjectile creates a mine unit for this
 * unit's player at the command's target point, then raises the same model hook, shoot event and
 * after-shooting call that a shot would.
 */
using UnityEngine;

public class ServerMinekit : ServerWeapon {
    public ServerMinekit() {
    }

    internal override void ShootProjectile(
        ServerUnit targetUnit,
        Vector3 targetPoint,
        ProjectilePrototype projectilePrototype,
        int projectileIdx,
        DamageSystem.DamageType damageType,
        bool playEffect,
        bool playShells,
        ClientWeapon.WeaponSoundMode soundMode,
        bool apcrDamage,
        bool improveHEDamage,
        bool improvedFirePower2Damage,
        bool critDamage,
        bool fragment) {

        Vector3 position = gunner.CurrentCommand.TargetPoint;
        if (unit.state.stance == UnitState.Stance.Lying) {
            // A lying unit sets the mine 0.6 units further along its facing direction.
            position = position + unit.ServerRotation * Vector3.forward * 0.6f;
        }
        if (GameLogic.IsAlternativeProjectileSystemEnabled()) {
            // The alternative projectile system uses mine2Prototype; otherwise minePrototype is
            // used.
            MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.mine2Prototype, position, default(Quaternion), unit.state.player);
        }
        else {
            MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.minePrototype, position, default(Quaternion), unit.state.player);
        }

        unit.serverModel.OnWeaponShoot(weaponId, muzzleCounter);

        // The event carries the targetPoint argument, while the mine itself goes at the command's
        // TargetPoint.
        unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, playEffect, playShells, soundMode, damageType, targetPoint, null));
        unit.OnAfterShooting(gunner);
    }
}
