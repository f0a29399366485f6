/*
 * Turns this object's SurfaceAreaNode children into a closed, terrain-following outline and a flat
 * mesh that marks an area of one surface type. UpdateSpine walks the nodes in child order and
 * samples a Hermite spline through each pair of neighbours into vertebrae: points dropped onto the
 * terrain, with cumulative path lengths. The bounds and the mesh are built from those points, and
 * IsPointInArea reads both, so they must be rebuilt after the spine changes. The mesh sits on a
 * hidden child container and is colored by surface type, and the static fade flag hides or shows
 * every area at once.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

[ExecuteInEditMode]
public partial class SurfaceArea : MonoBehaviour
{
	/// <summary>
	/// surfaceIndex selects the entry of SurfaceTypes.instance.surfaceTypes used for color and
	/// name; resolution is the target length of one spine step.
	/// </summary>
	[System.Serializable]
    public struct AreaProperties
    {
        [HideInInspector]
        public int surfaceIndex;
        public float resolution;
        public bool cullVegetation;
    }

	public AreaProperties genericPropeties;
		
	/// <summary>
	/// One spine sample: the index of the node whose segment produced it, the terrain-levelled
	/// point, a horizontal vector perpendicular to the curve (up × tangent), and the path length
	/// from the first sample, in 3D and over the ground plane.
	/// </summary>
	internal class Vertebra
	{
		internal int nodeIndex;
		internal Vector3 point;
		internal Vector3 rib;
		internal float distance;
		internal float distance2D;
		
		public Vertebra( int nodeIndex, Vector3 point, Vector3 rib, float distance, float distance2D )
		{
			this.nodeIndex = nodeIndex;
			this.point = point;
			this.rib = rib;
			this.distance = distance;
			this.distance2D = distance2D;
		}
	}

    /// <summary>
    /// Sets the defaults: surface index 0, a spine step of 5 units, and vegetation culling on.
    /// </summary>
    private SurfaceArea()
    {
        this.genericPropeties.surfaceIndex = 0;
        this.genericPropeties.resolution = 5.0f;
        this.genericPropeties.cullVegetation = true;
    }

	[HideInInspector]
	public float SPLINE_SUBDIVISION = 10.0f;
	private List<Vertebra> spine = new List<Vertebra>();
	internal Bounds bounds;
	internal Bounds bounds2D;
	private Vector3 _minPos = new Vector3();
	private Vector3 _maxPos = new Vector3();

	internal GameObject container;
	internal MeshFilter meshFilter;
	internal MeshRenderer meshRenderer;
	internal Mesh mesh;
	private static bool fade = true;

    internal Vector3 minPos
    {
        get
        {
            return _minPos;
        }
        set
        {
            _minPos = value;
        }
    }

    internal Vector3 maxPos
    {
        get
        {
            return _maxPos;
        }
        set
        {
            _maxPos = value;
        }
    }

	/// <summary>
	/// Cubic Hermite curve from p0 to p1 with tangents m0 and m1. For example, t = 0 gives p0, t =
	/// 1 gives p1, and t = 0.5 gives the midpoint of p0 and p1 plus (m0 − m1)/8.
	/// </summary>
	private Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
    {
        float TT = t * t, TTT = TT * t;
        return (2 * TTT - 3 * TT + 1) * p0 + (TTT - 2 * TT + t) * m0 + (-2 * TTT + 3 * TT) * p1 + (TTT - TT) * m1;
    }
	
	/// <summary>
	/// Derivative of Hermit with respect to t; only its direction is used, to orient the ribs.
	/// </summary>
	private Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
    {
        float TT = t * t;
        return (6 * TT - 6 * t) * p0 + (3 * TT - 4 * t + 1) * m0 + (-6 * TT + 6 * t) * p1 + (3 * TT - 2 * t) * m1;
    }
	
	/// <summary>
	/// Returns the first child at or after child index nodeIndex that has a SurfaceAreaNode, or
	/// null if there is none. The argument is a child index, so it matches node order only while
	/// every earlier child is a node; the mesh container is parented last, after the nodes.
	/// </summary>
	private Transform GetNode(int nodeIndex)
	{
		for (int i=nodeIndex; i < base.transform.childCount; i++)
		{
			Transform child = base.transform.GetChild(i);
			if (child.gameObject.GetComponent(typeof(SurfaceAreaNode)))
			{
				return child;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Counts node children only, skipping others such as the mesh container.
	/// </summary>
	private int GetNodeCount() 
	{
		if (!base.transform)
		{
			return 0;
		}
		int count = 0;
		for (int i=0 ; i < base.transform.childCount; i++)
		{
			if (base.transform.GetChild(i).gameObject.GetComponent(typeof(SurfaceAreaNode)) != null)
			{
				count++;
			}
		}
		return count;
	}
	
	internal int GetVertebraCount()
	{
		return this.spine.Count;
	}
	
	/// <summary>
	/// Out-of-range indices give null instead of throwing.
	/// </summary>
	internal Vertebra GetVertebra(int idx)
	{
		if ( idx >= 0 && idx < this.spine.Count )
		{
			return this.spine[idx];
		}
		return null;
	}
		
	/// <summary>
	/// Finds the nearest vertebra by squared distance and reports its point and its path length as
	/// a fraction of the whole spine, in 3D and on the ground plane. For example, a vertebra at 50
	/// on a 200-long spine gives 0.25. The direction points toward the next vertebra, or comes from
	/// the previous one at the end. An empty spine falls back to this object's position, forward
	/// and 0.
	/// </summary>
	internal void GetClosestNode(Vector3 origin, out Vector3 point, out Vector3 dir, out float param, out float param2D)
	{
		int count = this.spine.Count;
		if (count == 0)
		{
			point = base.transform.position;
			dir = Vector3.forward;
			param = 0.0f;
			param2D = 0.0f;
			return;
		}
		float closestSqrDistance = float.PositiveInfinity;
		int closest = -1;
		for (int i=0 ; i < count; i++)
		{
			float sqrDistance = (this.spine[i].point - origin).sqrMagnitude;
			if (sqrDistance < closestSqrDistance)
			{
				closestSqrDistance = sqrDistance;
				closest = i;
			}
		}
		point = this.spine[closest].point;
		param = this.spine[closest].distance / this.spine[count-1].distance;
		param2D = this.spine[closest].distance2D / this.spine[count-1].distance2D;
		if (count == 1)
		{
			dir = Vector3.forward;
		}
		else
		{
			if (closest == count - 1)
			{
				dir = (point - this.spine[closest - 1].point).normalized;
			}
			else
			{
				dir = (this.spine[closest + 1].point - point).normalized;
			}
		}
	}
	
	private void UpdateBounds()
	{
		// Both bounds updates write _minPos and _maxPos, so those fields hold the unflattened
		// corners from whichever update ran last.
		this.bounds = this.UpdateBounds(out this._minPos, out this._maxPos);
	}
	
	private void UpdateBounds2D()
	{
		this.bounds2D = this.UpdateBounds2D(out this._minPos, out this._maxPos);
	}

	// Bounds of the spine points; with no spine, an empty box at this object.
	private Bounds UpdateBounds(out Vector3 min, out Vector3 max)
	{
		min = max = this.spine.Count > 0 ? this.spine[0].point : base.transform.position;
		foreach (Vertebra v in this.spine)
		{
			min = Vector3.Min(min, v.point);
			max = Vector3.Max(max, v.point);
		}
		Bounds b = new Bounds();
		b.SetMinMax(min, max);
		return b;
	}

	// The same box flattened to the ground plane (y = 0).
	private Bounds UpdateBounds2D(out Vector3 min, out Vector3 max)
	{
		Bounds b = this.UpdateBounds(out min, out max);
		b.SetMinMax(new Vector3(min.x, 0f, min.z), new Vector3(max.x, 0f, max.z));
		return b;
	}
	
	/// <summary>
	/// True only when all three edge cross products in x and z are strictly positive. So p must lie
	/// inside a triangle of one winding and not on an edge; triangles of the opposite winding never
	/// match.
	/// </summary>
	private bool IsPointInTriangle(Vec2 p, Vec2 t0, Vec2 t1, Vec2 t2)
	{
		return (p.x - t0.x) * (t1.z - t0.z) - (t1.x - t0.x) * (p.z - t0.z) > 0.0f
			&& (p.x - t1.x) * (t2.z - t1.z) - (t2.x - t1.x) * (p.z - t1.z) > 0.0f
			&& (p.x - t2.x) * (t0.z - t2.z) - (t0.x - t2.x) * (p.z - t2.z) > 0.0f;
	}
	
	/// <summary>
	/// Rejects points outside the bounds first, testing at the bounds' centre height so that only x
	/// and z matter. It then tests each mesh triangle in world space, adding back this object's
	/// position because UpdateMesh stores vertices relative to it.
	/// </summary>
	internal bool IsPointInArea(Vec2 p)
	{
		Vector3 rc = new Vector3(p.x, this.bounds.center.y, p.z);
		if (!this.bounds.Contains(rc))
		{
			return false;
		}
		int[] triangles = this.mesh.triangles;
		Vector3[] vertices = this.mesh.vertices;
		for (int i=0 ; i < triangles.Length; i+=3)
		{
			Vec2 t0 = (Vec2)(vertices[triangles[i]] + this.transform.position);
			Vec2 t1 = (Vec2)(vertices[triangles[i+1]] + this.transform.position);
			Vec2 t2 = (Vec2)(vertices[triangles[i+2]] + this.transform.position);
			if (this.IsPointInTriangle(p, t0, t1, t2))
			{
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Extrapolates past the last node by mirroring the second-last node through it: nodes at
	/// (4,0,0) and (10,0,0) give (16,0,0). One node gives a point 5 units to its left, and no nodes
	/// give this object's position.
	/// </summary>
	private Vector3 CalculateTail()
	{
		int nodeCount = this.GetNodeCount();
		if (nodeCount > 1)
		{
			return 2f * this.GetNode(nodeCount - 1).position - this.GetNode(nodeCount - 2).position;
		}
		if (nodeCount == 1)
		{
			return this.GetNode(0).position + Vector3.left * 5f;
		}
		return base.transform.position;
	}
	
	/// <summary>
	/// Only y changes: it is set to the raw terrain height plus bias.
	/// </summary>
	internal void LevelPoint(ref Vector3 point, float bias)
	{
        point.y = Utils.GetRawTerrainHeight(point) + bias;
	}
	
	private void Start()
	{
	}
	
	/// <summary>
	/// Shifts the four-point window (pprev, p0, p1, pnext) and the three segment lengths forward by
	/// one node, then samples the segment from p0 to p1. Each tangent is the chord across the
	/// neighbours, scaled by l01 over the sum of this segment's and the neighbour's lengths; equal
	/// lengths give half the chord, as in a Catmull-Rom spline.
	/// </summary>
	private void InsertVertebra(int i, int pointCount, float resolution, ref Vector3 p0, ref Vector3 p1, ref Vector3 pprev, ref Vector3 pnext, ref float l01, ref float lprev, ref float lnext, ref float distance, ref float distance2D)
    {
        Vector3 m0 = Vector3.zero, m1 = Vector3.zero;
        // The modulo wraps, so the last segments take their following neighbour from the start of
        // the node list.
        pprev = p0; p0 = p1; p1 = pnext; pnext = GetNode((i + 2) % pointCount).position;
        lprev = l01; l01 = lnext; lnext = (pnext - p1).magnitude;
        m0 = (p1 - pprev) * l01 / (lprev + l01);
        m1 = (pnext - p0) * l01 / (l01 + lnext);
        // A segment shorter than half the resolution still gets one step, so the step below
        // stays finite.
        int segCount = Mathf.Max(1, Mathf.RoundToInt(l01 / resolution));
        // Example: a 23-unit segment at resolution 5 rounds 4.6 to 5 steps, so t = 0.2.
        float t = 1.0f / segCount;
		// Most segments leave out t = 1 because the next segment starts there. The last two calls,
		// with i of pointCount - 2 and above, also sample t = 1, so the outline ends back on the
		// first node.
		int iCount = ( ( i < ( pointCount - 2 ) ) ? ( segCount ) : ( segCount + 1 ) );
		for ( int j=0 ; j < iCount; ++j )
		{
			float t1 = j * t; float t2 = j * t + t;
            Vector3 point1 = Hermit(p0, p1, m0, m1, t1);
            Vector3 point2 = Hermit(p0, p1, m0, m1, t2);
            Vector3 tangent = HermitDeriv(p0, p1, m0, m1, t1).normalized;
            Vector3 rib = Vector3.Cross(Vector3.up, tangent);
            // Both ends are levelled before measuring, so distance follows the terrain, while
            // distance2D measures the same step in x and z only.
            LevelPoint(ref point1, 0.0f); LevelPoint(ref point2, 0.0f);
            // Each vertebra stores the length accumulated before its own step, so the first one
            // has distance 0.
            spine.Add(new Vertebra(i, point1, rib, distance, distance2D));
            distance += ( point2 - point1 ).magnitude;
            distance2D += ( (Vec2)point2 - (Vec2)point1 ).magnitude;
		}
        // The t = 1 sample of segment pointCount - 2 is the last node, so it is relabelled with
        // that node's index.
        if (i == (pointCount - 2) )
        {
			Vertebra oldv = this.spine[ this.spine.Count - 1 ];
			oldv.nodeIndex = pointCount - 1;
			this.spine[ this.spine.Count - 1 ] = oldv;
        }
    }
	
	/// <summary>
	/// Rebuilds the spine from scratch; fewer than two nodes leave it empty. The window starts with
	/// the last node as the neighbour before the first, so the first segment already bends toward
	/// the closing one. The final call draws the segment from the last node back to the first.
	/// </summary>
	private void UpdateSpine()
	{
        spine.Clear();
		int nodeCount = GetNodeCount();
		if ( nodeCount < 2 )
		{
			return;
		}
		Vector3 tail = GetNode(nodeCount - 1).position;
		Vector3 head = GetNode(0).position;
		Vector3 pprev = tail;
		Vector3 pnext = GetNode(1).position;
        float lprev = (head - tail).magnitude;
        float lcur = lprev;
        float lnext = (pnext - head).magnitude;
        float distance = 0.0f;
        float distance2D = 0.0f;
		for (int i = 0; i < nodeCount - 1; i++)
		{
			InsertVertebra( i, nodeCount, genericPropeties.resolution, ref tail, ref head, ref pprev, ref pnext, ref lcur, ref lprev, ref lnext, ref distance, ref distance2D );
		}
		InsertVertebra( nodeCount - 1, nodeCount, genericPropeties.resolution, ref tail, ref head, ref pprev, ref pnext, ref lcur, ref lprev, ref lnext, ref distance, ref distance2D );
	}
	
	/// <summary>
	/// Destroys non-node children on the Areas layer, an earlier mesh container among them. It
	/// walks backwards so that removals don't shift indices still to be visited, and uses
	/// DestroyImmediate because the component also runs in edit mode.
	/// </summary>
	private void Cleanup()
	{
		if (!base.transform)
		{
			return;
		}
		for (int i=base.transform.childCount-1; i >=0; i--)
		{
			Transform t = base.transform.GetChild(i);
			if (t.gameObject.GetComponent(typeof(SurfaceAreaNode)) == null && t.gameObject.layer == LayerMask.NameToLayer("Areas"))
			{
				DestroyImmediate(base.transform.GetChild(i).gameObject);
			}
		}
	}
	
	/// <summary>
	/// Replaces any old container with a hidden child holding the mesh, filter and renderer;
	/// HideAndDontSave keeps it out of the hierarchy and out of saved scenes. The material is a
	/// fresh copy, so UpdateColor tints this area without changing the shared asset or other areas.
	/// </summary>
	private void CreateMesh()
	{
		Cleanup();
		this.container = new GameObject();
		this.container.transform.parent = base.gameObject.transform;
		this.container.transform.localPosition = Vector3.zero;
		this.container.transform.localRotation = Quaternion.identity;
		this.container.layer = LayerMask.NameToLayer("Areas");
		this.container.hideFlags = HideFlags.HideAndDontSave;
		this.mesh = new Mesh();
		this.meshFilter = (MeshFilter)this.container.AddComponent(typeof(MeshFilter));
		this.meshFilter.mesh = this.mesh;
		this.meshRenderer = (MeshRenderer)this.container.AddComponent(typeof(MeshRenderer));
		this.meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        this.meshRenderer.sharedMaterial = new Material(TerrainManager.Instance.surfaceAreaMaterial);
        this.meshRenderer.sharedMaterial.renderQueue = 2451;      
	}
	
    /// <summary>
    /// Builds a fan mesh: vertex 0 is the average of the spine points, and each triangle joins it
    /// to two consecutive spine points. With four spine points, the triangles are (0,1,2), (0,2,3)
    /// and (0,3,4). Fewer than three spine points leave the mesh cleared and empty.
    /// </summary>
    internal void UpdateMesh()
    {
        if (this.mesh)
        {
            this.mesh.Clear();
        }
        else
        {
            this.CreateMesh();
        }
        if (this.spine.Count < 3)
        {
            return;
        }
		int vertexCount = this.spine.Count + 1;
		int triCount = vertexCount - 1;
		int triVertexCount = 3 * triCount;
		Vector3[] vertices = new Vector3[vertexCount];
		int[] triangles = new int[triVertexCount];
		vertices[0] = Vector3.zero;
		for ( int i=1 ; i < vertexCount ; ++i )
		{
			// Vertices are stored relative to this object's position, and IsPointInArea adds it
			// back.
			vertices[i] = this.spine[i-1].point - base.gameObject.transform.position;
			vertices[0] += vertices[i];	
		}
		vertices[0] /= vertexCount-1;
		int idx = 0;
		for ( int i=1 ; i < vertexCount-1; ++i )
		{
			triangles[idx] = 0;
			triangles[idx+1] = i;
			triangles[idx+2] = i+1;
			idx += 3;
		}
		this.mesh.vertices = vertices;
		this.mesh.triangles = triangles;
        // Passing false keeps the CPU copy readable, which IsPointInArea needs for mesh.triangles
        // and mesh.vertices.
        this.mesh.UploadMeshData(false);
        this.UpdateColor();
        this.UpdateMeshProperties();
    }

    /// <summary>
    /// Orders areas by sibling index within the Areas sorting layer, so a later sibling draws over
    /// an earlier one. It also names the object as its surface type's name, an underscore, and the
    /// sibling index.
    /// </summary>
    public void UpdateMeshProperties()
    {
        if ( this.meshRenderer )
        {
            this.meshRenderer.sortingLayerName = "Areas";
            this.meshRenderer.sortingOrder = this.gameObject.transform.GetSiblingIndex();
        }
        this.gameObject.name = SurfaceTypes.instance.surfaceTypes[this.genericPropeties.surfaceIndex].name + "_" + this.gameObject.transform.GetSiblingIndex();
    }
	
	/// <summary>
	/// With fade on, the area is hidden and given alpha 0; with fade off, it is shown opaque in its
	/// surface type's color.
	/// </summary>
	private void UpdateColor()
	{
		if ( !this.meshRenderer )
		{
			return;
		}
        int mode = 0;
        Color color = SurfaceTypes.instance.surfaceTypes[genericPropeties.surfaceIndex].color;
        if ( !SurfaceArea.fade || mode == 2)
        {
            color.a = 1.0f;
            this.meshRenderer.enabled = true;
        }
        else
        {
            if ( mode == 1 )
            {
                this.meshRenderer.enabled = true;
            }
            else
            {
                color.a = 0.0f;
                this.meshRenderer.enabled = false;
            }
        }
		this.meshRenderer.sharedMaterial.color = color;
	}
	
	/// <summary>
	/// Sets the shared flag and reapplies colors to every SurfaceArea currently loaded; areas made
	/// later pick the flag up on their next UpdateColor.
	/// </summary>
	public static void Fade( bool fade )
	{
		SurfaceArea.fade = fade;
		SurfaceArea[] areas = FindObjectsOfType<SurfaceArea>();
		foreach(SurfaceArea s in areas)
		{
			s.UpdateColor();
		}
	}
	
}
