/*
 * Holds the design, art and audio settings of one weapon as an editor asset: aiming, range,
 * scatter, burst and timing values, effect prefabs and shot sounds. IsAttackingType sorts weapons
 * by gunner type. Init copies the asset name into weaponName and initializes each non-null
 * projectile prototype, so Init must run before weaponName is read.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;

public class WeaponPrototype : ScriptableObject {
	[Header("Design!")]
	public GunnerType gunnerType;
	public WeaponType weaponType;

	[Tooltip("This flag allows a gun to operate as primary even if not auto-cast by player")]
	public bool manualPrimaryGun;

	[Tooltip("Do not auto-correct trajectory towards target regardless of being a direct hit weapon")]
	public bool skipTargetAutoCorrection;

	[Tooltip("Is this weapon automatically used by player units? False is useful for limited resources, like grenades. Default: true")]
	public bool autocastByPlayer = true;
	[Tooltip("Predict target movement at aiming and launching regardless of gunner type")]
	public float predictionFactor;
	[Tooltip("Modify chance against stationary target")]
	public float aim = 1.0f;
	[Tooltip("Modify chance against moving target")]
	public float track = 1.0f;
	public float reshotTime = 2.0f;
	public float reloadTime = 3.0f;

	/// <summary>
	/// With the defaults, ground targets are engaged from 10 out to 200, and aerial targets only
	/// out to 100.
	/// </summary>
	[Header("Range")]
	public float maxRange = 200f;
	public float maxAerialRange = 100f;
	public float minRange = 10f;
	public float targetingRange = 20f;

	[Header("Scatter")]
	public float scatter = 10f;
	public int zeroShotCount = 5;
	public float minScatter = 5;

	/// <summary>
	/// With the defaults, a burst is a single shot with burstInterval 0.2, and variableBursts is
	/// off.
	/// </summary>
	[Header("Burst")]
	public int burstCount = 1;

	public int maxVariableBurstCountDifference = 1;
	public float burstInterval = 0.2f;

	public ProjectilePrototype[] projectiles;

	[Header("Timing")]
	public float preShotTime;
	public int reloadAfterShotNumber = 0;
	public float postShotTime;

	public float attackAngle;
	public float zeroScatter;

	public bool variableBursts;

	[Header("EffectOverride")]
	public float effectOverride;

	[Header("Art!")]
	public GameObject customModel;

	[Tooltip("The model to display when the weapon is carried (e.g. packed heavy machine gun).")]
	public GameObject packedWeaponModel;

	public GameObject shotEffect;
	public GameObject shotEffectOnGround;
	public GameObject shotEffectOnGroundRain;
	public GameObject shotEffectOnGroundWinter;
	public GameObject shotEffectOnGroundInWater;
	public ShotEffectOnGroundPositionMode shotEffectOnGroundPositionMode = ShotEffectOnGroundPositionMode.ALIMENTED;
	[Tooltip("Offset of shell effect source from muzzle point")]
	public float shellSourceOffset = 0.5f;
	public GameObject emptyShellEffect;
	public bool playEffectAtEachShot;
	public bool stopEffectAtBurstEnd;
	public bool playShellsEffectAtEachShot;
	public bool playShootAnimation;
	public bool hideModelWhenEmpty;
	public bool pooledMultiUseProjectile;

	public AudioClip[] shotSounds;
	public AudioClip[] shortBurstSounds;
	public AudioClip[] longBurstSounds;
	public AudioClip[] preShotSounds;
	public AudioClip[] burstEndSounds;
	public AudioMixerGroup shotMixerGroup;
	public SoundPool.SoundClass shotSoundGroup;

	/// <summary>
	/// Range attributes limit these sliders in the Inspector; the default pitch band of 0.9 to 1.1
	/// sits inside the 0 to 2 limit.
	/// </summary>
	[Range(0,1)]
	public float shotVolume = 1.0f;
	public float shotMinDist = 50f;
	public float shotMaxDist = 300f;
	[Range(0.5f, 2.0f)]
	public float priorityShift = 1.0f;
	[Range(0.0f, 2.0f)]
	public float minPitch = 0.9f;
	[Range(0.0f, 2.0f)]
	public float maxPitch = 1.1f;

	public bool useLowPassCurve = false;

	[ConditionalHide("useLowPassCurve", true)]
	public AnimationCurve lowPassCurve;


	public bool playSoundAtEachShot;

    [Tooltip("Playing the sound X sec before the actual shot (can be only used when preshot-time is at least this long)")]
    public float playSoundInAdvaceAmount;

    [Tooltip("Used to specify physics explosion force strength")]
    public ExplosionForceType explosionForceType;

    /// <summary>
    /// Empty public constructor; Unity creates ScriptableObjects through CreateInstance or asset
    /// loading, and the field initializers supply the defaults.
    /// </summary>
    public WeaponPrototype () {
	}


	/// <summary>
	/// Returns true only for the seven gunner types listed, Direct through BanzaiCharge; every
	/// other GunnerType value returns false.
	/// </summary>
	public bool IsAttackingType () {
		if ( gunnerType == GunnerType.Direct
			|| gunnerType == GunnerType.IndirectFire
			|| gunnerType == GunnerType.Bomb
			|| gunnerType == GunnerType.RocketPropulsion 
			|| gunnerType == GunnerType.Grenade 
			|| gunnerType == GunnerType.Mine
			|| gunnerType == GunnerType.BanzaiCharge ) {
			return true;
		}

		return false;
	}

	public void Init () {
		// Copies the asset name first, so weaponName is set even when there are no projectiles.
		weaponName = name;
		// A null projectiles array ends Init early; null entries inside the array are skipped.
		if ( projectiles == null )
			return;
		foreach ( ProjectilePrototype p in projectiles) {
			if ( p != null) {
				p.Init();			
			}
		}
	}
	/// <summary>
	/// Unity does not serialize this internal field, so it stays unset until Init runs.
	/// </summary>
	internal string weaponName;
}
