/*
 * Performs the hands-on ammo resupply that a loader unit carries out on its target, as a countdown
 * in gunner.state.actionCounter. On the first qualifying update it starts the countdown at
 * resupplyTime and claims the target through ammoLoaderUnit. Each later update subtracts 0.05, and
 * when the counter drops below zero one resupply step is applied. In transfer mode that step moves
 * stock from the parent supply unit into the target; otherwise it refills the target's gunners and
 * charges the parent supply unit. The counter is then reset so the next update can start another
 * cycle. Any failed check routes to Stop, which releases the claim and may end the command.
 */
using UnityEngine;

public class ServerAmmoSupplykit : ServerWeapon {
    private bool isEffectStarted;

    public ServerAmmoSupplykit()
    {

    }

    private void PlayEffect() {
        if( !isEffectStarted ) {
            isEffectStarted = true;
            unit.AddEvent( new OnAmmoSupplyEvent( weaponId, gunner.CurrentCommand.TargetUnit ) );
        }
    }

    private void StopEffect() {
        if( isEffectStarted ) {
            isEffectStarted = false;
            unit.AddEvent( new OnAmmoSupplyStopEvent( weaponId ) );
        }
    }

    /// <summary>
    /// Stop runs on every update that fails a check, so it has to be repeatable. It clears the
    /// counter and additional-action flag, and sends a stop event each time.
    /// </summary>
    private void Stop() {
        ServerUnit surviveTarget = gunner.CurrentCommand.TargetUnit;
        // The target's claim is only released when this unit holds it, so another loader's claim
        // is left alone.
        if( surviveTarget != null && surviveTarget.ammoLoaderUnit == unit )
        {
            surviveTarget.ammoLoaderUnit = null;
        }
        if( unit.currentCommand != null
              && unit.currentCommand.commandType == UnitCommandType.ExecuteAmmoResupply
              && unit.currentCommand.targetUnit != null ) {
            // The command is only completed when nothing more is needed or another unit has
            // claimed the target; otherwise it stays active and a later update can start over.
            if( GetRequiredAmmoSupply( unit.currentCommand ) <= 0f
                  || ( unit.currentCommand.targetUnit.ammoLoaderUnit != null
                       && unit.currentCommand.targetUnit.ammoLoaderUnit != unit ) ) {
                gunner.CompleteCommand();
            }
        }

        gunner.state.actionCounter = 0f;
        gunner.state.requiresAdditionalAction = false;

        unit.AddEvent( new OnAmmoSupplyStopEvent( weaponId ) );
    }

    /// <summary>
    /// This lets a countdown that has only just started continue through the update after it began,
    /// even while IsReadyToShoot or the stillness check would fail. It holds while the counter is
    /// still within one second of repairTime.
    /// </summary>
    private bool HasStartedWorkingRecently() {
        return gunner.state.actionCounter > DamageSystemPrototype.instance.repairTime - 1f;
    }

    private bool IsNonMovingUnit( ServerUnit serverUnit ) {
        return serverUnit.state.currentDriverState.velocity.magnitude == 0f
               && serverUnit.state.currentDriverState.turningSpeed == 0f;
    }

    internal override void ServerUpdate() {
        // Resupply proceeds only while the unit is alive, operational and has a valid command. It
        // also needs to be either ready and fully still, or in the first part of a countdown.
        if( unit.IsAlive()
              && IsOperational()
              && gunner.CurrentCommand.IsValid()
              && ( ( IsReadyToShoot() && IsNonMovingUnit( unit ) ) || HasStartedWorkingRecently() ) ) {
            ServerUnit surviveTarget = gunner.CurrentCommand.TargetUnit;

            // The target must also be completely still, with zero velocity and zero turning speed.
            if( surviveTarget != null && IsNonMovingUnit( surviveTarget ) ) {
                bool transferMode = ( gunner.CurrentCommand.Command.flags & CommandFlags.Transfer ) != 0;

                // Only the sign of this index is used below, as a flag for whether the target
                // needs anything. In transfer mode it becomes 0 when the target's transfer need
                // includes Ammo; otherwise it is the first gunner with a positive ammo need.
                int targetGunnerIndex = -1;
                if( transferMode )
                {
                    if( ( surviveTarget.GetSupplyTransferNeed() & ServerUnit.SupplyNeed.Ammo ) != ServerUnit.SupplyNeed.None )
                    {
                        targetGunnerIndex = 0;
                    }
                }
                else
                {
                    for( int i = 0, count = surviveTarget.GetGunnerCount(); i < count; i++)
                    {
                        if( surviveTarget.GetRequiredAmmoSupply(i) > 0 )
                        {
                            targetGunnerIndex = i;
                            break;
                        }
                    }
                }

                if (targetGunnerIndex >= 0)
                {
                    // start supplying
                    if( gunner.state.actionCounter == 0f ) {
                        // Each update subtracts 0.05, so a resupplyTime of 2 gives about 40
                        // updates before the step is applied.
                        gunner.state.actionCounter = DamageSystemPrototype.instance.resupplyTime;
                        // Claiming the target here is what makes ServerAmmoSupplyManager and Stop
                        // treat it as taken by this unit.
                        surviveTarget.ammoLoaderUnit = unit;
                    }
                    else // supplying in progress
                    {
                        gunner.state.actionCounter -= 0.05f;
                        if( gunner.state.actionCounter < 0f ) {
                            if( transferMode ) {
                                // cannot transfer if there is no supplytruck near
                                if( unit.parentSupplyUnit != null ) {
                                    ServerUnit supplyUnit = unit.parentSupplyUnit;
                                    // Supply stock is kept as a fraction of prototype capacity, so
                                    // it is converted to an absolute amount first. Example: a
                                    // fraction of 0.5 with a capacity of 200 gives 100 available.
                                    float amountToTransfer = supplyUnit.state.resources.supply.ammo
                                                             * supplyUnit.prototype.supply.ammo; // we never transfer more than the capacity
                                    amountToTransfer = Mathf.Min
                                                       (
                                                           DamageSystemPrototype.instance.ammoTransferAmount,
                                                           amountToTransfer
                                                       );
                                    // The transfer is converted back into each unit's own
                                    // fraction. Example: 30 taken from a capacity of 200 turns 0.5
                                    // into 0.35, and 30 added to a target of capacity 100 at 0.9
                                    // gives 1.2, which is clamped to 1.
                                    supplyUnit.state.resources.supply.ammo = Mathf.Max
                                                                             (
                                                                                 supplyUnit.state.resources.supply.ammo
                                                                                 - amountToTransfer
                                                                                 / supplyUnit.prototype.supply.ammo,
                                                                                 0f
                                                                             );
                                    surviveTarget.state.resources.supply.ammo = Mathf.Min
                                                                                (
                                                                                    surviveTarget.state.resources.supply.ammo
                                                                                    + amountToTransfer
                                                                                    / surviveTarget.prototype.supply.ammo,
                                                                                    1f
                                                                                );
                                }
                            }
                            else {
                                // The target's gunners are refilled whether or not a parent supply
                                // unit exists; only the charge against a supplier depends on
                                // parentSupplyUnit.
                                bool fastLoadingSkill = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable( unit.state.player, SkillType.FastLoading, unit.prototype.subtype );
                                int bagNumber = 0;
                                for( int i = 0, count = surviveTarget.GetGunnerCount(); i < count; i++)
                                {
                                    if( surviveTarget.GetRequiredAmmoSupply( i ) > 0 )
                                    {
                                        // ResupplyAmmoUnit returns a count that is summed across
                                        // all gunners still needing ammo, and this sum sets how
                                        // much stock is charged.
                                        bagNumber += surviveTarget.ResupplyAmmoUnit( i, fastLoadingSkill );
                                    }
                                }
                                int projectileIndex = GetBestProjectileIdx(surviveTarget.GetUnitType());
                                ProjectilePrototype projectilePrototype = weaponInfo.projectiles[ projectileIndex ];
                                // Example: 3 bags with a resupplyAmount of 10 gives 30. With a
                                // fastLoading parameter of 25 it becomes 30 × 1.25 = 37.5.
                                float ammoOutput = bagNumber * DamageSystemPrototype.instance.resupplyAmount;

                                if (fastLoadingSkill)
                                {
                                    ammoOutput *= 1f
                                                  + SkillSystemPrototype.instance.skillParams.fastLoading * 0.01f;
                                }

                                // cannot resupply if there is no supplytruck near
                                if( unit.parentSupplyUnit != null )
                                {
                                    // The charge goes through resources.Shoot, using the ammo type
                                    // of the projectile picked by GetBestProjectileIdx for the
                                    // target's unit type.
                                    unit.parentSupplyUnit.state.resources.Shoot( projectilePrototype.ammo, ammoOutput, false, false, false );
                                }
                            }

                            gunner.state.actionCounter = 0f;
                            // The counter is back at 0, so when more is needed the next qualifying
                            // update starts a fresh countdown instead of completing.
                            gunner.state.requiresAdditionalAction = GetRequiredAmmoSupply( gunner.CurrentCommand.Command ) > 0f;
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
    /// Returns how much ammo the command's target still needs, or 0 when there is no command or
    /// target. Transfer commands read the ammo half of GetSupplyTransferNeed, which fills fuel
    /// first and ammo second. Other commands use the target's own ammo need.
    /// </summary>
    private float GetRequiredAmmoSupply( UnitCommand ucmd ) {
        if( ucmd == null || ucmd.targetUnit == null )
        {
            return 0f;
        }

        float requiredTransferAmmoSupply = 0f;
        float requiredTransferFuelSupply = 0f;
        if( ( ucmd.flags & CommandFlags.Transfer ) != 0 )
        {
            ucmd.targetUnit.GetSupplyTransferNeed( out requiredTransferFuelSupply, out requiredTransferAmmoSupply );
        }
        else
        {
            requiredTransferAmmoSupply = ucmd.targetUnit.GetRequiredAmmoSupply();
        }

        return requiredTransferAmmoSupply;
    }
}
