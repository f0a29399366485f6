/*
 * World keeps a list of bodies and advances them in a fixed order each step: pairwise contact
 * detection, a velocity half-step, impulse resolution, a position step, then positional
 * correction. UpdateOneFrame runs Step only for a frame id higher than the last one seen, so
 * repeated or older ids are ignored. AreaAffectBodies reuses one tester body, sized to the effect
 * diameter, to find the overlapping rigid bodies and passes each one's unit and penetration to a
 * callback.
 */
using System.Collections.Generic;

namespace Kite.Physics2D
{
    internal class World
    {
        internal const float mediumDensity = 997f;

        internal delegate void BodyEffect(ServerUnit unit, float penetration);

        public World()
        {

        }

        /// <summary>
        /// Starting at -1 lets frame 0 run; after that the value only rises.
        /// </summary>
        int frameId = -1;
        List<Body> bodies = new List<Body>();
        List<ContactManifold> contacts = new List<ContactManifold>();

        Body testerBody = Body.GetTesterBody();

        internal void Reset()
        {
            foreach (Body b in bodies)
            {
                b.Reset(b.position, b.rotation);
            }
        }

        internal Body AddBody(BodyPrototype bp, ServerUnit unit, Vec2 position, Angle rotation, bool ghost = false)
        {
            Body b = new Body(bp, unit, position, rotation);
            bodies.Add(b);
            if (ghost)
            {
                b.SetBodyType(Body.BodyType.Ghost, Body.BodyType.None);
            }
            return b;
        }


        internal void RemoveBody(Body b)
        {
            bodies.Remove(b);
        }

        internal void UpdateOneFrame(float deltaT, int frameId)
        {
            // Example: after frame 5, another call with 5 returns at once, while a call with 7
            // runs Step once with the given deltaT, even though frame 6 was never seen.
            if (frameId <= this.frameId)
            {
                return;
            }
            this.frameId = frameId;
            Step(deltaT);
        }

        internal void Step(float deltaT)
        {
            // detect contact
            contacts.Clear();
            for (int i = 0; i < bodies.Count; i++)
            {
                Body a = bodies[i];
                // Starting j at i + 1 tests each unordered pair once, so n bodies give n(n-1)/2
                // pair checks.
                for (int j = i + 1; j < bodies.Count; j++)
                {
                    Body b = bodies[j];
                    // if both are immovable then continue
                    if (a.inverseMass == 0 && b.inverseMass == 0)
                        continue;
                    // test for skipping collision
                    // we handle collision skip here to improve collision detection performance
                    if (a.unit == b.unit || ServerUnit.SkipCollision(a.unit, b.unit, a.bodyType, b.bodyType))
                    {
                        continue;
                    }

                    // One direction is enough: the pair is tested if either body both interacts
                    // with the other's type and does not ignore the other's class.
                    if ((Utils.HasFlag(a.interactionFlags, b.bodyType) && !Utils.HasFlag(a.ignoreFlags, b.bodyClass)) || (Utils.HasFlag(b.interactionFlags, a.bodyType) && !Utils.HasFlag(b.ignoreFlags, a.bodyClass)))
                    {
                        ContactManifold contact = Shape.CalculateCollision(a, b);
                        if (contact.hasContact)
                        {
                            contacts.Add(contact);
                        }
                    }
                }
            }

            // half step velocity
            foreach (Body b in bodies)
            {
                b.HalfStepVelocity(deltaT);
            }

            // resolve velocity
            foreach (ContactManifold contact in contacts)
            {
                // Impulses are applied to the velocities left by the half step, before positions
                // move.
                contact.Resolve();
            }

            // step position
            foreach (Body b in bodies)
            {
                b.StepPosition(deltaT);
            }

            // positional correction
            foreach (ContactManifold contact in contacts)
            {
                // Correction runs after positions have moved, using the contacts found at the
                // start of the step.
                contact.PositionalCorrection();
            }
        }

        internal void AreaAffectBodies(Vec2 pos, float effectRadius, ServerUnit skipThisUnit, BodyEffect effect)
        {
            // The x component carries the diameter, so a radius of 3 passes 6.
            float size = effectRadius * 2f;
            testerBody.shape.Update(pos, Angle.Zero, new UnityEngine.Vector3(size, 0, 0));
            testerBody.Reset(pos, Angle.Zero);
            for (int i = 0; i < bodies.Count; i++)
            {
                Body b = bodies[i];
                // skip without a unit || skip itself || skip ball
                if (b.unit == null || b.unit == skipThisUnit || b.bodyType != Body.BodyType.RigidBody)
                    continue;
                ContactManifold contact = Shape.CalculateCollision(testerBody, b);
                if (contact.hasContact)
                {
                    // The penetration from the tester contact goes to the callback unchanged.
                    float penetration = contact.Penetration;
                    effect(b.unit, penetration);
                }
            }
        }
    }
}
