/*
 * A mine that triggers once its command target is within shooting range. It marks the target's
 * tracks as damaged unless that unit is immune, protected or a slider, or autotest is on. It fires
 * the best projectile for the target's type if one exists, then sets its own hp to zero and
 * completes the command.
 */
using UnityEngine;

public class ServerMine : ServerWeapon {
    public ServerMine() {
    }

    internal override void ServerUpdate() {
        if (IsOperational() && gunner.CurrentCommand.IsValid() && IsCurrentlyInShootingRange()) {
            ServerUnit target = gunner.CurrentCommand.TargetUnit;

            if (target != null) {
                if (!target.state.isImmuneToCritical &&
                    !target.IsProtectedFromDamage() &&
                    !target.IsSlider() &&
                    !MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
                {
                    target.state.trackDamaged = true;
                }
                // GetBestProjectileIdx returns -1 when nothing fits this target type; then no shot
                // is fired, but the mine is still spent.
                int projectileIdx = GetBestProjectileIdx(target.prototype.type);
                if (projectileIdx > -1) {
                    Shoot(projectileIdx);
                }

                // The mine consumes itself whether or not a projectile was fired.
                unit.state.hp = 0f;
                gunner.CompleteCommand(false);
            }
            else {
                gunner.CompleteCommand(false);
            }
        }
    }
}
