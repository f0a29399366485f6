/*
 * Drives a watercraft's water effects and engine sound from its driver state on every movement
 * update. ClientStart collects effect anchors from child transforms by name, then marks a unit
 * that is already dead as dead and sinking. UpdateMovementEffects then decides on each call which
 * groups to play or stop: foam, exhaust and a back splash while moving forward, bow and side
 * splashes when speed input is above 0.8, idle effects whenever the craft is not sinking, and a
 * sink effect inside a timed window. Play methods create an effect only while its handle is empty,
 * and stop methods null the handle so the next play call creates a new one. AlignEffectsToWater
 * runs last on every call and snaps each live effect onto the wave surface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WatercraftFeedback : VehicleFeedback
{
    /// <summary>
    /// Spawned by OnRampOpened at the ramp position, unattached, and only when that point is water.
    /// </summary>
    public GameObject watercraftRampOpenedSplashEffectPrefab;

    /// <summary>
    /// Foam effects are attached to the middle anchor and exist only while the craft moves forward
    /// without braking.
    /// </summary>
    private Effect backFoamEffect;
    private Effect leftFoamEffect;
    private Effect rightFoamEffect;
    /// <summary>
    /// Holds one movement exhaust effect per exhaust anchor. PlayMovementEffects spawns the whole
    /// set only when this list is empty, and StopMovementEffects clears it.
    /// </summary>
    private List<Effect> exhaustMovementEffects = new List<Effect>();

    /// <summary>
    /// The back splash belongs to the engine-splash group; the front, left and right splashes
    /// belong to the high-speed group.
    /// </summary>
    private Effect backSplashEffect;
    private Effect frontSplashEffect;
    private Effect leftSplashEffect;
    private Effect rightSplashEffect;

    /// <summary>
    /// The left and right idle effects reuse the left and right splash anchors, not anchors of
    /// their own.
    /// </summary>
    private Effect middleIdleEffect;
    private Effect leftIdleEffect;
    private Effect rightIdleEffect;
    private List<Effect> exhaustIdleEffects = new List<Effect>();

    private Effect sinkEffect;

    /// <summary>
    /// Found by exact child name in ClientStart. Any of these can stay null if the model has no
    /// such child, and every play method then skips the effects that need it.
    /// </summary>
    private Transform backSplashEffectTransform;
    private Transform frontSplashEffectTransform;
    private Transform leftSplashEffectTransform;
    private Transform rightSplashEffectTransform;
    private Transform middleIdleEffectTransform;

    /// <summary>
    /// Holds every child whose name starts with "exhaust_", in GetComponentsInChildren order.
    /// </summary>
    private List<Transform> exhaustTransforms = new List<Transform>();

    /// <summary>
    /// Counts movement updates rather than seconds: it grows by 0.05 per sinking update and is
    /// compared with the prototype's sinkStartTime and sinkEndTime.
    /// </summary>
    private float sinkingTimer;

    internal override void ClientStart()
    {
        base.ClientStart();

        // GetComponentsInChildren also returns this object's own transform. If several children
        // share an anchor name, the last one found wins.
        foreach (var transform in GetComponentsInChildren<Transform>())
        {
            if (transform.name == "effect_b")
            {
                backSplashEffectTransform = transform;
            }

            if (transform.name == "effect_f")
            {
                frontSplashEffectTransform = transform;
            }

            if (transform.name == "effect_l")
            {
                leftSplashEffectTransform = transform;
            }

            if (transform.name == "effect_r")
            {
                rightSplashEffectTransform = transform;
            }

            if (transform.name == "effect_m")
            {
                middleIdleEffectTransform = transform;
            }

            if (transform.name.StartsWith("exhaust_"))
            {
                exhaustTransforms.Add(transform);
            }
        }

        // Runs after the anchor scan, so the dead-state flags are in place before the first
        // movement update.
        PrepareDead();
    }

    protected void PrepareDead()
    {
        // Setting the timer to sinkEndTime puts an already-dead unit at the end of the sink
        // window, so none of the window is left ahead of it.
        if (unit.isDead)
        {
            isDead = true;
            sinking = true;
            sinkingTimer = unit.prototype.feedback.sinkEndTime;
        }
    }

    protected override void UpdateMovementEffects()
    {
        // Speeds are ratios to maxMoveSpeed. For example, a compositeSpeed of 5 with a
        // maxMoveSpeed of 10 gives 0.5.
        var vehicleSpeed = unit.state.currentDriverState.compositeSpeed / unit.state.currentDriverState.maxMoveSpeed;
        // This holds the same ratio as trackPitch on the next line. This copy gates the high-speed
        // splashes, and trackPitch sets the track loop volume.
        var vehicleAccelerationInput = unit.state.currentDriverState.movementSpeed / unit.state.currentDriverState.maxMoveSpeed;
        var trackPitch = unit.state.currentDriverState.movementSpeed / unit.state.currentDriverState.maxMoveSpeed;
        var isBraking = unit.state.currentDriverState.reverseProcessed;
        // The first argument is twice the speed ratio with a floor of 0.15. A ratio of 0.5 gives
        // 1.0, while a ratio of 0.05 gives 0.1, which is raised to 0.15.
        UpdateEngineSound(Mathf.Max(2.0f * vehicleSpeed, 0.15f), trackPitch, 0.0f, 0.5f);

        // While the craft is hidden or dead, StopEffects runs instead. It stops the movement,
        // splash and idle effects but not the sink effect.
        if (isVisibleByVisibilitySystem && !isDead)
        {
            if (IsMoving() && !sinking)
            {
                // While reverseProcessed is set, the movement and splash effects are stopped even
                // though the craft is still moving.
                if (!isBraking)
                {
                    PlayMovementEffects();
                    PlayEngineSplashEffect();

                    // The bow and side splashes need more than 80% of max speed input. At 0.8 or
                    // below they are torn down.
                    if (vehicleAccelerationInput > 0.8f)
                    {
                        PlayHighSpeedMovementEffects();
                    }
                    else
                    {
                        StopHighSpeedMovementEffects();
                    }
                }
                else
                {
                    StopMovementEffects();
                    StopEngineSplashEffect();
                    StopHighSpeedMovementEffects();
                }

                if (tracksSoundContainer != null)
                {
                    // Volume is tracksBaseVolume times trackPitch clamped to 0.1 to 1. A
                    // trackPitch of 0.05 still plays at 0.1 times the base volume.
                    tracksSoundContainer.UpdatePooledLoop(transform, true, tracksBaseVolume * Mathf.Clamp(trackPitch, 0.1f, 1.0f), 1.0f + pitchVersion, true);
                }
            }
            else
            {
                StopMovementEffects();
                StopEngineSplashEffect();
                StopHighSpeedMovementEffects();

                if (tracksSoundContainer != null)
                {
                    tracksSoundContainer.UpdatePooledLoop(transform, false, 0.0f, 0.0f, false);
                }
            }

            // Idle effects are not tied to movement, so while afloat they play alongside the
            // movement effects.
            if (!sinking)
            {
                PlayIdleEffects();
            }
            else
            {
                // Starting from 0, a sinkStartTime of 1.0 is reached after 20 sinking updates.
                sinkingTimer += 0.05f;
                // The window is half-open. When the timer equals sinkEndTime exactly, neither
                // branch runs and an existing sink effect stays for that update.
                if (unit.prototype.feedback.sinkStartTime <= sinkingTimer && sinkingTimer < unit.prototype.feedback.sinkEndTime)
                {
                    PlaySinkEffects();
                }
                else if (unit.prototype.feedback.sinkEndTime < sinkingTimer)
                {
                    StopSinkEffects();
                }
            }
        }
        else
        {
            StopEffects();
        }

        // Runs in every branch. In the hidden or dead branch all non-sink handles are already
        // null, so only a sink effect can still be moved.
        AlignEffectsToWater();
    }

    internal override void OnRampOpened(Vector3 position)
    {
        base.OnRampOpened(position);

        // Uses identity rotation and no parent, so the splash stays where the ramp opened.
        if (isVisibleByVisibilitySystem && TerrainManager.Instance.IsWater(position))
        {
            MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(watercraftRampOpenedSplashEffectPrefab, position, Quaternion.identity);
        }
    }

    /// <summary>
    /// Each stop method detaches and stops an effect, then nulls its handle or clears its list, so
    /// the matching play method creates the effect again next time.
    /// </summary>
    private void StopMovementEffects()
    {
        Effect.DetachAndStop(backFoamEffect);
        backFoamEffect = null;

        Effect.DetachAndStop(leftFoamEffect);
        leftFoamEffect = null;

        Effect.DetachAndStop(rightFoamEffect);
        rightFoamEffect = null;

        Effect.DetachAndStop(exhaustMovementEffects);
        exhaustMovementEffects.Clear();
    }

    private void StopEngineSplashEffect()
    {
        Effect.DetachAndStop(backSplashEffect);
        backSplashEffect = null;
    }

    private void StopHighSpeedMovementEffects()
    {
        Effect.DetachAndStop(frontSplashEffect);
        frontSplashEffect = null;

        Effect.DetachAndStop(leftSplashEffect);
        leftSplashEffect = null;

        Effect.DetachAndStop(rightSplashEffect);
        rightSplashEffect = null;
    }

    private void StopIdleEffects()
    {
        Effect.DetachAndStop(rightIdleEffect);
        rightIdleEffect = null;

        Effect.DetachAndStop(middleIdleEffect);
        middleIdleEffect = null;

        Effect.DetachAndStop(leftIdleEffect);
        leftIdleEffect = null;

        Effect.DetachAndStop(exhaustIdleEffects);
        exhaustIdleEffects.Clear();
    }

    private void StopSinkEffects()
    {
        Effect.DetachAndStop(sinkEffect);
        sinkEffect = null;
    }

    private void StopEffects()
    {
        StopMovementEffects();
        StopEngineSplashEffect();
        StopHighSpeedMovementEffects();
        StopIdleEffects();
    }

    /// <summary>
    /// StopEffects leaves the sink effect running, so this release path does not touch it.
    /// </summary>
    protected override void ReleaseAllEffects()
    {
        base.ReleaseAllEffects();
        StopEffects();
    }

    private void PlayMovementEffects()
    {
        // Each effect is created only when its handle is empty, its prefab is set in the prototype
        // and its anchor was found. Repeated calls while moving therefore add no duplicates.
        if (!backFoamEffect && unit.prototype.feedback.watercraftBackFoamEffectPrefab && middleIdleEffectTransform)
        {
            backFoamEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftBackFoamEffectPrefab, middleIdleEffectTransform);
            // Shifts the foam along the anchor's local forward axis by the prototype offset.
            // AlignEffectsToWater later overwrites the world position on every update.
            backFoamEffect.transform.localPosition += Vector3.forward * unit.prototype.feedback.watercraftBackFoamEffectOffset;
        }

        if (!leftFoamEffect && unit.prototype.feedback.watercraftLeftFoamEffectPrefab && middleIdleEffectTransform)
        {
            leftFoamEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftLeftFoamEffectPrefab, middleIdleEffectTransform);
            leftFoamEffect.transform.localPosition += Vector3.forward * unit.prototype.feedback.watercraftSideFoamEffectOffset;
        }

        if (!rightFoamEffect && unit.prototype.feedback.watercraftRightFoamEffectPrefab && middleIdleEffectTransform)
        {
            rightFoamEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftRightFoamEffectPrefab, middleIdleEffectTransform);
            rightFoamEffect.transform.localPosition += Vector3.forward * unit.prototype.feedback.watercraftSideFoamEffectOffset;
        }

        // Exhausts are spawned as a full set, one per anchor, and only when none exist. The prefab
        // is not checked here.
        if (exhaustMovementEffects.Count == 0)
        {
            foreach (var exhaustTransform in exhaustTransforms)
            {
                exhaustMovementEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftExhaustEffectPrefab, exhaustTransform));
            }
        }
    }

    private void PlayEngineSplashEffect()
    {
        if (!backSplashEffect && unit.prototype.feedback.watercraftBackSplashEffectPrefab && backSplashEffectTransform)
        {
            backSplashEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftBackSplashEffectPrefab, backSplashEffectTransform);
        }

        // The back splash is kept alive and only its emission is toggled. It emits while the
        // anchor height plus the detection offset is at or below the wave height there. For
        // example, an anchor y of 0.2 with offset 0.1 against a wave at 0.25 gives 0.3 > 0.25, so
        // it counts as above water and emission stops.
        if (backSplashEffect)
        {
            var aboveWater = backSplashEffectTransform.position.y + unit.prototype.feedback.watercraftBackSplashDetectionOffset > TerrainManager.AlignToWaterWithWaves(backSplashEffectTransform.position).y;
            if (aboveWater)
            {
                if (backSplashEffect.IsEmitting())
                {
                    backSplashEffect.StopEffect(false);
                }
            }
            else
            {
                if (!backSplashEffect.IsEmitting())
                {
                    backSplashEffect.PlayEffect();
                }
            }
        }
    }

    private void PlayHighSpeedMovementEffects()
    {
        if (!frontSplashEffect && unit.prototype.feedback.watercraftFrontSplashEffectPrefab && frontSplashEffectTransform)
        {
            frontSplashEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftFrontSplashEffectPrefab, frontSplashEffectTransform);
        }

        // Uses the same water test as the back splash, with the front detection offset.
        if (frontSplashEffect)
        {
            var aboveWater = frontSplashEffectTransform.position.y + unit.prototype.feedback.watercraftFrontSplashDetectionOffset > TerrainManager.AlignToWaterWithWaves(frontSplashEffectTransform.position).y;
            if (aboveWater)
            {
                if (frontSplashEffect.IsEmitting())
                {
                    frontSplashEffect.StopEffect(false);
                }
            }
            else
            {
                if (!frontSplashEffect.IsEmitting())
                {
                    frontSplashEffect.PlayEffect();
                }
            }
        }

        // The side splashes get no water-height test; they play as long as the high-speed branch
        // keeps them alive.
        if (!leftSplashEffect && unit.prototype.feedback.watercraftLeftSplashEffectPrefab && leftSplashEffectTransform)
        {
            leftSplashEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftLeftSplashEffectPrefab, leftSplashEffectTransform);
        }

        if (!rightSplashEffect && unit.prototype.feedback.watercraftRightSplashEffectPrefab && rightSplashEffectTransform)
        {
            rightSplashEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftRightSplashEffectPrefab, rightSplashEffectTransform);
        }
    }

    private void PlayIdleEffects()
    {
        if (!middleIdleEffect && unit.prototype.feedback.watercraftMiddleIdleEffectPrefab && middleIdleEffectTransform)
        {
            middleIdleEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftMiddleIdleEffectPrefab, middleIdleEffectTransform);
        }

        // The side idle effects use the left and right splash anchors, so they need those anchors
        // to exist.
        if (!leftIdleEffect && unit.prototype.feedback.watercraftLeftIdleEffectPrefab && leftSplashEffectTransform)
        {
            leftIdleEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftLeftIdleEffectPrefab, leftSplashEffectTransform);
        }

        if (!rightIdleEffect && unit.prototype.feedback.watercraftRightIdleEffectPrefab && rightSplashEffectTransform)
        {
            rightIdleEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftRightIdleEffectPrefab, rightSplashEffectTransform);
        }

        // Idle exhausts follow the same all-or-nothing rule as the movement exhausts, using their
        // own list and prefab.
        if (exhaustIdleEffects.Count == 0)
        {
            foreach (var exhaustTransform in exhaustTransforms)
            {
                exhaustIdleEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftExhaustIdleEffectPrefab, exhaustTransform));
            }
        }
    }

    private void PlaySinkEffects()
    {
        // Created once inside the sink window; the handle is nulled only by StopSinkEffects after
        // the window ends.
        if (!sinkEffect && unit.prototype.feedback.watercraftSinkEffectPrefab && middleIdleEffectTransform)
        {
            sinkEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(unit.prototype.feedback.watercraftSinkEffectPrefab, middleIdleEffectTransform);
        }
    }

    /// <summary>
    /// Moves each live effect to the point TerrainManager.AlignToWaterWithWaves returns for its
    /// anchor position, so the effects follow the waves rather than the hull.
    /// </summary>
    private void AlignEffectsToWater()
    {
        if (backFoamEffect)
        {
            // Foam positions are rebuilt from the middle anchor plus its world forward direction
            // times the prototype offset. This matches the local offset applied when the foam was
            // created.
            backFoamEffect.transform.position = TerrainManager.AlignToWaterWithWaves(middleIdleEffectTransform.position + middleIdleEffectTransform.forward * unit.prototype.feedback.watercraftBackFoamEffectOffset);
        }

        if (leftFoamEffect)
        {
            leftFoamEffect.transform.position = TerrainManager.AlignToWaterWithWaves(middleIdleEffectTransform.position + middleIdleEffectTransform.forward * unit.prototype.feedback.watercraftSideFoamEffectOffset);
        }

        if (rightFoamEffect)
        {
            // The left and right foam use the same side offset from the same anchor, so both sit
            // at one point and differ only by prefab.
            rightFoamEffect.transform.position = TerrainManager.AlignToWaterWithWaves(middleIdleEffectTransform.position + middleIdleEffectTransform.forward * unit.prototype.feedback.watercraftSideFoamEffectOffset);
        }

        if (backSplashEffect)
        {
            backSplashEffect.transform.position = TerrainManager.AlignToWaterWithWaves(backSplashEffectTransform.position);
        }

        if (frontSplashEffect)
        {
            frontSplashEffect.transform.position = TerrainManager.AlignToWaterWithWaves(frontSplashEffectTransform.position);
        }

        if (leftSplashEffect)
        {
            leftSplashEffect.transform.position = TerrainManager.AlignToWaterWithWaves(leftSplashEffectTransform.position);
        }

        if (rightSplashEffect)
        {
            rightSplashEffect.transform.position = TerrainManager.AlignToWaterWithWaves(rightSplashEffectTransform.position);
        }

        if (middleIdleEffect)
        {
            middleIdleEffect.transform.position = TerrainManager.AlignToWaterWithWaves(middleIdleEffectTransform.position);
        }

        if (leftIdleEffect)
        {
            leftIdleEffect.transform.position = TerrainManager.AlignToWaterWithWaves(leftSplashEffectTransform.position);
        }

        if (rightIdleEffect)
        {
            rightIdleEffect.transform.position = TerrainManager.AlignToWaterWithWaves(rightSplashEffectTransform.position);
        }

        if (sinkEffect)
        {
            sinkEffect.transform.position = TerrainManager.AlignToWaterWithWaves(middleIdleEffectTransform.position);
        }
    }
}
