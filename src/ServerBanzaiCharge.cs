/*
 * Carries out a banzai charge as a timed attack: a preshot countdown in gunner.state.actionCounter
 * starts at weaponInfo.preShotTime and loses 0.05 per update. Once the countdown drops below zero,
 * the damage system applies BanzaiCharge to the target, a shoot event is sent and the command
 * completes. The countdown only runs while nextShotTime is 0, the weapon is operational and the
 * command is valid; otherwise the counter is cleared and the charge has to start over.
 */
using UnityEngine;
using Kite;
public class ServerBanzaiCharge : ServerWeapon {
    public ServerBanzaiCharge()
    {

    }

    internal override void ServerUpdate() {
        ServerPreUpdate();

        if( gunner.state.nextShotTime == 0f && IsOperational() && gunner.CurrentCommand.IsValid() ) {
            // Runs before the null check below, so only a present target is recorded here.
            if( gunner.CurrentCommand.TargetUnit != null )
                unit.state.targetUnit = gunner.CurrentCommand.TargetUnit.unitIdx;
            // A running countdown keeps going even when IsReadyToShoot turns false, because
            // actionCounter is above zero.
            if( IsReadyToShoot() || gunner.state.actionCounter > 0f ) {
                ServerUnit targetUnit = gunner.CurrentCommand.TargetUnit;

                // A target that is missing or already suffering ends the command without an
                // attack.
                if( targetUnit != null && !targetUnit.state.isSuffering ) {
                    // start preshot timer
                    if( gunner.state.actionCounter == 0f ) {
                        gunner.state.actionCounter = gunner.weaponInfo.preShotTime;

                    }
                    // preshot running
                    else {
                        // A preShotTime of 0.5 needs roughly 0.5 / 0.05 = 10 more updates before
                        // the counter goes negative.
                        gunner.state.actionCounter -= 0.05f;
                        // shoot and cleanup
                        if( gunner.state.actionCounter < 0f ) {
                            unit.damageSystem.BanzaiCharge(unit, targetUnit);
                            ShootTime();

                            ClientWeapon.WeaponSoundMode soundMode = GetSoundMode();
                            unit.AddEvent( new OnWeaponShootEvent( weaponId, muzzleCounter, false, false, soundMode, DamageSystem.DamageType.Hit, gunner.CurrentCommand.TargetPoint, null ) );

                            gunner.state.actionCounter = 0f;
                            gunner.CompleteCommand();
                        }
                    }
                }
                else {
                    gunner.state.actionCounter = 0f;
                    gunner.CompleteCommand();
                }
            }
        } else {
            gunner.state.actionCounter = 0f;
        }
    }
}
