/*
 * Fires flak barrages at airborne units owned by human players. Each update, unless the host is
 * busy or waiting, the properties refill every target category with the units of its aircraft
 * type. Target selection from the base class then runs, and an attack shot issues
 * StartFlakBarrage.
 */
using System;
using Kite;
using UnityEngine;

[Serializable]
public class FLAKHandlerProperties : WeaponHandlerProperties
{
    internal void Update()
    {
        foreach (WeaponHandlerTargetCategory category in targetCategories)
        {
            // Lists are cleared first so units from the previous update do not remain.
            category.targets.Clear();
        }

        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.airborneUnits)
        {
            if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
            {
                foreach (WeaponHandlerTargetCategory category in targetCategories)
                {
                    if (unit.aircraftType == category.airTargetType)
                    {
                        // A unit goes into every category whose aircraft type matches, not only
                        // the first.
                        category.targets.Add(unit);
                    }
                }
            }
        }
    }
}

public class FLAKHandler : WeaponHandler
{
    private FLAKHandlerProperties properties;

    internal void ServerStart(ServerUnit host, FLAKHandlerProperties properties)
    {
        // Fields are set here instead of through the base ServerStart, and the handler registers
        // itself in the host's weaponHandlers.
        this.host = host;
        this.properties = properties;
        host.weaponHandlers.Add(this);
        byp = properties;
    }
    
    protected override void ServerUpdate()
    {
        if (host.state.isBusy || IsWaiting())
            return;

        properties.Update();

        base.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        if (attack)
        {
            host.ExecuteCommand(new UnitCommand(UnitCommandType.StartFlakBarrage), true);
        }
    }

	protected override float GetPriorityModifier (WeaponHandler.FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
	{
		return 1f;
	}
}
