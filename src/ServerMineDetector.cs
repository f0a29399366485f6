/*
 * Replaces firing with removal: when the gunner's command has a target unit, ShootProjectile
 * reports that unit's death to Mission, destroys it and completes the command. None of the
 * projectile arguments are used.
 */
using UnityEngine;

public class ServerMineDetector : ServerWeapon {
    public ServerMineDetector() {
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
        bool fragment)
    {
        if (gunner.CurrentCommand.TargetUnit != null) {
            // The death is reported before DestroyUnit, while the target reference is still
            // intact.
            MonoBehaviourSingleton<Mission>.instance.UnitDied(gunner.CurrentCommand.TargetUnit);
            gunner.CurrentCommand.TargetUnit.DestroyUnit(false);
            gunner.CompleteCommand(false);
        }

        gunner.CompleteCommand(false);
    }
}
