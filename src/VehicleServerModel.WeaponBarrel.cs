/*
 * Models one recoiling gun barrel: AddImpulse replaces the velocity, and each Update steps a
 * damped spring that pulls the recoil offset back to zero while dynamicOffset drifts toward the
 * deployed or transport slide position. Clone copies only the numbers; the owner later points the
 * copy at its own transform.
 */
using Kite;

using UnityEngine;

public partial class VehicleServerModel
{
	private class WeaponBarrel : IPart<VehicleServerModel.WeaponBarrel>
	{
		internal ServerTransform transform;
		internal float offset;
		internal float baseOffset;
		internal float offsetModifier;
		internal float dynamicOffset;
		internal float velocity;

		internal WeaponBarrel()
		{
			offset = 0f;
			velocity = 0f;
		}

		internal WeaponBarrel(ServerTransform t, Transform ct)
		{
			transform = t;
			baseOffset = ct.localPosition.z;
			dynamicOffset = baseOffset;
			offset = 0f;
			velocity = 0f;
		}

		public VehicleServerModel.WeaponBarrel Clone()
		{
			return new WeaponBarrel { offset = offset, baseOffset = baseOffset, dynamicOffset = dynamicOffset, velocity = velocity };
		}

		public int Comparison(VehicleServerModel.WeaponBarrel y)
		{
			return string.CompareOrdinal(transform.name, y.transform.name);
		}

		internal void Update()
		{
			// Damping is three times the stiffness root, above the critical two, so the barrel
			// settles without oscillating; for impulse 2 the first step gives offset about 0.069
			// and velocity about 0.74.
			float stiffness = 4.1887903f;
			float damping = 3f * stiffness;
			stiffness = Utils.Sqr(stiffness);
			float acceleration = -damping * velocity - stiffness * offset;
			offset += (velocity + 0.5f * acceleration * 0.05f) * 0.05f;
			velocity += acceleration * 0.05f;
			offset = Mathf.Clamp(offset, 0f, 1f);
			dynamicOffset = Mathf.MoveTowards(dynamicOffset, baseOffset + offsetModifier, 0.05f);
			transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, dynamicOffset - offset);
		}

		internal void AddImpulse(float impulse)
		{
			velocity = impulse;
		}
	}
}
