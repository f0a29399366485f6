/*
 * Runs a supply unit's fuel-resupply command by handing a stationary target to
 * ServerSupplyManager.IssueEngineer with this unit's owned fuel loaders. Moving or not-ready
 * states only reset the loaders. A stationary unit ends the command when the target is missing,
 * claimed by another supplier's loader, or needs no fuel. The target field holds the last target
 * picked; Reset does not clear it.
 */
using UnityEngine;

public class ServerFuelSupplyManager : ServerWeapon {
    private ServerUnit target;

    public ServerFuelSupplyManager()
    {

    }
    
    internal override void Reset() {
        for( int i = 0, count = unit.ownedFuelLoaderUnits.Count; i < count; i++ ) {
            ServerSupplyManager.ResetEngineer( unit, unit.ownedFuelLoaderUnits[i] );
        }
        gunner.CurrentCommand.supplyProcessed = false;
    }

    private void Stop() {
        Reset();
        gunner.CompleteCommand( false );
    }

    private void StopAndDrop() {
        Reset();
        gunner.CompleteCommand( true );
    }

    internal override void ServerUpdate() {
        // Manage stuff
        if( unit.IsAlive() && IsOperational() && gunner.CurrentCommand.IsValid() ) {
            // Both conditions must hold before the drop path is taken; a unit that is not ready
            // but can move falls through to the stillness check.
            if( !IsReadyToShoot() && !unit.CanMove() ) {
                // StopAndDrop completes with the drop flag only once a target has been picked in
                // an earlier update.
                if( target != null ) {
                    StopAndDrop();
                } else {
                    Reset();
                }
            }
            else if( unit.state.currentDriverState.velocity.magnitude == 0f && unit.state.currentDriverState.turningSpeed == 0f )
            {
                target = gunner.CurrentCommand.TargetUnit;

                if( target == null ) {
                    Stop();
                }

                // do not send engineer if the unit has been taken
                else if( target.fuelLoaderUnit != null ) {
                    // A loader that belongs to this unit is left to carry on.
                    if( target.fuelLoaderUnit.parentSupplyUnit != unit ) {
                        Stop();
                    }
                }
                else if( target.GetRequiredFuelSupply() > 0f ) {
                    ServerSupplyManager.IssueEngineer( unit, gunner, target, UnitCommandType.ExecuteFuelResupply, unit.prototype.fuelLoaderCrewType, " fuel loader", unit.ownedFuelLoaderUnits );
                }
                else {
                    Stop();
                }
            } else {
                Reset();
            }
        }
        else {
            Reset();
        }
    }
}
