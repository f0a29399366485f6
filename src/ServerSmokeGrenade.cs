/*
 * A smoke unit that lives for smokeGrenadeTime. Every update removes 0.05 from its life, and the
 * unit destroys itself once its life drops below zero. While alive, it sets smokeAffectionTimer to
 * 1 on each nearby unit that lies within the gunner's maximum range.
 */
using UnityEngine;

public class ServerSmokeGrenade : ServerWeapon {
    /// <summary>
    /// Starts at zero, so the first update already applies smoke.
    /// </summary>
    private float nextShootTimer;
    private float lifeTimer;

    public ServerSmokeGrenade() {
    }

    internal override void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner) {
        base.ServerStart(unit, prototype, gunner);
        lifeTimer = SkillSystemPrototype.instance.skillParams.smokeGrenadeTime;
    }

    internal override void ServerUpdate() {
        if (unit.isDead)
            return;

        // For example, a smokeGrenadeTime of 10 lasts about 200 updates.
        lifeTimer -= 0.05f;
        if (lifeTimer < 0f) {
            unit.DestroyUnit(false);
            return;
        }

        nextShootTimer -= 0.05f;
        if (nextShootTimer <= 0f) {
            for (int i = 0, n = unit.proximity.proximityUnits.Count; i < n; i++) {
                float distance = (unit.ServerPosition - unit.proximity.proximityUnits[i].ServerPosition).magnitude;
                // The range is measured as the straight-line distance between server positions.
                if (distance < gunner.GetMaxRange()) {
                    unit.proximity.proximityUnits[i].state.smokeAffectionTimer = 1.0f;
                }
            }

            // Resetting the timer to zero means it is at or below zero again on the next update,
            // so the scan runs on every update.
            nextShootTimer = 0f;
        }
    }
}
