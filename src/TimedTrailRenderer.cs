using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The older trail of effects: while emit is on it records the object's path, a point each
/// minVertexDistance, and drops points older than lifeTime.
/// </summary>
public class TimedTrailRenderer : MonoBehaviour
{
	public bool emit = true;
	public float lifeTime = 1f;
	public float minVertexDistance = 0.1f;

	struct TrailPoint
	{
		public Vector3 position;
		public float time;
	}

	readonly List<TrailPoint> points = new List<TrailPoint>();

	public void Update()
	{
		float now = Time.time;
		points.RemoveAll(p => now - p.time > lifeTime);
		if (!emit)
			return;
		Vector3 position = transform.position;
		if (points.Count == 0 || (points[points.Count - 1].position - position).sqrMagnitude >= minVertexDistance * minVertexDistance)
			points.Add(new TrailPoint { position = position, time = now });
	}

	internal void Clear()
	{
		points.Clear();
	}

	internal void Restart()
	{
		points.Clear();
		emit = true;
	}

	/// <summary>
	/// Alive while emitting or while any recorded point is younger than lifeTime.
	/// </summary>
	internal bool IsAlive()
	{
		if (emit)
			return true;
		float now = Time.time;
		return points.Exists(p => now - p.time <= lifeTime);
	}
}
