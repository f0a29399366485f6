/*
 * Performs the hands-on fuel resupply of a loader unit as a countdown in
 * gunner.state.actionCounter. The first qualifying update sets the counter to resupplyTime and
 * claims the target through fuelLoaderUnit. Later updates subtract 0.05, and when the counter goes
 * negative one step is applied. In transfer mode that step moves fuel from the parent supply unit;
 * otherwise it refills the target and charges the parent supply unit. Any failed check calls Stop,
 * which releases the claim and may complete the command.
 */
using UnityEngine;

public class ServerFuelSupplykit : ServerWeapon {
    private bool isEffectStarted;

    public ServerFuelSupplykit()
    {

    }

    private void PlayEffect() {
        if( !isEffectStarted ) {
            isEffectStarted = true;
            unit.AddEvent( new OnFuelSupplyEvent( weaponId, gunner.CurrentCommand.TargetUnit ) );
        }
    }

    private void StopEffect() {
        if( isEffectStarted ) {
            isEffectStarted = false;
            unit.AddEvent( new OnFuelSupplyStopEvent( weaponId ) );
        }
    }

    /// <summary>
    /// Stop runs on every failing update; it releases the target only if this unit claimed it and
    /// always resets the counter and sends a stop event.
    /// </summary>
    private void Stop() {
        ServerUnit surviveTarget = gunner.CurrentCommand.TargetUnit;
        if( surviveTarget != null && surviveTarget.fuelLoaderUnit == unit )
        {
            surviveTarget.fuelLoaderUnit = null;
        }
        if( unit.currentCommand != null
              && unit.currentCommand.commandType == UnitCommandType.ExecuteFuelResupply
              && unit.currentCommand.targetUnit != null ) {
            // The command ends only when no fuel is needed or another unit holds the target;
            // otherwise it stays so a later update can retry.
            if( GetRequiredFuelSupply( unit.currentCommand ) <= 0f
                  || ( unit.currentCommand.targetUnit.fuelLoaderUnit != null
                       && unit.currentCommand.targetUnit.fuelLoaderUnit != unit ) ) {
                gunner.CompleteCommand();
            }
        }

        gunner.state.actionCounter = 0f;
        gunner.state.requiresAdditionalAction = false;

        unit.AddEvent( new OnFuelSupplyStopEvent( weaponId ) );
    }

    /// <summary>
    /// Keeps a countdown that has just begun running, even if the readiness or stillness checks
    /// fail for that update.
    /// </summary>
    private bool HasStartedWorkingRecently() {
        return gunner.state.actionCounter > DamageSystemPrototype.instance.repairTime - 1f;
    }

    private bool IsNonMovingUnit( ServerUnit serverUnit ) {
        return serverUnit.state.currentDriverState.velocity.magnitude == 0f
               && serverUnit.state.currentDriverState.turningSpeed == 0f;
    }

    internal override void ServerUpdate() {
        if( unit.IsAlive()
              && IsOperational()
              && gunner.CurrentCommand.IsValid()
              && ( ( IsReadyToShoot() && IsNonMovingUnit( unit ) ) || HasStartedWorkingRecently() ) ) {
            ServerUnit surviveTarget = gunner.CurrentCommand.TargetUnit;

            if( surviveTarget != null && IsNonMovingUnit( surviveTarget ) ) {
                float amountToResupply = GetRequiredFuelSupply( gunner.CurrentCommand.Command );
                bool transferMode = ( gunner.CurrentCommand.Command.flags & CommandFlags.Transfer ) != 0;

                // A need of zero or less ends work through Stop, which then completes the command.
                if( amountToResupply > 0f ) {
                    // start supplying
                    if( gunner.state.actionCounter == 0f ) {
                        gunner.state.actionCounter = DamageSystemPrototype.instance.resupplyTime;
                        surviveTarget.fuelLoaderUnit = unit;
                    }
                    else // supplying in progress
                    {
                        gunner.state.actionCounter -= 0.05f;
                        if( gunner.state.actionCounter < 0f ) {
                            if( transferMode ) {
                                // cannot transfer if there is no supplytruck near
                                if( unit.parentSupplyUnit != null ) {
                                    ServerUnit supplyUnit = unit.parentSupplyUnit;
                                    float amountToTransfer = GetAmountToTransfer( supplyUnit ); // we never transfer more than the capacity
                                    // Stock is a fraction of capacity. Example: removing 100 from
                                    // a capacity of 400 at 0.25 leaves 0.0, and adding it to a
                                    // target of capacity 200 at 0.6 gives 1.1, clamped to 1.
                                    supplyUnit.state.resources.supply.fuel = Mathf.Max
                                                                             (
                                                                                 supplyUnit.state.resources.supply.fuel
                                                                                 - amountToTransfer
                                                                                 / supplyUnit.prototype.supply.fuel,
                                                                                 0f
                                                                             );
                                    surviveTarget.state.resources.supply.fuel = Mathf.Min
                                                                                (
                                                                                    surviveTarget.state.resources.supply.fuel
                                                                                    + amountToTransfer
                                                                                    / surviveTarget.prototype.supply.fuel,
                                                                                    1f
                                                                                );
                                }
                            }
                            else {
                                bool fastLoadingSkill = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable( unit.state.player, SkillType.FastLoading, unit.prototype.subtype );
                                // The target is refilled whether or not a parent supply unit
                                // exists; only the charge depends on it.
                                surviveTarget.ResupplyFuelUnit( fastLoadingSkill );
                                int projectileIndex = GetBestProjectileIdx(surviveTarget.GetUnitType());
                                ProjectilePrototype projectilePrototype = weaponInfo.projectiles[ projectileIndex ];
                                float fuelOutput = DamageSystemPrototype.instance.fuelResupplyAmount;

                                if (fastLoadingSkill)
                                {
                                    // Example: a fuelResupplyAmount of 20 with a fastLoading
                                    // parameter of 25 gives 20 × 1.25 = 25.
                                    fuelOutput *= 1f
                                                  + SkillSystemPrototype.instance.skillParams.fastLoading * 0.01f;
                                }

                                // cannot resupply if there is no supplytruck near
                                if( unit.parentSupplyUnit != null )
                                {
                                    unit.parentSupplyUnit.state.resources.Shoot( projectilePrototype.ammo, fuelOutput, false, false, false );
                                }
                            }

                            gunner.state.actionCounter = 0f;
                            // With the counter back at 0, a target that still needs fuel starts
                            // another cycle on the next qualifying update.
                            gunner.state.requiresAdditionalAction = GetRequiredFuelSupply( gunner.CurrentCommand.Command ) > 0f;
                        }
                    }
                }
                else {
                    Stop();
                }
            }
            else {
                Stop();
            }
        }
        else {
            Stop();
        }
    }

    /// <summary>
    /// A positive effectOverride on the weapon replaces fuelTransferAmount, and the result is
    /// capped by the supplier's stock. Example: a fraction of 0.25 with a capacity of 400 gives 100
    /// available, so a transfer amount of 150 is capped to 100.
    /// </summary>
    private float GetAmountToTransfer( ServerUnit supplyUnit ) {
        float supplyUnitsAmmount = supplyUnit.state.resources.supply.fuel * supplyUnit.prototype.supply.fuel;
        float supplyToTransfer = weaponInfo.effectOverride > 0f ? weaponInfo.effectOverride : DamageSystemPrototype.instance.fuelTransferAmount;
        return Mathf.Min( supplyToTransfer, supplyUnitsAmmount );
    }

    /// <summary>
    /// Returns the fuel the command's target needs, or 0 without a command or target. Transfer
    /// commands use the fuel half of GetSupplyTransferNeed; others use the target's own fuel need.
    /// </summary>
    private float GetRequiredFuelSupply( UnitCommand ucmd ) {
        if( ucmd == null || ucmd.targetUnit == null )
        {
            return 0f;
        }

        float requiredTransferFuelSupply = 0f;
        float requiredTransferAmmuSupply = 0f;
        if( ( ucmd.flags & CommandFlags.Transfer ) != 0 )
        {
            ucmd.targetUnit.GetSupplyTransferNeed( out requiredTransferFuelSupply, out requiredTransferAmmuSupply );
        }
        else
        {
            requiredTransferFuelSupply = ucmd.targetUnit.GetRequiredFuelSupply();
        }

        return requiredTransferFuelSupply;
    }
}
