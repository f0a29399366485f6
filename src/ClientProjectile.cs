/*
 * Shows the client-side visuals of a server projectile. A static handler picks a model prefab from
 * the server projectile's flags, links the two objects, and then starts transform sync, trails and
 * tracers. GameLogic then calls ClientUpdate, which follows either the normal or the deflected
 * server transform. A deflection event swaps the trail and tracer for deflection variants.
 * Destruction detaches the effects, plays surface-specific impact effects, decals and explosion
 * force, returns any pooled model to its weapon and destroys the object. Init needs
 * serverProjectile already assigned, which OnCreateProjectile does before calling it.
 */
using System;
using UnityEngine;
using Kite;

public class ClientProjectile : MonoBehaviour
{
    public GameObject trailEffect;
    public GameObject tracerEffect;
    public GameObject tankHitEffect;
    public GameObject tankHitEffectWinter;
    public GameObject groundHitEffect;
    public GameObject groundHitEffectWinter;
    public GameObject waterHitEffect;
    public GameObject iceHitEffect;
    public GameObject sandHitEffect;
    public GameObject deflectionHitEffect;
    public GameObject deflectionTrailEffect;
    public GameObject deflectionTracerEffect;
    public GameObject buildingHitEffect;
    public GameObject infantryHitEffect;
    public Material groundImpactDecalMaterial;
    public float groundImpactDecalScale = 1;

    /// <summary>
    /// The simulation object this one mirrors, assigned only in OnCreateProjectile; every later
    /// method reads it or the prototype copied from it.
    /// </summary>
    ServerProjectile serverProjectile;
    internal ProjectilePrototype prototype;

    // Store pooled model so it can be returned after projectile is used
    private GameObject pooledObject;
    /// <summary>
    /// Set together with pooledObject only when AttachProjectileModel gets a non-null owner, and
    /// both are cleared once the model is handed back.
    /// </summary>
    private ClientWeapon poolOwner;

    /// <summary>
    /// Both server transforms are bound to this transform before the settings check, so sync works
    /// even when the early return skips trails and tracers.
    /// </summary>
    void Init()
    {
        prototype = serverProjectile.prototype;
        serverProjectile.serverTransform.ClientStart(transform);
        serverProjectile.serverTransformDeflected.ClientStart(transform);

        if(!GameplaySettings.helpCallingFlaresEnabled)
            return;

        // Non-bullet projectiles always get trails and tracers; a bullet gets them only when the
        // 5-unit sphere check at the launch or target position returns zero or less.
        bool showTrailsAndTracers = MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(serverProjectile.launchPos, 5) <= 0 || MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(serverProjectile.targetPos, 5) <= 0 || prototype.projectileType != ProjectileType.Bullet;
        if (showTrailsAndTracers)
        {
            if (trailEffect)
            {
                // Local simulation space is the default; only torpedoes fired by a gunner that is
                // not UnderWater switch to false, while underwater torpedoes keep it and have
                // their sound stopped at once.
                bool localSimSpace = true;
                // Torpedos should not follow parent
                if (prototype.ammo == AmmoType.Torpedo)
                {
                    if (serverProjectile.gunnerType == GunnerType.UnderWater)
                    {
                        localSimSpace = true;
                        SoundContainer sc = GetComponent<SoundContainer>();
                        if (sc)
                            sc.Stop();
                    }
                    else
                    {
                        localSimSpace = false;
                    }
                }
                // Trail and tracer are kept in fields so deflection and destruction can detach
                // them later.
                trail = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(trailEffect, transform, localSimSpace, false, true, false, true);
            }

            if (tracerEffect)
                tracer = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(tracerEffect, transform, true, false, true, false, true);
        }
    }

#region External events
    // Called by GameLogic
    internal static void OnCreateProjectile(OnCreateProjectileEvent ev)
    {
        // Model priority is gold, then fragment, then base prefab; a variant is used only when its
        // prefab is set, so a fragment with apcrDamage and a gold prefab gets the gold model.
        var spwn = ev.serverProjectile;
        GameObject model = null;

        // Pick appropriate model when tandem warhead projectiles that creates gold explosions
        if ((spwn.apcrDamage || spwn.improvedHEDamage) && spwn.prototype.goldProjectile != null)
        {
            model = spwn.prototype.goldProjectile;
        }
        else if (spwn.fragment && spwn.prototype.fragmentProjectile != null)
        {
            model = spwn.prototype.fragmentProjectile;
        }
        else
        {
            model = spwn.prototype.projectile;
        }

        var go = Instantiate(model, ev.position, ev.rotation);
        // Registering in clientProjectiles is what makes GameLogic drive ClientUpdate for this
        // projectile.
        go.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
        var proj = go.GetComponent<ClientProjectile>();
        MonoBehaviourSingleton<GameLogic>.instance.clientProjectiles.Add(proj);

        // Both links must exist before Init, which reads serverProjectile immediately.
        proj.serverProjectile = ev.serverProjectile;
        ev.serverProjectile.clientProjectile = proj;
        proj.Init();
    }

    /// <summary>
    /// The old trail is stopped at the contact point, and this object moves to the deflection pose
    /// before the new effects are created, so they start there. Without deflectionTrailEffect the
    /// trail stays null; without deflectionTracerEffect the old tracer keeps running. isDeflected
    /// switches ClientUpdate to the deflected transform.
    /// </summary>
    internal void OnDeflectProjectile(OnDeflectProjectileEvent ev)
    {

        MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(deflectionHitEffect, ev.position, ev.rotation);
        
        if (trail)
        {
            trail.transform.position = ev.position;
            Effect.DetachAndStop(trail);
            trail = null;
        }        

        if (deflectionTrailEffect)
        {
            transform.position = ev.position;
            transform.rotation = ev.rotation;
            trail = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(deflectionTrailEffect, transform, true, false, true, false, true);
        }

        if (deflectionTracerEffect)
        {
            // The tracer uses the clearing variant, unlike the trail above.
            Effect.DetachAndStopAndClear(tracer);
            transform.position = ev.position;
            transform.rotation = ev.rotation;
            tracer = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(deflectionTracerEffect, transform, true, false, true, false, true);
        }
        
        isDeflected = true;
    }

    // Called by ClientProjectile and GameLogic
    internal void OnDestroyProjectile(OnCollideProjectileEvent ev)
    {
        // ev may be null, in which case effects detach where they are and OnHitProjectile plays
        // nothing.
        if (trail)
        {
            if (ev != null)
                trail.transform.position = ev.position;

            Effect.DetachAndStop(trail);
        }

        if (tracer)
        {
            // Flame tracers are only stopped, while other tracers use the clearing variant.
            if (prototype.projectileType == ProjectileType.Flame)
                Effect.DetachAndStop(tracer);
            else
                Effect.DetachAndStopAndClear(tracer);
        }

        OnHitProjectile(ev);

        isDestroyed = true; // Used for catching the projectile during final HP state update if destroyed before receiving final position state
        // The pooled model is a child of this object (see AttachProjectileModel), so it is handed
        // back before Destroy, which also destroys children.
        ReturnObjectToPool();
        Destroy(gameObject);
    }

    // Called by ClientProjectile
    internal void OnHitProjectile(OnCollideProjectileEvent ev)
    {
        // Surfaces are tested in the order ground, water, ice, sand, building, vehicle, infantry,
        // and only the first match plays. Surface effects get a random yaw, while building,
        // vehicle and infantry effects use the event rotation. HE and Smoke set the flag passed to
        // every effect.
        if (ev != null)
        {
            // A result of zero or less skips the explosion force below.
            float explosionForceMultiplier = FeedbackPrototype.instance.GetExplosionForceStrength(serverProjectile.weaponPrototype.explosionForceType);

            bool he = prototype.projectileType == ProjectileType.HE || prototype.projectileType == ProjectileType.Smoke;

            if (ev.hitGround)
            {
                // The winter variant is used only when snow is enabled and that prefab is
                // assigned.
                if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && groundHitEffectWinter)
                    MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(groundHitEffectWinter, ev.position, Quaternion.Euler(0, UnityEngine.Random.Range(-180f, 180f), 0), true, true, false, he);
                else
                    MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(groundHitEffect, ev.position, Quaternion.Euler(0, UnityEngine.Random.Range(-180f, 180f), 0), true, true, false, he);

                float decalRotation = UnityEngine.Random.Range(-180f, 180f);
                // Decal size is scale × radius × 2, for example scale 1 and highExplosiveRadius 3
                // give 6.
                MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(groundImpactDecalMaterial, ev.position, decalRotation, groundImpactDecalScale * prototype.highExplosiveRadius * 2,
                                                                                    lifeTime:GameParams.EffectParams.impactDecalLifeTime);
                
            }
            else if (ev.hitWater)
            {
                MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(waterHitEffect, ev.position, Quaternion.Euler(0, UnityEngine.Random.Range(-180f, 180f), 0), true, true, false, he);
                // Water hits get no explosion force.
                explosionForceMultiplier = 0;
            }
            else if (ev.hitIce)
                MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(iceHitEffect, ev.position, Quaternion.Euler(0, UnityEngine.Random.Range(-180f, 180f), 0), true, true, false, he);
            else if (ev.hitSand)
                MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(sandHitEffect, ev.position, Quaternion.Euler(0, UnityEngine.Random.Range(-180f, 180f), 0), true, true, false, he);
            else if (ev.hitBuilding)
                MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(buildingHitEffect, ev.position, ev.rotation, true, true, false, he);
            else if (ev.hitVehicle)
            {
                if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && tankHitEffectWinter)
                    MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(tankHitEffectWinter, ev.position, ev.rotation, true, true, false, he);
                else
                    MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(tankHitEffect, ev.position, ev.rotation, true, true, false, he);
            }
            else if (ev.hitInfantry)
            {
                var effect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(infantryHitEffect, ev.position, ev.rotation, true, true, false, he);
                // The infantry effect is attached to the hit unit so it moves with it, and is
                // skipped if either is missing.
                if (effect && ev.targetUnit)
                {
                    effect.Attach(ev.targetUnit.transform, false, false);
                }
            }

            // Force radius is twice highExplosiveRadius, matching the decal size.
            if (explosionForceMultiplier > 0)
                Utils.AddExplosionForce(ev.position, 2 * prototype.highExplosiveRadius, explosionForceMultiplier);


            // A torpedo replays its trail at impact and stops its sound.
            if (prototype.ammo == AmmoType.Torpedo)
            {
                if (trail)
                    trail.PlayEffect();

                SoundContainer sc = GetComponent<SoundContainer>();
                if (sc)
                    sc.Stop();
            }
        }
    }
#endregion External events

    // Called by GameLogic
    internal void ClientUpdate()
    {
        // isDeflected is never reset, so after a deflection the normal transform is no longer
        // followed.
        if(isDeflected)
            serverProjectile.serverTransformDeflected.ClientUpdate();
        else
            serverProjectile.serverTransform.ClientUpdate();
    }

    /// <summary>
    /// The model is centred under this object. With a null owner, no pool reference is kept, so the
    /// model is destroyed along with this object.
    /// </summary>
    internal void AttachProjectileModel(GameObject pooledObject, ClientWeapon poolOwner)
    {
        pooledObject.SetActive(true);
        pooledObject.transform.parent = gameObject.transform;
        pooledObject.transform.localPosition = Vector3.zero;
        pooledObject.transform.localRotation = Quaternion.identity;

        if(poolOwner != null)
        {
            this.pooledObject = pooledObject;
            this.poolOwner = poolOwner;
        }
    }

    private void ReturnObjectToPool()
    {
        // Both fields are cleared after the return, so a second call does nothing.
        if (pooledObject != null && poolOwner != null)
        {
            poolOwner.ReturnObjectToPool(pooledObject);
            pooledObject = null;
            poolOwner = null;
        }
    }

    private bool isDeflected;
    internal bool isDestroyed;
    private Effect trail;
    private Effect tracer;
}
