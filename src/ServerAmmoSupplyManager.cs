/*
 * Runs a supply unit's ammo-resupply command by handing a stationary target to
 * ServerSupplyManager.IssueEngineer, which dispatches ammo loader crew from this unit's owned
 * loader list. Each ServerUpdate checks readiness and movement first: moving or not-ready states
 * only reset the loaders, while a stationary, ready unit looks at the target. The command ends
 * when the target is gone, already claimed by another supplier's loader, or needs no ammo. The
 * target field remembers the last target picked, so that a later update can end the command with
 * the drop flag.
 */
using UnityEngine;

public class ServerAmmoSupplyManager : ServerWeapon {
    private ServerUnit target;
    
    public ServerAmmoSupplyManager()
    {

    }
    
    internal override void Reset() {
        // Every owned loader is reset, not only the one sent to the current target.
        for( int i = 0, count = unit.ownedAmmoLoaderUnits.Count; i < count; i++ ) {
            ServerSupplyManager.ResetEngineer( unit, unit.ownedAmmoLoaderUnits[i] );
        }
        gunner.CurrentCommand.supplyProcessed = false;
        target = null;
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
            if( !IsReadyToShoot() ) {
                // Dropping the command is only chosen when a target was picked earlier and the
                // unit cannot move; otherwise the loaders are just reset and the command stays.
                if( target != null && !unit.CanMove() ) {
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
                else if( target.ammoLoaderUnit != null ) {
                    // When the claiming loader belongs to this unit, nothing is done, so the
                    // loader already at work carries on.
                    if( target.ammoLoaderUnit.parentSupplyUnit != unit ) {
                        Stop();
                    }
                }
                else if( target.GetRequiredAmmoSupply() > 0 ) {
                    ServerSupplyManager.IssueEngineer( unit, gunner, target, UnitCommandType.ExecuteAmmoResupply, unit.prototype.ammoLoaderCrewType, " ammo loader", unit.ownedAmmoLoaderUnits, CommandFlags.None );
                }
                else {
                    Stop();
                }
            }
            else {
                Reset();
            }
        }
        else {
            Reset();
        }
    }
}
