/*
 * Keeps the sub-units mounted on one host unit, either modules or satchel charges, and places them
 * at the host's module points. It passes on the host's player, activity, death and destruction to
 * them, and forwards updates, skill setup and commands. ServerStart must set the host before any
 * other call. List indices match module point indices, and null entries mark empty or destroyed
 * slots so that those indices stay stable.
 */
using UnityEngine;
using Kite;
using System;
using System.Collections.Generic;

public class ModuleManager
{
    /// <summary>
    /// Only the first six moduleMap entries at most are counted into a warship's moduleState.
    /// </summary>
    internal const int maxModuleState = 6;

    private ServerUnit unit;
    internal List<ServerUnit> modules = new List<ServerUnit>();
    
	internal void ServerStart( ServerUnit unit )
	{
		this.unit = unit;
	}		

    internal void AddModule(ServerUnit module)
    {
        // The new module's list position is also its attach point index.
        int index = modules.Count;
        modules.Add(module);
        module.SetOwnerUnit(unit);
        module.state.player = unit.state.player;
        AttachModule(module, index);
    }

    internal void AttachSatchelCharge(ServerUnit module)
    {
        // A satchel charge does not take the host's player, and it is attached at the host's
        // satchel mount rather than at its list index.
        if (!unit.prototype.feedback.canSatchelChargeAttached)
        {
            return;
        }

        modules.Add(module);
        module.SetOwnerUnit(unit);
        AttachModule(module,unit.serverModel.satchelChargeModuleID);
    }
    

    internal void AddModuleAt(ServerUnit module, int index)
    {
        // The list is padded with nulls up to the index. Example: with 2 entries and index 4,
        // nulls are added at 2, 3 and 4, and then slot 4 is filled.
        for (int i = modules.Count; i <= index; ++i)
        {
            modules.Add(null);
        }

        modules[index] = module;
        module.SetOwnerUnit(unit);
        module.state.player = unit.state.player;
        AttachModule(module, index);
		foreach (Gunner gunner in module.gunners)
		{
			gunner.InitModuleGunner();
		}

		if(unit.IsWarship())
		{
			// The counters of the first matching moduleMap entry are raised. That entry is flagged
			// as a torpedo launcher when the module's first gunner fires torpedo ammo as its first
			// projectile.
			for(int i = 0, c = Mathf.Min(maxModuleState,unit.prototype.moduleMap.Length); i < c; ++i)
			{
				if( unit.prototype.moduleMap[i].module == module.prototype )
				{
					unit.state.moduleState[i].maxNumber++;
					unit.state.moduleState[i].currentNumber++;
					if( module.prototype.gunners.Length > 0 && module.prototype.gunners[0].weapon.projectiles.Length > 0 && module.prototype.gunners[0].weapon.projectiles[0].ammo == AmmoType.Torpedo )
						unit.state.moduleState[i].isTorpedoLauncher = true;
					break;
				}
			}
		}
    }

    internal void CreateDefaultModules()
    {
        if (unit == null || unit.prototype == null || unit.prototype.moduleMap == null)
        {
            return;
        }
        ServerUnit module;
        foreach (var node in unit.prototype.moduleMap)
        {
            if (node.module == null)
            {
                continue;
            }
            for (int i = 0, c = node.moduleIndices.Count; i < c; ++i)
            {
                // Each index of a node spawns one module at the host's position for the host's
                // player, then moves it to that slot.
                module = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(node.module, unit.ServerPosition, Quaternion.identity, unit.state.player);
                AddModuleAt(module, node.moduleIndices[i]);
            }
        }
    }

    internal void ServerUpdate()
    {
        for (int i = 0, c = modules.Count; i < c; ++i)
        {
            var serverUnit = modules[i];
            if (serverUnit == null)
            {
                continue;
            }
            if (serverUnit.isDestroyed)
            {
                // A destroyed module's slot is set to null rather than removed, so later indices
                // still match their attach points.
                modules[i] = null;
            }
            else
            {
                // Modules are snapped to their attach point every update so they move with the
                // unit; a satchel charge to the satchel mount, not to its list index.
                AttachModule(serverUnit, serverUnit.prototype.type == UnitType.SatchelCharge ? unit.serverModel.satchelChargeModuleID : i);
                // Skipping the update for null slots also skips them in attachment.
                serverUnit.ServerUpdate();
            }
        }
    }

	/// <summary>
	/// Marks every module for an instant kill with zero hp; it does not call OnDie on them.
	/// </summary>
	internal void OnDieFromTakeDamage(ServerUnit attacker)
	{
		for (int i = 0, c = modules.Count; i < c; ++i)
		{
			var serverUnit = modules[i];
			if (serverUnit == null)
			{
				continue;
			}

			serverUnit.state.specialDeath = UnitState.SpecialDeathState.InstaKill;
			serverUnit.state.hp = 0f;
		}
	}

	internal void OnDie()
    {
        for (int i = 0, c = modules.Count; i < c; ++i)
        {
            var serverUnit = modules[i];
            // Dead modules are skipped, so a module never receives a second death.
            if (serverUnit == null || serverUnit.isDead)
            {
                continue;
            }
			serverUnit.state.specialDeath = UnitState.SpecialDeathState.InstaKill;
			// An active module goes through its normal death, while an inactive one is destroyed
			// directly.
			if (serverUnit.isActive)
            {
				serverUnit.OnDie();
			}
            else
            {
				serverUnit.DestroyUnit(false);
            }
        }
    }

    internal void OnDestroyUnits()
    {
        for (int i = 0, c = modules.Count; i < c; ++i)
        {
            var serverUnit = modules[i];
            if (serverUnit == null)
            {
                continue;
            }
			serverUnit.DestroyUnit(false);
		}
    }

    internal void SetActive(bool active)
    {
        for (int i = 0, c = modules.Count; i < c; ++i)
        {
            var serverUnit = modules[i];
            if (serverUnit == null)
            {
                continue;
            }
            serverUnit.SetActive(active);
        }
    }

    internal void SetPlayer(PlayerId player)
    {
        for (int i = 0, c = modules.Count; i < c; ++i)
        {
            var serverUnit = modules[i];
            if (serverUnit == null)
            {
                continue;
            }
            serverUnit.state.player = player;
        }
    }

    internal void InitSkills()
    {
        for (int i = 0, c = modules.Count; i < c; ++i)
        {
            ServerUnit serverUnit = modules[i];
            if (serverUnit == null || serverUnit.isDead)
            {
                continue;
            }
            MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(serverUnit);
        }
    }

    private void AttachModule(ServerUnit module, int idx)
    {
        // If the index has no module point, the module copies the host's position, yaw and tilt.
        if (unit.serverModel.modulePoints.Count <= idx)
        {
			module.ServerPosition = unit.ServerPosition;
			module.ServerYaw = unit.ServerYaw;
			module.ServerTilt = unit.ServerTilt;
        }
        else
        {
			module.ServerPosition = unit.serverModel.modulePoints[idx].position;
			module.ServerYaw = Angle.FromDegrees(unit.serverModel.modulePoints[idx].rotation.eulerAngles.y);
			VehicleServerModel vsm = unit.serverModel as VehicleServerModel;
			if (vsm == null)
			{
				module.ServerTilt = unit.ServerTilt;
			}
			else
			{
				// On a vehicle, the tilt also includes the body's local rotation, so the module
				// follows the hull's lean.
				module.ServerTilt = unit.ServerTilt * vsm.body.localRotation;
			}
			module.serverModel.moduleAttachPoint = unit.serverModel.modulePoints[idx];
		}
    }

	internal void ShootModules( UnitCommand ucmd )
	{
		// Empty slots are skipped; every other module gets ucmd through ExecuteCommand.
		foreach( ServerUnit module in modules )
		{
			if( module == null)
				continue;
			module.ExecuteCommand(ucmd, true);
		}
	}

}
