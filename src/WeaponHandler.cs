/*
 * Provides the shared target selection loop for server-side weapons. Properties and their target
 * categories are initialised once, filling each category with huge units of one watercraft type
 * that are AI-controlled when targetAI is set and human-controlled otherwise. The handler then
 * allocates a random modifier for each category target. Each in-sequence update that is off
 * cooldown scores every live target in range by distance, random bonus and a subclass modifier,
 * keeps the best, and calls Shoot with whether it is close enough to attack.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

[System.Serializable]
public class WeaponHandlerTargetCategory
{
    public WatercraftType targetType;
    public AircraftType airTargetType;

    public float minRange;
    public float maxRange;
    public float attackRange;

    public float basePriority;

    public float randomRange;
    
    public bool targetAI;

    /// <summary>
    /// Filled once at start; dead units stay listed and are skipped during selection.
    /// </summary>
    internal List<ServerUnit> targets = new List<ServerUnit>();

    internal void ServerStart()
    {
        foreach (var hugeUnit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            // Keeps AI units when targetAI is true and human units when it is false.
            var ok = (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(hugeUnit.state.player) != targetAI);

            if (hugeUnit.prototype.watercraftType == targetType && ok)
                targets.Add(hugeUnit);
        }
    }
}

[System.Serializable]
public class WeaponHandlerProperties
{
    public float shotCooldown;
    public float reRandomInterval;
    public WeaponPrototype referenceWeapon;
    public WeaponHandlerTargetCategory[] targetCategories;
    public float predictionFactor = 1.0f;
    public bool inversePriority;

    /// <summary>
    /// Guards against repeat initialisation, which would otherwise add each category's targets
    /// again.
    /// </summary>
    internal bool initilized;

    internal float inversePredictionSpeed;

    internal virtual void ServerStart()
    {
        if (initilized)
            return;

        initilized = true;

        // Seconds per metre of projectile travel; it stays 0 without a usable reference weapon.
        if (referenceWeapon && referenceWeapon.projectiles.Length > 0)
            inversePredictionSpeed = referenceWeapon.projectiles[0].speed>0 ? 1/referenceWeapon.projectiles[0].speed : 0;

        foreach (var targetCategory in targetCategories)
        {
            targetCategory.ServerStart();
        }
    }
}

public class WeaponHandler
{
    protected WeaponHandlerProperties byp;
    protected ServerUnit host;
    /// <summary>
    /// Server time before which no new target selection happens; it is set only after an attack.
    /// </summary>
    internal float nextShotTime;
    float nextRandomTime;
    /// <summary>
    /// Random bonus per category and per target, indexed like targetCategories[i].targets[k].
    /// </summary>
    internal float[][] targetModifiers;

    /// <summary>
    /// properties.ServerStart must run before the arrays are sized, since the target lists are only
    /// filled there.
    /// </summary>
    protected void ServerStart(ServerUnit host, WeaponHandlerProperties properties)
    {
        this.host = host;
        
        this.byp = properties;
        properties.ServerStart();

        host.weaponHandlers.Add(this);

        this.targetModifiers = new float[properties.targetCategories.Length][];

        for (int i = 0, e = targetModifiers.Length; i < e; ++i)
        {
            targetModifiers[i] = new float[properties.targetCategories[i].targets.Count];
        }
    }

    /// <summary>
    /// At most once per reRandomInterval, redraws each modifier between 0 and the category's
    /// randomRange; the bonus later scales priority by 1 + modifier.
    /// </summary>
    void ReRandomize()
    {
        if (byp.reRandomInterval == 0 && targetModifiers == null)
            return;

        if (nextRandomTime > GameLogic.serverTime)
            return;

        nextRandomTime = GameLogic.serverTime + byp.reRandomInterval;

        for (int i = 0, e = targetModifiers.Length; i < e; ++i)
        {
            for(int j = 0, f = targetModifiers[i].Length; j < f; ++j )
                targetModifiers[i][j] = ServerRandom.Range(0, byp.targetCategories[i].randomRange);
        }
    }

    /// <summary>
    /// Runs full selection only when the two sequence numbers match; other frames go to
    /// OutOfSequenceServerUpdate.
    /// </summary>
    internal void ServerUpdate(int frameSequence, int sequenceId)
    {
        if (host.IsDeadOrDestroyed)
            return;

        if (frameSequence != sequenceId)
        {
            OutOfSequenceServerUpdate();
            return;
        }

        ServerUpdate();
    }

    protected bool IsWaiting()
    {
        return nextShotTime > GameLogic.serverTime;
    }

    protected virtual void ServerUpdate()
    {
        if (IsWaiting())
            return;

        ReRandomize();

        ServerUnit bestTarget = null;
        Vec2 bestTargetPoint = Vec2.zero;
        // In normal mode any priority at or above 0 can win against this start value; in inverse
        // mode any value below float.MaxValue can.
        float bestPriority = byp.inversePriority ? float.MaxValue : 0.0f;
        bool canAttack = false;

        var shootPos = host.ServerPosition;

        var fc = CreateFilterContext();

        for(int i = 0, e = byp.targetCategories.Length; i < e; ++i)
        {
            var targetCategory = byp.targetCategories[i];

            var rangeSpan = targetCategory.maxRange - targetCategory.minRange;

            for (int k = 0, m = targetCategory.targets.Count; k < m; ++k)
            {
                var target = targetCategory.targets[k];

                if (target == null || target.IsDeadOrDestroyed)
                    continue;

                var distance = (target.ServerPosition - host.ServerPosition).magnitude;

                if (distance > targetCategory.maxRange)
                    continue;

                var predictedPos = (Vec2) GetPredictedTargetPosition(target, shootPos);
                // Priority falls linearly from basePriority at minRange to 0 at maxRange, clamped.
                // With min 100, max 1100 and distance 600 it is half of basePriority, and anything
                // closer than minRange counts as full.
                var priority = targetCategory.basePriority * Mathf.Clamp(1 - (distance - targetCategory.minRange) / rangeSpan, 0, 1);

                if (targetModifiers != null)
                    priority *= (1 + targetModifiers[i][k]);

                // Zero or negative priorities are skipped before the subclass modifier runs.
                if (priority <= 0)
                    continue;

                priority *= GetPriorityModifier(fc, target, ref predictedPos);

                // The candidate wins when it is at least as good in normal mode, so ties go to the
                // later target, or strictly lower in inverse mode.
                if ((priority < bestPriority) == byp.inversePriority)
                {
                    bestTarget = target;
                    bestTargetPoint = predictedPos;
                    bestPriority = priority;
                    // Attack is decided by the chosen target's own category attackRange.
                    canAttack = distance < targetCategory.attackRange;
                }
            }
        }
        
        if (bestTarget != null)
        {
            // The cooldown starts only on an attack, so aiming repeats every update.
            if (canAttack)
                nextShotTime = GameLogic.serverTime + byp.shotCooldown;

            Shoot(bestTarget, bestTargetPoint, canAttack);
        }
    }

    protected virtual void OutOfSequenceServerUpdate()
    {}

    protected void ResetShot()
    {
        nextShotTime = 0;
    }

    protected virtual FilterContext CreateFilterContext()
    {
        return new FilterContext();
    }

    protected virtual float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        return 1;
    }

    protected virtual void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {}

    /// <summary>
    /// Default prediction goes to Gunner, using projectile speed and predictionFactor.
    /// </summary>
    internal virtual Vector3 GetPredictedTargetPosition(ServerUnit target, Vector3 shootPos)
    {
        return Gunner.GetPredictedTargetPosition(target, shootPos, byp.inversePredictionSpeed, byp.predictionFactor);
    }

    protected class FilterContext
    {}
}
