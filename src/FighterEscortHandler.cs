/*
 * Picks targets for fighter escort launches and ranks them by how exposed they are to threat
 * units. ServerStart gathers human-owned huge units as threats by type and as counter units by
 * countermeasure type; one unit can be both. Shoot records when each target was last escorted.
 * GetPriorityModifier gives up on targets near counter units, raises the priority of targets over
 * time since their last escort, lowers it near threats, and returns an escort offset toward the
 * closest threat through predictedPos.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

[System.Serializable]
public class FighterEscortProperties : WeaponHandlerProperties
{
    public WatercraftType threatType;

    public float threatMinRange;

    public float threatMaxRange;

    public float threatScale;

    public float threatEscortOffset;

    public float priorityFalloffDuration = 40f;

	public float priorityFalloffScale;

    public AirStrikeCounterMeasure[] counterMeasures = new AirStrikeCounterMeasure[0];
}

public class FighterEscortHandler : WeaponHandler
{
    private FighterEscortProperties properties;

    private List<ServerUnit> threats = new List<ServerUnit>();

    private List<AirStrikeCounter> counters = new List<AirStrikeCounter>();

    private Dictionary<int, float> escortTimers = new Dictionary<int, float>();

    private class AirStrikeCounter
    {
        internal ServerUnit counterUnit;

        internal float counterRangeSqr;
    }

    internal void ServerStart(ServerUnit host, FighterEscortProperties properties)
    {
        base.ServerStart(host, properties);
        this.properties = properties;

        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            if (unit != host && MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
            {
                // Threat membership does not depend on the countermeasure match below.
                if (this.properties.threatType == unit.prototype.watercraftType)
                {
                    threats.Add(unit);
                }

                foreach (AirStrikeCounterMeasure counterMeasure in this.properties.counterMeasures)
                {
                    if (counterMeasure.counterType == unit.prototype.watercraftType)
                    {
                        counters.Add(new AirStrikeCounter() { counterUnit = unit, counterRangeSqr = Utils.Sqr(counterMeasure.counterRange) });
                        break;
                    }
                }
            }
        }
    }

	protected override void ServerUpdate()
	{
		if (host.HasProperNavalAmmo(UnitCommandType.DeployFighter) && !host.IsPrimaryWeaponBusy())
			base.ServerUpdate();
	}

	protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
	{
        if (attack)
        {
            // The deploy time per target feeds the priority change in GetPriorityModifier.
            escortTimers[target.unitIdx] = GameLogic.serverTime;
            UnitCommand ucmd = new UnitCommand(UnitCommandType.DeployFighter);
            ucmd.targetUnit = target;
            ucmd.targetPoint = targetPoint;
            host.ExecuteCommand(ucmd, true);
        }
	}

    protected override float GetPriorityModifier(WeaponHandler.FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        Vec2 targetPos = target.ServerPosition;
        foreach (AirStrikeCounter counter in counters)
        {
            if (counter.counterUnit.IsDeadOrDestroyed)
                continue;

            Vec2 counterPos = counter.counterUnit.ServerPosition;
            if ((counterPos - targetPos).sqrMagnitude < counter.counterRangeSqr)
            {
                return -1f;
            }
        }

        float priorityModifier = 1f;
        float escortTime;
        if (escortTimers.TryGetValue(target.unitIdx, out escortTime))
        {
            // With duration 40 and scale 0.5, a target escorted 20 seconds ago gets 1.25; the
            // increase stops at 1.5 after 40 seconds. Targets never escorted stay at 1.
            priorityModifier = 1f + Mathf.Clamp((GameLogic.serverTime - escortTime) / properties.priorityFalloffDuration, 0f, 1f) * properties.priorityFalloffScale;
        }

        float range = (properties.threatMaxRange - properties.threatMinRange);
        Vec2 offsetDir = Vec2.zero;
        float defensiveMultiplier = 1f;
        foreach (ServerUnit threat in threats)
        {
            if (threat.IsDeadOrDestroyed)
                continue;

            Vec2 offset = threat.ServerPosition - targetPos;
            float distance = offset.magnitude;
            // With min 100, max 500 and scale 0.8, a threat at 300 gives 1 − 0.5 × 0.8 = 0.6. At
            // min range or closer the value is 1 − scale, and at max range or beyond it is 1. The
            // lowest value wins.
            float multiplier = 1f - Mathf.Clamp(1f - (distance - properties.threatMinRange) / range, 0f, 1f) * properties.threatScale;
            if (multiplier < defensiveMultiplier)
            {
                defensiveMultiplier = multiplier;
                offset.Normalize();
                offsetDir = Vec2.Rotate(offset, -target.ServerYaw.degrees) * properties.threatEscortOffset;
            }
        }

        // predictedPos is replaced by the direction to the most threatening threat, in the
        // target's frame and scaled by threatEscortOffset. It stays zero when no threat lowers the
        // multiplier.
        predictedPos = offsetDir;

        return priorityModifier * defensiveMultiplier;
    }
}
