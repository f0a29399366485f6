/*
 * A serializable set of tuning values for one gunner, edited in the Unity inspector and stored
 * inside a GunnerPrototype asset. Its fields cover targeting rules, turret and elevation limits,
 * shooting conditions, links to other gunners and visual recoil. Field initializers give the
 * defaults for new instances, and the two helper methods at the end classify the targeting mode.
 */
using UnityEngine;
using System;
using Kite;

/// <summary>
/// Serializable lets Unity save this class as a nested field of the GunnerPrototype asset rather
/// than as its own object.
/// </summary>
[Serializable]
public class GunnerProperties 
{
    [Tooltip("This gunner can become primary when the actual primary runs out of ammo or becomes unoperational")]
    public bool                     primaryReserve;

    [Tooltip("This gunner is disabled when not primary")]
    public bool                     primaryExclusive;

    [Tooltip("This gunner can never assume the role of a primary gunner by default")]
    public bool                     secondaryOnly;
    
    [Tooltip("This gunner can never control the unit")]
    public bool                     nonAuthoritive;

    [Tooltip("This gunner can not target units other gunners of owner are alreadz targeting")]
    public bool                     exclusiveTargeting;

    [Tooltip("This gunner can not targeting when reload is in progress")]
    public bool                     disableTargetingWhenReloading;

    [Tooltip("Targeting: Passive - always shoot straight regardless of target position; PassiveNoTarget - same as passive, requires no target at all")]
    public TargetingMode            targetingMode;

    [Tooltip("Target Prioritization: HighestDPSAgainstTarget - prefer ones that can have the most damage done to (default); HighestDPSAgainstStrongestTarget - HighestDPSAgainstTarget combined with highest CURRENT HP")]
    public TargetingPriority        targetingPriority;

    [Tooltip("Turret rotation speed in deg/sec")]
    public float                    turretSpeed;

    /// <summary>
    /// Initializer values such as this one apply to newly created instances; an asset that has
    /// already been saved keeps its stored value.
    /// </summary>
    [Tooltip("Turret acceleration in deg/sec^2")]
    public float                    turretAcceleration = 40.0f;

    [Tooltip("Default alignment of weapon in degrees")]
    public float                    baseRotation;

    [Tooltip("Turret left rotation limit in degrees")]
    public float                    rotationLimitLeft;

    [Tooltip("Turret right rotation limit in degrees")]
    public float                    rotationLimitRight;

    [Tooltip("Turret rotation exclusion left threshold in degrees")]
    public float                    rotationExclusionLeft;

    [Tooltip("Turret rotation exclusion right threshold in degrees")]
    public float                    rotationExclusionRight;

    [Tooltip("Rotation of gun in degrees during transportation")]
    public float                    transportRotation;

    [Tooltip("Reset heading when out of combat?")]
    public bool                     resetPassiveHeading = true;

    [Tooltip("Validate weapon alignment at the point of projectile spawning inside this angle")]
    public float                    validShotAngle;

    [Tooltip("Allow shooting at directions diverging from weapon alignment by +/- degrees. Lower values work well with turret mounted weapons, use higher values fo fixed mounts")]
    public float                    alignmentTolerance = 5.0f;

    [Tooltip("If non-zero, cannot shoot while moving, have to wait amount of seconds after full stop")]
    public float                    postMovementPreparation;

    [Tooltip("Shooting weapon takes this amount of seconds, rending unit unable to execute other actions for the duration")]
    public float                    lockCommandTime;

    [Tooltip("Elevation of gun in degrees during transportation")]
    public float                    transportElevation;

    /// <summary>
    /// With the defaults, the barrel can move from 5 degrees below to 25 degrees above horizontal,
    /// a 30 degree span, at 30 degrees per second.
    /// </summary>
    [Tooltip("Minimum elevation of gun in degrees")]
    public float                    elevationMin = -5.0f;

    [Tooltip("Maximum elevation of gun in degrees")]
    public float                    elevationMax = 25;

    [Tooltip("Elevation speed of gun in deg/sec")]
    public float                    elevationSpeed = 30.0f;

    /// <summary>
    /// Any negative setting, not only -1, falls outside the range of real heights.
    /// </summary>
    [Tooltip("Used in aircraft to limit weapon use below a certain height (in meters). -1 means no limitation and should be used as default")]
    public float		            operativeHeight = -1.0f;

    public float                    attackAngleTangent;

    [Tooltip("Shoot ground attack to this height above ground")]
    public float                    aimAltitude;

    [Tooltip("Designates that all barrels shoot simultaneously")]
    public bool                     simultaneousShotBarrels;

    [Tooltip("Designates that all barrels recoil simultaneously")]
    public bool                     simultaneousBarrels;

    [Tooltip("Designates barrel scatters relate")]
    public ScatterMode              barrelScatter;

    [Tooltip("Offset of barrel when not deployed")]
    public float                    transportBarrelOffset;

    /// <summary>
    /// Header only adds a heading in the inspector and has no effect at runtime.
    /// </summary>
    [Header("Design!")]
    [Tooltip("Index of gunner this one is attached to. -1 if attached directly to body or has own turret")]
    public int                      parentGunner = -1;

    /// <summary>
    /// As with parentGunner, -1 is the sentinel for "no master".
    /// </summary>
    [Tooltip("Gunner has to attack master's target if any. Can choose own target if master has none, or master is undefined (-1)")]
    public int                      masterGunner = -1;

    [Tooltip("Number of crew needed to operate the weapon")]
    public int                      operatorCount = 1;

    [Tooltip("For more precise turret turning")]
    public bool                     useTurretPivotForAiming;

    [Header("Art!")]

    [Tooltip("Notification to animation, that standing stance animation is to be played in this gun position")]
    public bool                     standingPosition;

    [Tooltip("Offset target point")]
    public Vec2                     	targetOffset = Vec2.zero;

    [Tooltip("The power of the recoil effect of the weapon on the barrel")]
    public float                    	recoilImpulse = 25.0f;

    [Tooltip("The power of the recoil effect of the weapon on the unit suspension")]
    public float                    	recoilSuspensionImpulse = 3.0f;

    /// <summary>
    /// Returns true for every targeting mode except the three listed; PatrolPoint is excluded here
    /// even though the tooltip above does not mention it.
    /// </summary>
    internal bool IsActiveTargeting ()
    {
        return targetingMode != TargetingMode.Passive && targetingMode != TargetingMode.PassiveNoTarget && targetingMode != TargetingMode.PatrolPoint;
    }

    /// <summary>
    /// The two checks are independent: SubUnitOffset is not among the modes excluded by
    /// IsActiveTargeting, so a gunner in that mode counts as both actively targeting and
    /// manual-only.
    /// </summary>
    internal bool IsManualTargetingOnly ()
    {
        return targetingMode == TargetingMode.SubUnitOffset;
    }
}
