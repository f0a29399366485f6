/*
 * A satchel charge that starts a countdown when it is placed and detonates once the countdown
 * ends.
 */
using UnityEngine;

public class ServerSatchelCharge : ServerWeapon {
    public ServerSatchelCharge() {
    }

    internal override void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner) {
        base.ServerStart(unit, prototype, gunner);

        // Marks the unit busy for satchelChargeCountDownTime; its busyProgress is what
        // ServerUpdate watches.
        unit.SetToBusy(1.0f, SkillSystemPrototype.instance.skillParams.satchelChargeCountDownTime);
    }

    internal override void ServerUpdate() {
        base.ServerUpdate();

        // Detonation happens once busyProgress reaches zero or below, using this unit's prototype
        // type.
        if (unit.state.busyProgress <= 0.0f) {
            unit.damageSystem.DetonateBombCharge(unit.prototype.type);
        }
    }
}
