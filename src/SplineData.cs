using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

[System.Serializable]
public class SplineData
{
	[Serializable]
	public struct SplineProperties
	{
		public VerticalType verticalType;

		public bool loop;
		public float resolution;
		internal float precision;

		public Color color;
	}

	public SplineProperties genericPropeties;
	internal Vector3 center;
	internal List<Vertebra> spine = new List<Vertebra>();

	[Serializable]
	public enum VerticalType
	{
		Free,
		Planar,
		FollowTerrain
	}

	/// <summary>
	/// One sample of the tessellated curve; rib is the horizontal vector perpendicular to the
	/// tangent.
	/// </summary>
	internal class Vertebra
	{
		internal int nodeIndex;
		internal Vector3 point;
		internal Vector3 rib;
		internal float distance; // cumulative distance of the spine
		internal float distance2D; // cumulative distance of the spine on the ground plane
		internal bool marked;

		private Vertebra()
		{
		}

		public Vertebra(int nodeIndex, Vector3 point, Vector3 rib, float distance, float distance2D)
		{
			this.nodeIndex = nodeIndex;
			this.point = point;
			this.rib = rib;
			this.distance = distance;
			this.distance2D = distance2D;
		}
	}

	public SplineData()
	{
	}

	internal int GetVertebraCount()
	{
		return spine.Count;
	}

	internal SplineData.Vertebra GetVertebra(int idx)
	{
		// Out-of-range indices return null instead of throwing.
		if (idx >= 0 && idx < spine.Count)
			return spine[idx];
		return null;
	}

	internal float GetLength2D()
	{
		if (spine.Count <= 1)
		{
			return 0;
		}
		float result = spine[spine.Count - 1].distance2D;
		if (genericPropeties.loop)
		//adiciona distancia a partir do fim da spline
		{
			// A loop adds the closing gap from the last vertebra back to the first, measured on
			// the ground plane.
			result += ((Vec2)(spine[0].point - spine[spine.Count - 1].point)).magnitude;
		}
		return result;
	}

	internal int GetClosestNode(Vector3 origin)
	{
		int count = spine.Count;
		if (count == 0)
			return -1;

		// Squared distances are compared since the ordering matches the real distances.
		float min = float.PositiveInfinity;
		int numClosest = -1;
		for(int i = 0; i < count; ++i)
		{
			float l = (spine[i].point - origin).sqrMagnitude;
			if (l < min)
			{
				min = l;
				numClosest = i;
			}
		}
		return numClosest;
	}

	//retorna o ponto mais próximo da spline em relação a posição passada como parâmetro + engloba alguns calculos e melhorias
	//classe ponto não é usada a fim de nao precisar de adição de variáveis e os da spline sao necessários
	internal void GetClosestNode(Vector3 origin, out Vector3 point, out Vector3 dir, out float param, out float param2D)
	{
		int count = spine.Count;
		if (count == 0)
		{
			point = center;
			dir = Vector3.forward;
			param = 0f;
			param2D = 0f;
		}
		else
		{
			int numClosest = GetClosestNode(origin);
			point = spine[numClosest].point;
			// param is in 0..1 along the sampled length; if the last cumulative distance is zero
			// the division yields NaN or infinity.
			param = spine[numClosest].distance / spine[count - 1].distance;
			param2D = spine[numClosest].distance2D / spine[count - 1].distance2D;

			if (count == 1)
			//unico ponto na spline
			{
				dir = Vector3.forward;
			}
			else if (numClosest == count - 1)
			//ultimo ponto na spline
			{
				// At the last vertebra there is no next point, so the direction comes from the
				// previous one.
				dir = (point - spine[numClosest - 1].point).normalized;
			}
			else
			//todos os outros
			{
				dir = (spine[numClosest + 1].point - point).normalized;
			}
		}
	}

	internal Vec2 GetClosestPoint2D(Vec2 origin)
	{
		// this is O(#node)
		int count = spine.Count;
		if (count == 0) return origin;
		if (count == 1) return (Vec2)spine[0].point;

		Vec2 closestPoint = origin;
		float minDistSqr = float.PositiveInfinity;
		for (int i = 0; i < count - 1; i++)
		{
			// Each consecutive vertebra pair is a straight segment; projection gives a closer
			// point than vertex sampling.
			ProcessSegment(origin, (Vec2)spine[i].point, (Vec2)spine[i + 1].point, ref minDistSqr, ref closestPoint);
		}

		// last segment
		if (genericPropeties.loop)
		{
			ProcessSegment(origin, (Vec2)spine[count - 1].point, (Vec2)spine[0].point, ref minDistSqr, ref closestPoint);
		}

		return closestPoint;
	}

	void ProcessSegment(Vec2 origin, Vec2 p1, Vec2 p2, ref float minDistSqr, ref Vec2 closestPoint)
	{
		Segment seg = new Segment(p1, p2);
		float distSqr = float.PositiveInfinity;
		Vec2 pointOnSeg = Vec2.zero;

		// Zero-length segments are skipped, since projecting onto them would divide by zero.
		if (seg.Direction.sqrMagnitude > 0)
		{

			float t = seg.WhereIsPointOnSegment(origin);
			if (t < 0f)
			{
				distSqr = (origin - seg.P1).sqrMagnitude;
				pointOnSeg = seg.P1;
			}
			else if (t > 1f)
			{
				distSqr = (origin - seg.P2).sqrMagnitude;
				pointOnSeg = seg.P2;
			}
			else
			{
				distSqr = Utils.Sqr(seg.PointLineDistance(origin));
				pointOnSeg = seg.Project(t);
			}

			if (distSqr < minDistSqr)
			{
				minDistSqr = distSqr;
				closestPoint = pointOnSeg;
			}
		}
	}

	private Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
	{
		float t2 = t * t;
		float t3 = t2 * t;
		// Cubic Hermite basis: t=0 gives p0 and t=1 gives p1, with m0 and m1 as the end tangents.
		return (2 * t3 - 3 * t2 + 1) * p0 + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * p1 + (t3 - t2) * m1;
	}

	// Derivative of hermit spline
	private Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
	{
		float t2 = t * t;
		return (6 * t2 - 6 * t) * p0 + (3 * t2 - 4 * t + 1) * m0 + (-6 * t2 + 6 * t) * p1 + (3 * t2 - 2 * t) * m1;
	}

	private void LevelPoint(ref Vector3 point, float bias)
	{
		switch (genericPropeties.verticalType)
		{
			case VerticalType.Planar:
				// Planar puts every point at the center height plus bias; Free leaves y untouched.
				point.y = center.y + bias;
				break;
			case VerticalType.FollowTerrain:
				// Call terrain getHeight with the direct Terrain method
				point.y = Utils.GetRawTerrainHeight(point) + bias;
				break;
		}
	}

	private void InsertVertebra( ISplineNodeProvider host, int i, int pointCount, float resolution, ref Vector3 p0, ref Vector3 p1, ref Vector3 pprev,
		ref Vector3 pnext, ref float l01, ref float lprev, ref float lnext, ref float distance, ref float distance2D)
	{

		Vector3 m0 = Vector3.zero;
		Vector3 m1 = Vector3.zero;
		if (genericPropeties.loop)
		{
			// Slides the four-point window one node forward; the order matters because each value
			// is read before being overwritten.
			pprev = p0;
			p0 = p1;
			p1 = pnext;
			pnext = host.GetNodePoint((i + 2) % pointCount);
			lprev = l01;
			l01 = lnext;
			lnext = (pnext - p1).magnitude;

			// Tangents are scaled by l01 over the neighbouring span sum, which keeps uneven node
			// spacing from overshooting.
			m0 = (p1 - pprev) * l01 / (lprev + l01);
			m1 = (pnext - p0) * l01 / (l01 + lnext);
		}
		else
		{
			pprev = p0;
			p0 = p1;
			p1 = pnext;
			// Beyond the last node of an open spline pnext is zero and its tangent is replaced
			// below.
			pnext = (i < pointCount - 2) ? host.GetNodePoint(i + 2) : Vector3.zero;
			lprev = l01;
			l01 = lnext;
			lnext = (pnext - p1).magnitude;

			m0 = (i > 0) ? (p1 - pprev) * l01 / (lprev + l01) : p1 - p0;
			m1 = (i < pointCount - 2) ? (pnext - p0) * l01 / (l01 + lnext) : p1 - p0;

			if (i == 0)
			{
				// The first and last segments mirror the inner tangent across the chord, because
				// they have no outer neighbour.
				m0 = -Vector3.Reflect(m1, (p1-p0).normalized);
			}

			if (i == pointCount - 2)
			{
				m1 = -Vector3.Reflect(m0, (p1 - p0).normalized);
			}
		}

		// Samples per segment come from the chord length, for example 10 units at resolution 2
		// gives 5; a chord shorter than half the resolution still gets one sample.
		int vertebraCount = Mathf.Max(1, Mathf.RoundToInt(l01 / resolution));
		float step = 1f / vertebraCount;
		// Only the final segment (the closing one of a loop) samples its end point, so shared node points are not duplicated.
		int vc = i < (genericPropeties.loop ? pointCount - 1 : pointCount - 2) ? vertebraCount : vertebraCount + 1; // add 1 vertebra at the last point
		for (int j = 0; j < vc; j++)
		{
			float s = j * step;

			var point = Hermit(p0, p1, m0, m1, s);
			var point2 = Hermit(p0, p1, m0, m1, s + step);
			var derivah = HermitDeriv(p0, p1, m0, m1, s).normalized;
			var rib = Vector3.Cross(Vector3.up, derivah);

			LevelPoint(ref point, 0);
			LevelPoint(ref point2, 0);

			spine.Add(new Vertebra(i, point, rib, distance, distance2D));

			// Distances accumulate after adding, so each vertebra stores the distance to its own
			// start.
			distance += (point2 - point).magnitude;
			distance2D += ((Vec2)point2 - (Vec2)point).magnitude;
		}

		// The closing vertebra sits on the last node, so it takes that node's index.
		if (!genericPropeties.loop && i == pointCount - 2) // marca ultimo ponto
		{
			Vertebra v = spine[spine.Count - 1];
			v.nodeIndex = pointCount - 1;
			spine[spine.Count - 1] = v;
		}
	}

	internal void UpdateSpine(ISplineNodeProvider host)
	{
		// Resolution falls back to 1 when it is not positive, which would otherwise break the
		// sample count.
		float r = genericPropeties.resolution > 0 ? genericPropeties.resolution : 1f;
		if (genericPropeties.precision > 0f)
			PrecisionTessellateSpline(host, r, genericPropeties.precision);
		else
			UpdateSpine(host, r);
	}

	// Link the nodes points in a organic matter. This is the brain behind the level prop. :-|
	internal void UpdateSpine(ISplineNodeProvider host, float resolution)
	{
		spine.Clear();
		center = host.GetCenter();

		int pointCount = host.GetNodeCount();
		if (pointCount < 2)
			return;

		// For an open spline p0 is only a placeholder, since the first window shift overwrites its
		// role.
		var p0 = genericPropeties.loop ? host.GetNodePoint(pointCount - 1) : Vector3.zero;
		var p1 = host.GetNodePoint(0);
		var pprev = p0;
		var pnext = host.GetNodePoint(1);

		float lprev = (p1 - p0).magnitude;
		float lLast = lprev;
		float lnext = (pnext - p1).magnitude;

		float distance = 0f;
		float distance2D = 0f;
		for (int i = 0; i < pointCount - 1; i++)
		{
			InsertVertebra(host, i, pointCount, resolution, ref p0, ref p1, ref pprev, ref pnext, ref lprev, ref lLast, ref lnext, ref distance, ref distance2D);
		}
		if (genericPropeties.loop)
		{
			// A loop adds the segment from the last node back to node 0 through the modulo index.
			InsertVertebra(host, pointCount - 1, pointCount, resolution, ref p0, ref p1, ref pprev, ref pnext, ref lprev, ref lLast, ref lnext, ref distance, ref distance2D);
		}
	}

	internal void PrecisionTessellateSpline(ISplineNodeProvider host, float resolution, float precision)
	{
		// sub-divides the resolution
		UpdateSpine(host, precision);

		// mark nodes which are aligned with resolution
		// (other nodes are not needed for mesh building and should be treated such as straigh road)
		if (spine.Count > 0)
		{
			float distanceFromLast = spine[spine.Count - 1].distance;
			// Walks backward from the end and marks a vertebra each time at least one resolution
			// of distance has passed since the previous mark.
			for (int i = spine.Count - 2; i >= 0; i--)
			{
				float diff = distanceFromLast - spine[i].distance;
				if (diff >= resolution)
				{
					distanceFromLast = spine[i].distance;
					spine[i].marked = true;
				}
			}
		}
	}
}
