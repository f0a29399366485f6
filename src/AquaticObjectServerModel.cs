/*
 * Server model for floating or submerged objects. A 2D physics body handles horizontal motion, and
 * this class integrates the vertical motion from buoyancy. Each ServerUpdate first copies yaw and
 * x/z from the physics body and re-centres the trigger. Then, while the unit is functionally
 * alive, it integrates height from buoyancy, weight and drag against the wavy water surface. The
 * field v carries vertical speed between updates and is seeded from aquaticInitialSpeed in
 * ServerStart. Teleport resets both bodies to the unit pose, and death removes them from the
 * physics world and nulls them, which stops the physics copying.
 */
using UnityEngine;
using Kite;
using Kite.Physics2D;

public class AquaticObjectServerModel : ServerModel
{
    internal Kite.Physics2D.Body physicsBody;
    internal Kite.Physics2D.Body trigger;

    /// <summary>
    /// Vertical speed carried between updates. It is distinct from the local submerged-volume
    /// variable of the same name in ServerUpdatePositionAndTilt.
    /// </summary>
    internal float v;
    /// <summary>
    /// The π/3 factor of the spherical cap volume π·h²·(3r−h)/3.
    /// </summary>
    const float sphereSubmergedVolumeFactor = Mathf.PI / 3.0f;

    public AquaticObjectServerModel()
    {
    }

    internal override void InitModel(UnitPrototype prototype)
    {
        base.InitModel (prototype);
    }

    internal override void ServerStart(ServerUnit unit)
    {
        base.ServerStart (unit);

        this.physicsBody = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody (prototype.physicsProperties, unit, unit.ServerPosition, unit.ServerYaw);
        // A trigger body is created only when the ghost size has a positive width.
        if (prototype.ghostProperties.size.x > 0.0f)
        {
            this.trigger = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody (prototype.ghostProperties, unit, unit.ServerPosition, unit.ServerYaw);
            this.trigger.SetBodyType (Body.BodyType.Trigger, Body.BodyType.RigidBody);
            // Unowned objects ignore bodies without a unit, and owned ones ignore every unit body.
            this.trigger.SetIgnore (unit.state.player == PlayerId.None ? Body.BodyClass.Unclassified : Body.BodyClass.Class1 | Body.BodyClass.Class2);
        }

        v = prototype.aquaticInitialSpeed;
    }

    internal override ServerModel Clone()
    {
        var serverModelClone = new AquaticObjectServerModel ();
        FillClone (ref serverModelClone);
        return serverModelClone;
    }

    protected void FillClone(ref AquaticObjectServerModel serverModelClone)
    {
        serverModelClone.prototype = prototype;
        serverModelClone.unit = unit;
        serverModelClone.serverSkeleton = CloneServerSkeleton();
        serverModelClone.hitProxy = hitProxy;
    }

    internal override void CloneTransformIfNeeded(Transform tr, ref Kite.ServerTransform s)
    {

    }

    internal virtual void ServerUpdatePositionAndTilt()
    {
        // waterHeight with waves for submarines calc
        var pos = unit.ServerPosition;
        var waterHeight = TerrainManager.GetWaterHeightWithWaves (pos, 1.0f);

        if (this.physicsBody != null)
        {
            float mass = physicsBody.mass;

            //calculate cross section
            float r = physicsBody.halfWidth;
            // h is the submerged depth of a sphere of radius halfWidth, clamped to [0, 2r]. For
            // example, r = 1 with the centre at the water line gives h = 1, and the cap volume is
            // π/3·1·2 ≈ 2.09, half the sphere.
            float h = Mathf.Clamp(waterHeight - pos.y + r, 0.0f, r * 2.0f);
            float v = sphereSubmergedVolumeFactor * Utils.Sqr(h) * (3.0f * r - h);

            float waterDensity = prototype.waterDensity * prototype.waterDensityScaler;
            float liftForce = v * waterDensity;

            // While the centre is above water, the waterline circle has radius √(r²−(r−h)²). Once
            // the centre is under water, the full radius r is used. With r = 1 and h = 1 this
            // gives 1 and a cross section of π.
            float radius = h > r ? r : Mathf.Sqrt(Utils.Sqr(r) - Utils.Sqr(r - h));
            float crossSection = Utils.Sqr(radius) * Mathf.PI;

            // Multiplying Sign(v) by v² makes the drag oppose the current vertical motion in
            // either direction.
            float drag = Mathf.Sign(this.v) * 0.5f * waterDensity * Utils.Sqr(this.v) * prototype.aquaticDragCoefficient * crossSection;

            // Net force is buoyancy minus weight, both scaled by aquaticGravity, less drag.
            // Dividing by mass gives the acceleration.
            float f = (liftForce - mass) * prototype.aquaticGravity - drag;
            float a = f / mass;

            // Uses a fixed 0.05 step. Position advances with the old speed before the speed is
            // updated.
            pos.y += this.v * 0.05f;
            this.v += a * 0.05f;
        }

        unit.ServerPosition = pos;

        serverSkeleton.SetPositionAndRotation (unit.ServerPosition, unit.ServerRotation);

    }

    internal override void ServerUpdate()
    {
        UpdatePhysics();
        base.ServerUpdate ();

        if (!unit.IsFunctionallyDead())
        {
            ServerUpdatePositionAndTilt();
        }
    }

    private void UpdatePhysics()
    {
        if (physicsBody == null)
        {
            return;
        }

        unit.ServerYaw = physicsBody.rotation;

        var pos = unit.ServerPosition;
        pos.x = physicsBody.position.x;
        pos.z = physicsBody.position.z;
        unit.ServerPosition = pos;

        if (trigger != null)
        {
            trigger.Reset(unit.ServerPosition, unit.ServerYaw);   
        }
    }

    internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
    {
        // Every weapon fires from the skeleton root pose, whatever weaponId or idx is passed.
        weaponPosition = serverSkeleton.position;
        weaponRotation = serverSkeleton.rotation;
        return true;
    }

    internal override void OnImpact(Vector3 impactDir, float damage)
    {
        base.OnImpact (impactDir, damage);
    }

    internal override void OnWeaponShoot(int weaponIdx, int barrelIdx)
    {
        base.OnWeaponShoot (weaponIdx, barrelIdx);
    }

    internal override void OnTeleport()
    {
        base.OnTeleport ();
        if (physicsBody != null)
        {
            physicsBody.Reset(unit.ServerPosition, unit.ServerYaw);   
        }
        if (trigger != null)
        {
            trigger.Reset(unit.ServerPosition, unit.ServerYaw);   
        }   
    }

    internal override void OnDie()
    {
        if (physicsBody != null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.RemoveBody(physicsBody);
            physicsBody = null;
        }

        if (trigger != null)
        {
            MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.RemoveBody(trigger);
            trigger = null;   
        }   
    }
}
