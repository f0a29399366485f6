/*
 * Records one collision between two bodies: contact points, a normal pointing from b toward a,
 * penetration, and combined restitution. Resolve either notifies a trigger's unit or applies
 * impulses to each body through ApplyImpulse; PositionalCorrection then pushes apart overlapping
 * bodies that are neither ghost nor trigger. The shared noContact instance has no bodies, so
 * hasContact is false for it, and both methods read a and b directly.
 */
using UnityEngine;
using Kite.Physics2D;
namespace Kite.Physics2D {
	internal class ContactManifold
	{
		internal static ContactManifold noContact = new ContactManifold();

		private Body a;
		private Body b;

		private Vec2 normal;
		private float penetration;
		private Vec2[] contacts;
		private float restitution;

		/// <summary>
		/// Penetration up to k_slop is left uncorrected; percent is the fraction of the remainder
		/// removed per call.
		/// </summary>
		private const float k_slop = 0.05f;
		private const float percent = 0.4f;

		internal float Penetration { get { return penetration; } }

		internal bool hasContact { get { return (a != null && b != null); } }

		private ContactManifold () {}

		internal ContactManifold(Body a, Body b, Vec2[] contacts, Vec2 normal, float penetration)
		{
			this.a = a;
			this.b = b;
			this.normal = normal;
			this.penetration = penetration;
			this.contacts = contacts;
			// Takes the largest of the pair's lower restitution and either ghost override: 0.2 and
			// 0.8 with no overrides gives 0.2, and a 0.5 override raises it to 0.5.
			restitution = Mathf.Max(new[] { //order of importance
				Mathf.Min(a.restitution, b.restitution),
				a.restitutionOverride,
				b.restitutionOverride
			});
		}

		internal void Resolve()
		{
			// A trigger gets no impulse; its unit is told only when its interaction mask includes
			// the other body's type. When a is the trigger, b is not checked.
			if(a.bodyType == Body.BodyType.Trigger) {
				if(a.unit != null && Utils.HasFlag(a.interactionFlags, b.bodyType)) {
					a.unit.AddCollision(b.unit, Vec2.zero, Vec2.zero);
				}
				return;
			} else if(b.bodyType == Body.BodyType.Trigger) {
				if(b.unit != null && Utils.HasFlag(b.interactionFlags, a.bodyType)) {
					b.unit.AddCollision(a.unit, Vec2.zero, Vec2.zero);
				}
				return;
			}

			foreach(var contact in contacts) {
				Vec2 ra = contact - a.position;
				Vec2 rb = contact - b.position;

				Vec2 rv = b.velocity + Vec2.Cross(b.angularVelocity, rb) - a.velocity - Vec2.Cross(a.angularVelocity, ra);
				float contactVelocity = Vec2.Dot(rv, normal);
				// A negative value means the bodies are separating along the normal, so this
				// contact gets no impulse.
				if(contactVelocity < 0.0f) {
					continue;
				}

				float invMa = a.inverseMass;
				float invMb = b.inverseMass;
				float invIa = a.inverseMoment;
				float invIb = b.inverseMoment;

				bool applyA = true;
				bool applyB = true;

				// A body that does not interact with the other's type, or that ignores its class,
				// is treated as infinite mass, so the other body takes the whole response.
				if(!Utils.HasFlag(a.interactionFlags, b.bodyType) || Utils.HasFlag(a.ignoreFlags, b.bodyClass)) {
					invMa = 0f;
					invIa = 0f;
					applyA = false;
				}
				if(!Utils.HasFlag(b.interactionFlags, a.bodyType) || Utils.HasFlag(b.ignoreFlags, a.bodyClass)) {
					invMb = 0f;
					invIb = 0f;
					applyB = false;
				}

				float raCrossN = Vec2.Cross(ra, normal);
				float rbCrossN = Vec2.Cross(rb, normal);
				float invMass = invMa + invMb +
								Utils.Sqr(raCrossN) * invIa +
								Utils.Sqr(rbCrossN) * invIb;

				// Example: contactVelocity 2, restitution 0.5, invMass 1 and one contact give j =
				// -3; b receives -3 times the normal, away from a, and a receives the opposite.
				float j = -(1 + restitution) * contactVelocity;
				j /= invMass;
				j /= contacts.Length;

				Vec2 impulse = normal * j;

				if(applyA) a.ApplyImpulse(b, -impulse, ra, penetration);
				if(applyB) b.ApplyImpulse(a, impulse, rb, penetration);
			}
		}

		internal void PositionalCorrection()
		{
			if(Utils.HasAnyFlag(a.bodyType, Body.BodyType.Ghost | Body.BodyType.Trigger) ||
			   Utils.HasAnyFlag(b.bodyType, Body.BodyType.Ghost | Body.BodyType.Trigger)
			   ) {
				return;
			}
			// Example: penetration 0.25 with both inverse masses 1 gives (0.2 / 2) × 0.4 = 0.04,
			// so a moves +0.04 and b moves −0.04 along the normal.
			Vec2 correction = (Mathf.Max(penetration - k_slop, 0.0f) / (a.inverseMass + b.inverseMass)) * normal * percent;

			a.position += correction * a.inverseMass;
			b.position -= correction * b.inverseMass;
		}


	}
}
