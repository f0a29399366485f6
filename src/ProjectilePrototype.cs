/*
 * Serializable settings for a projectile type. Target checks work by bitmask intersection on
 * UnitType: a target qualifies when it shares any bit with primaryTarget or secondaryTargets. Init
 * caches whether a projectile prefab is assigned, and AmmoHelper adds an extension where only
 * Torpedo counts as owner ammo.
 */
using System;
using UnityEngine;

[Serializable]
public class ProjectilePrototype
{
    public ProjectileType projectileType;

    /// <summary>
    /// 2D traversing speed of the projectile (without elevation)
    /// </summary>
    [Tooltip("2D traversing speed of the projectile (without elevation)")]
    public float speed = 160.0f;

    /// <summary>
    /// Possible secondary targets
    /// </summary>
    [BitMask(typeof(UnitType)), Tooltip("Possible secondary targets")]
    public UnitType secondaryTargets;

    /// <summary>
    /// Shell/Projectile is preferred for this target
    /// </summary>
    [BitMask(typeof(UnitType)), Tooltip("Shell/Projectile is preferred for this target")]
    public UnitType primaryTarget = UnitType.Infantry;

    public int damage = 1;

    public int fragment = 1;

    public AmmoType ammo;

    public float highExplosiveRadius;

    public bool projectileDamage;

    public GameObject projectile;

    public GameObject goldProjectile;

    public GameObject fragmentProjectile;

    public bool alwaysVisible;

    /// <summary>
    /// Additional Options
    /// </summary>
    [BitMask(typeof(ProjectileProperties)), Tooltip("Additional Options")]
    public ProjectileProperties properties;

    public float baseGravity = 9.81f;

    public float muzzleSpeedInheritance;

    public float muzzleVerticalSpeedInheritance;

    public float stabilizationSpeed;

    public float additionalRotationPerFrame;

    public float maxEffectivenessDistance = -1.0f;

    public float detonationAltitude;

    public float ammoSupplyCost = 1.0f;

    public float underwaterDepth;

    public float underwaterSpeed;

    public float underwaterTurningSpeed;

    public float levelThreshold;

    public float levelSpeed;

    public bool isProjectilePrefabValid;


    public bool ValidatePrimaryTargetType(UnitType targetType)
    {
        // Any shared bit counts. With the default primaryTarget of Infantry, passing Infantry
        // returns true. A type without that bit passes ValidateTargetType only if it shares a bit
        // with secondaryTargets.
        return ((this.primaryTarget & targetType) != (UnitType) 0);
    }


    public bool ValidateTargetType(UnitType targetType)
    {
        return (  this.ValidatePrimaryTargetType(targetType)
               || (this.secondaryTargets & targetType) != (UnitType) 0);
    }


    public void Init()
    {
        // Unity's implicit bool conversion makes this false when the prefab is unassigned or
        // destroyed, so the flag records whether projectile can be used.
        this.isProjectilePrefabValid = this.projectile;
    }
};

public static class AmmoHelper
{
    public static bool IsOwnerAmmo(this AmmoType ammo)
    {
        return ammo == AmmoType.Torpedo;
    }
}
