/*
 * Picks targets for dive bomber launches and gives up on any target that sits inside the range of
 * a countermeasure unit. ServerStart gathers human-owned huge units, other than the host, whose
 * watercraft type matches a countermeasure. ServerUpdate runs target selection only when there is
 * bomber ammo and the primary weapon is free. The chosen target receives a DeployBomber command.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

[Serializable]
public class DiveBomberProperties : WeaponHandlerProperties
{
    public AirStrikeCounterMeasure[] counterMeasures = new AirStrikeCounterMeasure[0];
}

public class DiveBomberHandler : WeaponHandler
{
    private DiveBomberProperties properties;

    private List<AirStrikeCounter> counters = new List<AirStrikeCounter>();

    private class AirStrikeCounter
    {
        internal ServerUnit counterUnit;

        internal float counterRangeSqr;
    }

    internal void ServerStart(ServerUnit host, DiveBomberProperties properties)
    {
        base.ServerStart(host, properties);
        this.properties = properties;

        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            if (unit != host && MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
            {
                foreach (AirStrikeCounterMeasure counterMeasure in this.properties.counterMeasures)
                {
                    // Only the first countermeasure matching the unit's type sets its range, so
                    // each unit is listed once.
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
        if(host.HasProperNavalAmmo(UnitCommandType.DeployBomber) && !host.IsPrimaryWeaponBusy())
            base.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        // Shoot sends a command only when attack is set; other calls do nothing.
        if (attack)
        {
            UnitCommand ucmd = new UnitCommand(UnitCommandType.DeployBomber);
            ucmd.targetUnit = target;
            host.ExecuteCommand(ucmd, true);
        }
    }

    protected override float GetPriorityModifier(WeaponHandler.FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        Vec2 targetPos = target.ServerPosition;
        // A target within range of any counter unit that is still alive gets -1, otherwise 1.
        // Destroyed counter units stay in the list but are skipped.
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

        return 1f;
    }
}
