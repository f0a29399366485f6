using UnityEngine;
using System;


//A Unity MonoBehaviour containing an encapsulated SplineData with 3D coordinates + UI plumbing to add/remove/move spline nodes
[ExecuteInEditMode]
public class Spline : MonoBehaviour, ISplineNodeProvider
{
	// Child Transforms carrying a SplineNode are the nodes of this spline.
	// Everything else which is not a node gets ignored.

	private Spline()
	{
		// The constructor gives every spline a resolution of 1 and a green color before any
		// serialized values are applied.
		data.genericPropeties.resolution = 1f;
		data.genericPropeties.color = Color.green;
	}

	private Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
	{
		return (2.0f * p1 +
			   (p0 * -1.0f + p2) * t +
			   (2.0f * p0 - 5.0f * p1 + 4.0f * p2 - p3) * (t * t) +
			   (p0 * -1.0f + 3.0f * p1 - 3.0f * p2 + p3) * (t * t * t)) * 0.5f;
	}

	[HideInInspector]
	public Bounds bounds;

	public SplineData data = new SplineData();

	public bool isDesign = true;

	[HideInInspector]
	public float SPLINE_SUBDIVISION = 10f;

	/// <summary>
	/// Scans children from nodeIndex onward and returns the first one with a SplineNode, so the
	/// index matches the node count only when no non-node child sits before it.
	/// </summary>
	private Transform GetNode(int nodeIndex)
	{
		int childCount = transform.childCount;
		for (int i = nodeIndex; i < childCount; i++)
		{
			Transform go = transform.GetChild(i);
			bool isNode = go.gameObject.GetComponent<SplineNode>() ? true : false;
			if (isNode)
				return go;
		}
		return null;
	}

	public Vector3 GetCenter()
	{
		return transform.position;
	}

	/// <summary>
	/// Throws if no node child exists at or after nodeIndex, because GetNode returns null then.
	/// </summary>
	public Vector3 GetNodePoint(int nodeIndex)
	{
		return GetNode(nodeIndex).position;
	}

	public int GetNodeCount()
	{
		// Guards against a destroyed component, where transform evaluates to false.
		if (!transform)
			return 0;

		int nodeCount = 0;
		int childCount = transform.childCount;
		for (int i = 0; i < childCount; i++)
		{
			bool isNode = transform.GetChild(i).gameObject.GetComponent<SplineNode>() ? true : false;
			if (isNode)
				++nodeCount;
		}

		return nodeCount;
	}

	//Retorna o ponto mais perto do personagem na spline
	internal Vector3 GetClosestPointToPosition(Vector3 pos)
	{
		// The spine is built on demand, so the first query after a node change may still see a
		// stale spine unless the spine was cleared.
		if (data.spine.Count == 0)
		{
			data.UpdateSpine(this);
		}
		Vector3 po = Vector3.zero;
		float mind = float.MaxValue;
		// Only sampled vertebra points are compared, so the result is a vertebra and not an exact
		// projection onto the curve.
		int l = data.spine.Count;
		for(int i = 0; i < l; ++i)
		{
			Vector3 p = data.spine[i].point;
			float d = (p - pos).sqrMagnitude;
			if(d < mind)
			{
				mind = d;
				po = p;
			}
		}
		return po;
	}

	/// <summary>
	/// 2D cross product on the XZ plane; its sign tells which side of the line p1 to p2 the third
	/// point lies on, and zero means the points are collinear.
	/// </summary>
	private float IsLeft( Vector3 pos, Vector3 p1, Vector3 p2)
	{
		return (((p2.x) - (p1.x)) * ((pos.z) - (p1.z)) - ((pos.x) - (p1.x)) * ((p2.z) - (p1.z)));
	}


	// Assumes polygon points are given in counter clockwise order
	internal bool IsInside(Vector3 pos)
	{
		// Open splines have no interior, so they always report outside.
		if (!data.genericPropeties.loop)
			return false;
		var cent = bounds.center;
		// Flattening the height keeps the bounds test to the ground plane.
		pos.y = cent.y;

		if (!bounds.Contains(pos))
			return false;

		if (data.spine.Count == 0)
		{
			data.UpdateSpine(this);
		}
		int windingNumber = 0;
		int l = data.spine.Count;
		for (int i = 0; i < l; ++i)
		{
			Vector3 p = data.spine[i].point;
			// The last vertebra wraps to the first to close the polygon.
			Vector3 p2 = data.spine[i == data.spine.Count - 1 ? 0 : i + 1].point;
			if (p.z <= pos.z) //its the first point
			{
				if (p2.z > pos.z) //its from different line
					if (IsLeft(p, p2, pos) > 0) //is point left of line
						++windingNumber;
			}
			else //its the second point
			{
				if (p2.z <= pos.z)
					if (IsLeft(p, p2, pos) < 0) //is point right of line
						--windingNumber;
			}
		}

		// windingNumber == 0 only when point is outside
		return (windingNumber != 0);
	}


	// Test if Character overlaps spline borders
	internal bool isDistanceToSplineLessThan(Vector3 point, float maxDistance)
	{
		var temp = bounds;
		// Growing the bounds by maxDistance lets points far outside be rejected before any loop
		// over the spine.
		temp.Expand(maxDistance);
		if (!temp.Contains(point))
			return false;

		// Because does not matter the square root (IF, AND ONLY IF, BOTH ARE NON-NEGATIVE NUMBERS), 
		// smartly uses Squared values to improve performance.
		float sqrDist = maxDistance * maxDistance;
		int l = data.spine.Count;
		for (int i = 0; i < l; ++i)
		{
			// Only vertebra points are tested, so a point near the curve between two widely spaced
			// vertebrae can be missed.
			if ((data.spine[i].point - point).sqrMagnitude < sqrDist)
				return true;
		}

		return false;
	}

	Vector3 CalculateTail()
	{
		int cnt = GetNodeCount();
		if (cnt > 1)
		{
			// extending tail by last spline segment
			return 2 * GetNode(cnt - 1).position - GetNode(cnt - 2).position;
		}
		else if (cnt == 1)
		{
			return GetNode(0).position + Vector3.left * data.genericPropeties.resolution;
		}
		else
		{
			return this.transform.position;
		}
	}

	void Start()
	{
	}

	internal void ServerStart()
	{
		// The spine is rebuilt here because it is not serialized and starts out empty.
		data.UpdateSpine(this);
	}
}
