// Stand-in for the Unity engine: Rigidbody. No physics is simulated: it keeps its values, and forces change its velocity (computed for real).
namespace UnityEngine
{
	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }
		public float mass { get; set; } = 1f;
		public float drag { get; set; }
		public float angularDrag { get; set; } = 0.05f;
		public bool isKinematic { get; set; }
		public Vector3 centerOfMass { get; set; }
		public Vector3 position { get => transform.position; set => transform.position = value; }
		public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
		public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
		{
			if (isKinematic) return;
			switch (mode)
			{
				case ForceMode.Force: velocity += force * Time.fixedDeltaTime / mass; break;
				case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
				case ForceMode.Impulse: velocity += force / mass; break;
				default: velocity += force; break;
			}
		}
		// Pushes away from the explosion, fading linearly to zero at the radius; upwardsModifier lifts the apparent origin below the body.
		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
		{
			Vector3 pos = transform.position, origin = explosionPosition - Vector3.up * upwardsModifier;
			Vector3 d = pos - origin;
			float dist = d.magnitude;
			float f = explosionRadius > 0f ? explosionForce * Mathf.Clamp01(1f - Vector3.Distance(pos, explosionPosition) / explosionRadius) : explosionForce;
			if (f <= 0f) return;
			AddForce((dist > 0f ? d / dist : Vector3.up) * f, mode);
		}
		public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
	}
}
