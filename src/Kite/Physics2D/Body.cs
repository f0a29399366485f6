/*
 * Body holds one simulated 2D body: its mass, moment and drag come from a BodyPrototype through
 * the Shape built in the constructor, and it carries pose, linear velocity, angular velocity split
 * into two parts, and driving inputs. Control stores throttle, steering and brake. StepPosition
 * moves the pose, syncs the shape, then applies throttle, drag and steering to the velocities
 * through HalfStepVelocity. ContactManifold calls ApplyImpulse while resolving a collision and
 * moves position directly during positional correction. A zero inverseMass makes StepPosition,
 * HalfStepVelocity and ApplyImpulse return at once.
 */
using System;

namespace Kite.Physics2D
{
	internal class Body
	{
		/// <summary>
		/// Collisions add only to the impulse part, which decays under radial drag alone; the
		/// steering part is driven by the steering input.
		/// </summary>
		internal float angularVelocity { get { return impulseAngularVelocity + steeringVelocity; } }
		/// <summary>
		/// One enum serves as both the body type and the interaction mask; ContactManifold tests
		/// interactionFlags against the other body's bodyType.
		/// </summary>
		[Flags]
		public enum BodyType {
			None = 0,
			RigidBody = 1,
			Ghost = 1 << 1,
			Trigger = 1 << 2,
			Irrelevant = 1 << 7,
		}

		[Flags]
        public enum BodyClass {
			None = 0,
            Unclassified = 1,
            Class1 = 1 << 1,
            Class2 = 1 << 2,
            World = 1 << 3,
            // Player1's bodies are Class1 and every other player's Class2, as the constructor sets.
            AllyShip = Class1,
            EnemyShip = Class2
        }

        internal BodyType bodyType = BodyType.RigidBody;
        /// <summary>
        /// Classes whose bodies this one takes no impulse from in ContactManifold.Resolve, tested
        /// against the other body's bodyClass.
        /// </summary>
        internal BodyClass ignoreFlags;
		internal BodyType interactionFlags = BodyType.RigidBody;
		internal BodyClass bodyClass = BodyClass.Unclassified;

		internal float mass;
		internal float inverseMass;
		internal float inverseMoment;
		internal float halfLength;
		internal float halfWidth;
		internal float restitution;
		/// <summary>
		/// Competes in ContactManifold's maximum with the pair's lower restitution; it is copied
		/// from restitution only when the body type is exactly Ghost, and otherwise keeps the field
		/// default of zero.
		/// </summary>
		internal float restitutionOverride;
		/// <summary>
		/// After UpdateProperties, x is the lateral coefficient times the side cross-section and z
		/// is the forward coefficient times the front cross-section.
		/// </summary>
		internal Vec2 dragCoefficient;
		internal float radialDragCoefficient;
		internal float steeringDragCoefficient;
		/// <summary>
		/// Multiplies linear drag in HalfStepVelocity; Control sets it, and the default of 1 leaves
		/// drag unchanged.
		/// </summary>
		internal float brakeFactor = 1f;

		internal Vec2 position;
		internal Vec2 velocity;
		internal Angle rotation;
		internal float impulseAngularVelocity;
		internal Shape shape;
		internal Vec2 throttle;
		internal float steering;
		internal float steeringVelocity;

		internal ServerUnit unit;

		private Body() {}

		internal Body(BodyPrototype bp, ServerUnit unit, Vec2 position, Angle rotation)
		{
			// Box has no case here, so Box prototypes and any other unlisted type throw; HalfSpace
			// ignores bp.size.
			shape = null;
			switch(bp.shape)
			{
			case Shape.ShapeType.Sphere:
				shape = new Sphere2D(position, rotation, bp.size);
				break;
			case Shape.ShapeType.Capsule:
				shape = new Capsule(position, rotation, bp.size);
				break;
			case Shape.ShapeType.HalfSpace:
				shape = new HalfSpace(position, rotation, UnityEngine.Vector3.zero);
				break;
			default: throw new NotSupportedException();
			}

			this.position = position;
			this.rotation = rotation;

			velocity = Vec2.zero;
			impulseAngularVelocity = 0.0f;
			throttle = Vec2.zero;
			steering = 0f;
			steeringVelocity = 0f;

			this.unit = unit;
			if(unit != null)
			{
				SetBodyClass((int)(unit.state.player) == 0 ? BodyClass.Class1 : BodyClass.Class2);
			}

			// Must run after the switch because mass and moment are read from the shape; bodyType
			// is still RigidBody at this point, so the Ghost branch inside does not fire, and
			// SetBodyType covers it later.
			UpdateProperties(bp);
		}

		/// <summary>
		/// flags lists the body types this body reacts to; switching to a type other than Ghost
		/// leaves any earlier restitutionOverride in place.
		/// </summary>
		internal void SetBodyType(BodyType bodyType, BodyType flags)
		{
			this.bodyType = bodyType;
			this.interactionFlags = flags;
			if(bodyType == BodyType.Ghost)
			{
				restitutionOverride = restitution;
			}
		}

		internal void SetBodyClass(BodyClass bodyClass)
		{
			this.bodyClass = bodyClass;
		}

		internal void SetIgnore(BodyClass ignoreFlags)
		{
			this.ignoreFlags = ignoreFlags;
		}

		private void UpdateProperties(BodyPrototype bp)
		{
			// Density is scaled first, for example density 1000 with the default scaler 0.0001
			// gives 0.1.
			mass = shape.GetMass(bp.density * bp.densityScaler);
			float moment = shape.GetMomentOfInertia(bp.density * bp.densityScaler);

			// A zero mass or moment gives a zero inverse, which the integration and impulse code
			// read as immovable.
			inverseMass = mass > 0f ? 1f / mass : 0f;
			inverseMoment = moment > 0f ? 1f / moment : 0f;
			// halfWidth normalises ghost overlap in ApplyImpulse; halfLength is the lever arm for
			// rotational drag.
			halfWidth = 0.5f * bp.size.x;
			halfLength = 0.5f * bp.size.z;
			restitution = bp.restitution;

			// Example: size.x 2, size.z 10, dragHeight 1, dragScaler 0.0001 gives xCross 0.0002
			// and zCross 0.001, so lateral drag (x) uses the larger side area.
			float xCross = bp.size.x * bp.dragHeight * bp.dragScaler;
			float zCross = bp.size.z * bp.dragHeight * bp.dragScaler;

			dragCoefficient = bp.dragCoefficient;
			
			dragCoefficient.x *= zCross;
			dragCoefficient.z *= xCross;

			radialDragCoefficient = bp.radialDragCoefficient * bp.dragHeight * bp.dragScaler;
			steeringDragCoefficient = bp.steeringDragCoefficient * bp.dragHeight * bp.dragScaler;

			if(bodyType == BodyType.Ghost)
			{
				restitutionOverride = restitution;
			}
		}

		/// <summary>
		/// Throttle is added as a world-space acceleration; drag is then worked out in the body
		/// frame, with x as the lateral component and z as the forward component.
		/// </summary>
		internal void HalfStepVelocity(float deltaT)
		{
			if(inverseMass == 0.0f) {
				return;
			}

			//Throttle
			velocity += throttle * deltaT;

			//LateralDragForce
			Vec2 force, forward, lateral;
			forward = rotation.ToDir();
			lateral = Vec2.Perpendicular(forward, -1f);
			Vec2 localVelocity = new Vec2(Vec2.Dot(velocity, lateral), Vec2.Dot(velocity, forward)); 
			//F(D) = (1/2) * p * v^2 * C(D) * A
			Vec2 sqrVelocity = new Vec2(Utils.Sqr(localVelocity.x), Utils.Sqr(localVelocity.z));
			if(dragCoefficient.x > 0.0f || dragCoefficient.z > 0f)
			{
				force = new Vec2(
					498.5f * sqrVelocity.x * dragCoefficient.x * inverseMass * deltaT,
					498.5f * sqrVelocity.z * dragCoefficient.z * inverseMass * deltaT
				);
				force *= brakeFactor;

				// The clamp lets drag at most cancel a component, never reverse it: a lateral
				// speed of 2 with a computed drag of 5 drops to exactly 0.
				force.x = UnityEngine.Mathf.Sign(localVelocity.x) * UnityEngine.Mathf.Clamp(force.x, 0f, UnityEngine.Mathf.Abs(localVelocity.x));
				force.z = UnityEngine.Mathf.Sign(localVelocity.z) * UnityEngine.Mathf.Clamp(force.z, 0f, UnityEngine.Mathf.Abs(localVelocity.z));

				// Converts the body-frame drag back to world space before subtracting it.
				Vec2 dragForce = force.x * lateral + force.z * forward;
				velocity -= dragForce;
			}

			// The impulse part gets no acceleration, only drag; the steering part accelerates by
			// the steering input.
			impulseAngularVelocity = CalculateAngularVelocity(impulseAngularVelocity, 0f, radialDragCoefficient, deltaT);
			steeringVelocity = CalculateAngularVelocity(steeringVelocity, steering, steeringDragCoefficient, deltaT);
		}

		/// <summary>
		/// Integrates the acceleration, then removes a quadratic drag that is clamped to the
		/// current speed so the sign never flips.
		/// </summary>
		private float CalculateAngularVelocity(float current, float acceleration, float radialDragCoeff, float deltaT)
		{
			float newVelocity = current + acceleration * deltaT;

			if(radialDragCoeff > 0.0f)
			{
				float r2 = Utils.Sqr(halfLength);
				// Squaring twice gives halfLength to the fourth power, for example halfLength 2
				// gives 16.
				r2 *= r2;

				float rotationalDragForce = 249.25f * Utils.Sqr(newVelocity) * radialDragCoeff * r2;
				float rotationalDragVelocity = UnityEngine.Mathf.Clamp(rotationalDragForce * inverseMoment * deltaT, 0, UnityEngine.Mathf.Abs(newVelocity));

				newVelocity -= UnityEngine.Mathf.Sign(newVelocity) * rotationalDragVelocity;
			}

			return newVelocity;
		}

		/// <summary>
		/// Order: position and rotation advance with the current velocities, angular velocity is
		/// converted from radians to degrees, the shape is synced so the next collision test sees
		/// the new pose, and then the velocities are updated for the following step.
		/// </summary>
		internal void StepPosition(float deltaT)
		{
			if(inverseMass == 0.0f) {
				return;
			}

			position += velocity * deltaT;
			rotation += Angle.FromDegrees(angularVelocity * deltaT * UnityEngine.Mathf.Rad2Deg);

			shape.Update(position, rotation);

			HalfStepVelocity(deltaT);
		}

		/// <summary>
		/// Only stores the inputs; they take effect in the next HalfStepVelocity.
		/// </summary>
		internal void Control(Vec2 throttle, float steering, float brake = 1f) //THROTTLE
		{
			this.throttle = throttle;
			this.steering = steering;
			this.brakeFactor = brake;
		}

		/// <summary>
		/// contactVector is the offset from this body's position to the contact point.
		/// </summary>
		internal void ApplyImpulse(Body collider, Vec2 impulse, Vec2 contactVector, float penetration)
		{
			if(inverseMass == 0.0f) {
				return;
			}
			if(this.bodyType == BodyType.Ghost && collider.bodyType == BodyType.Ghost) {
				// Between two ghosts the impulse shrinks with overlap relative to halfWidth:
				// penetration 1 with halfWidth 2 halves it.
				float overlap = UnityEngine.Mathf.Clamp(penetration / halfWidth, 0f, 1f);
				impulse *= overlap;
			}
			
			Vec2 worldPos = contactVector + position;

			velocity += inverseMass * impulse;
			// The angular change goes only into the impulse part, using the lever arm crossed with
			// the impulse.
			impulseAngularVelocity += inverseMoment * Vec2.Cross(contactVector, impulse);

			// Ghost bodies do not report collisions to their unit; worldPos is used only for this
			// report.
			if(unit != null && this.bodyType != BodyType.Ghost)
			{
				unit.AddCollision(collider.unit, worldPos, impulse);
			}
		}

		/// <summary>
		/// Clears pose and velocities but keeps throttle, steering and brake.
		/// </summary>
		internal void Reset(Vec2 position, Angle rotation)
		{
			this.position = position;
			velocity = Vec2.zero;
			this.rotation = rotation;
			impulseAngularVelocity = 0.0f;
			steeringVelocity = 0f;
			shape.Update(position, rotation);
		}

		/// <summary>
		/// Bypasses UpdateProperties, so mass fields stay zero and the body never moves; the shape
		/// is a zero-size sphere at the origin.
		/// </summary>
		internal static Body GetTesterBody()
		{
			return new Body()
			{
				shape = new Sphere2D(Vec2.zero, Angle.Zero, UnityEngine.Vector3.zero)
			};
		}
	}
}
