/*
 * Draws a fading line trail behind this object's position. OnEnable builds a separate trail object
 * with its own mesh and a gradient texture. Each Update, unless the game is paused, UpdateSegments
 * drops expired segments, recomputes alpha, width and offset points, and moves or adds the head
 * segment. UpdateMesh then rebuilds a line mesh whenever the frustum check on the accumulated
 * bounds returns below 1. Restart, Clear and IsAlive let other code restart, empty or poll the
 * trail.
 */
using UnityEngine;
using System.Collections.Generic;

public class KiteTrailRenderer : MonoBehaviour {
  private static Profiler.Section profileKiteTrailRendererUpdate = new Profiler.Section("KiteTrailRenderer.Update", Profiler.Frame.Client);

	/// <summary>
	/// One trail point. center is the followed position, point is center shifted sideways by
	/// centerLineOffset, distance is the running length along the trail, and start marks a point
	/// that no line connects back to.
	/// </summary>
	class TrailSegment {
		public Vector3 center;
		public Vector3 dir;
		public Vector3 point;
		public float distance;
		public float alpha;
		public float width;
		public float creationTime;
		public bool start;
	}

	public Material material;
  public bool emit = true;
  public float lifeTime = 1.0f;
	public float minStartDistance;
	public float maxStartDistance = 1.0f;
	public float maxSegmentLength = 10.0f;
	public float maxSegmentAngle = 10.0f;
	public bool randomBetweenTwoColorOverLifeTimeGradients;
	public Gradient colorOverLifeTime;
	[ConditionalHide("randomBetweenTwoColorOverLifeTimeGradients", HideInInspector = true)]
	public Gradient colorOverLifeTime2;
	public float colorIntroLength;
	public float colorOutroLength;
	public AnimationCurve widthOverLifeTime;
	[Tooltip("Multiply the distance with this number, then multiply the width with the result. If set less than zero, ignore.")]
	public float widthOverDistance = -1.0f;
	public bool varyWidthOverInverseDistance;
	[ConditionalHide("varyWidthOverInverseDistance", HideInInspector = true)]
	public AnimationCurve widthOverInverseDistance;
	public float centerLineOffset;

	/// <summary>
	/// Ordered oldest first: UpdateSegments removes entries from the front, and the last entry is
	/// the moving head.
	/// </summary>
	List<TrailSegment> segments = new List<TrailSegment>();
	/// <summary>
	/// Grows with each added point and is rebuilt only after segments expire; Update uses it to
	/// decide whether to rebuild the mesh.
	/// </summary>
	Bounds bounds;
	GameObject trailObject;
	Mesh mesh;
	MeshRenderer meshRenderer;
	MeshFilter meshFilter;
	MaterialPropertyBlock materialProperties;

	/// <summary>
	/// Random in [0, 1] when two gradients are enabled, else 0; it stays fixed until the next
	/// OnEnable.
	/// </summary>
	float colorOverLifeTimeFactor;
	bool lastEmit;
	Vector3 lastPosition;

	float invLifeTime;
	float invColorIntroLength;
	float invColorOutroLength;

	List<Vector3> vertices = new List<Vector3>();
	List<Vector3> dirs = new List<Vector3>();
	List<Vector4> uvs = new List<Vector4>();
	List<int> indices = new List<int>();

	Texture2D gradientTexture;
	const int gradientTextureWidth = 16;		// Evaluate the color gradient at 16 points, store those in the texture.

	float maxSegmentLengthSqr { get { return maxSegmentLength * maxSegmentLength; } }

	void OnEnable() {
		// The trail lives on its own object, not as a child of this one, so moving this transform
		// doesn't drag the drawn segments with it.
		trailObject = new GameObject(name + " Trail");
		if(MonoBehaviourSingleton<GameLogic>.instance.tempStore) {
			trailObject.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
		}
		mesh = new Mesh();
		mesh.name = trailObject.name + " Mesh";
		meshFilter = trailObject.AddComponent<MeshFilter>();
		meshFilter.sharedMesh = mesh;

		meshRenderer = trailObject.AddComponent<MeshRenderer>();
		meshRenderer.material = material;
		materialProperties = new MaterialPropertyBlock();

		colorOverLifeTimeFactor = randomBetweenTwoColorOverLifeTimeGradients ? UnityEngine.Random.Range(0.0f, 1.0f) : 0.0f;
		lastEmit = emit;
		lastPosition = transform.position;
		invLifeTime = 1.0f / lifeTime;
		if(colorIntroLength > 0.0f)
			invColorIntroLength = 1.0f / colorIntroLength;
		if(colorOutroLength > 0.0f)
			invColorOutroLength = 1.0f / colorOutroLength;

		// The texture has one row when the factor is 0 and two otherwise: row 0 samples
		// colorOverLifeTime and row 1 samples colorOverLifeTime2.
		int textureLayerCount = Mathf.CeilToInt(colorOverLifeTimeFactor) + 1;
		Color[] pixels = new Color[gradientTextureWidth * textureLayerCount];
		for(int x = 0; x < textureLayerCount; ++x) {
			for(int y = 0; y < gradientTextureWidth; ++y) {
				// Samples are taken at 0, 1/16, … 15/16, so the gradient's value at exactly 1 is
				// never stored.
				float t = y / (float)gradientTextureWidth;
				pixels[x * gradientTextureWidth + y] = x == 0 
					? colorOverLifeTime.Evaluate(t) 
					: colorOverLifeTime2.Evaluate(t);
			}
		}
		gradientTexture = new Texture2D(gradientTextureWidth, textureLayerCount, TextureFormat.RGBA32, false, true);
		gradientTexture.SetPixels(pixels);
		gradientTexture.Apply(false, true);
		materialProperties = new MaterialPropertyBlock();
		materialProperties.SetTexture("_GradientTexture", gradientTexture);
		// Example: a factor of 0 gives v = 0.25, and a factor of 1 gives v = 0.75.
		float v = (colorOverLifeTimeFactor + 0.5f) * 0.5f;
		materialProperties.SetFloat("_GradientTextureV", v);
		meshRenderer.SetPropertyBlock(materialProperties);

		bounds = new Bounds(lastPosition, Vector3.zero);

		if(emit) {
			CreateInitialSegments();
		}

	}

	void OnDisable() {
		Destroy(trailObject);
		Destroy(mesh);
		Destroy(gradientTexture);
	}

	void Update() {
		profileKiteTrailRendererUpdate.Begin();

		// While paused, segments are neither expired nor moved, but UpdateMesh still runs.
		if(!MetaGameSingleton<MetaGame>.instance.isPaused) {
			Profiler.BeginSample("KiteTrailRenderer.UpdateSegments");
			UpdateSegments();
			Profiler.EndSample();
		}
		if(MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(bounds) < 1) {
			Profiler.BeginSample("KiteTrailRenderer.UpdateMesh");
			UpdateMesh();
			Profiler.EndSample();
		}

		profileKiteTrailRendererUpdate.End();
    }

	/// <summary>
	/// Resetting lastPosition keeps the first movement from measuring a jump from wherever emission
	/// stopped; the new start pair begins an unconnected piece of the trail.
	/// </summary>
	internal void Restart() {
		emit = true;
		lastEmit = true;
		lastPosition = transform.position;
		CreateInitialSegments();
	}

	internal void Clear() {
		segments.Clear();
	}

	internal bool IsAlive() {
		if(emit)
			return true;
		foreach(TrailSegment segment in segments) {
			if(IsSegmentAlive(segment)) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Adds a start point and a head point at the same position; UpdateSegments moves the head and
	/// needs at least these two entries.
	/// </summary>
	void CreateInitialSegments() {
		var position = transform.position;
		AddSegment(position, true);
		AddSegment(position, false);
	}

	void AddSegment(Vector3 pos, bool start = false) {
		var segment = new TrailSegment();
		segment.center = pos;
		segment.point = pos;
		// With fewer than two existing segments there is no previous direction, so the object's
		// forward vector is used.
		segment.dir = segments.Count > 1 ? (segment.center - segments[segments.Count - 1].center).normalized : transform.forward;
		// This runs before the Add, so it is the recomputed distance of the current last segment;
		// with an empty list the index is -1 and a random start distance comes back.
		segment.distance = GetSegmentDistance(segments.Count - 1);
		segment.alpha = 1.0f;
		if(colorIntroLength > 0.0f)
			segment.alpha *= Mathf.Clamp01(segment.distance * invColorIntroLength);
		// Example: widthOverDistance 0.5 at distance 4 doubles the curve's start width; a negative
		// value leaves it unchanged.
		segment.width = widthOverLifeTime.Evaluate(0.0f) * (widthOverDistance < 0.0f ? 1.0f : segment.distance * widthOverDistance);
		segment.creationTime = Time.time;
		segment.start = start;
		segments.Add(segment);
		bounds.Encapsulate(segment.point);
	}

	/// <summary>
	/// Distance is cumulative: the previous distance plus the gap between centers. Any index of 0
	/// or below yields a fresh random value between minStartDistance and maxStartDistance.
	/// </summary>
	float GetSegmentDistance(int index) {
		if(index > 0) {
			TrailSegment segment = segments[index];
			TrailSegment previousSegment = segments[index - 1];
			return (previousSegment.distance + (segment.center - previousSegment.center).magnitude);
		}
       return UnityEngine.Random.Range(minStartDistance, maxStartDistance);
	}

	void UpdateSegments() {
		var position = transform.position;

		bool rebuildBounds = false;
		// Segments expire in creation order, so only the front needs checking.
		while(segments.Count > 0 && !IsSegmentAlive(segments[0])) {
			segments.RemoveAt(0);
			rebuildBounds = true;
		}
		// Bounds can't shrink, so after removals they restart at the current position and the loop
		// below re-encapsulates every remaining point.
		if(rebuildBounds)
			bounds = new Bounds(position, Vector3.zero);
		if(segments.Count > 0)
			segments[0].start = true;
		// totalDepth is the head's distance, and minDepth is the span from the second point to the
		// head. With one or zero segments, both lookups use an index of 0 or below and get
		// separate random values.
		var totalDepth = GetSegmentDistance(segments.Count - 1);
		var secondSegmentIndex = Mathf.Min(segments.Count - 1, 1);
		var minDepth = totalDepth - GetSegmentDistance(secondSegmentIndex);
		var inverseMinDepth = varyWidthOverInverseDistance && minDepth > 0.0f ? (1.0f / minDepth) : 0.0f;

		TrailSegment prevSegment = null, segment = null;
		// Each interior direction becomes the average of its neighbours' directions; prevSegment
		// is the already smoothed segment, so the smoothing carries forward along the trail.
		if(centerLineOffset != 0.0f && segments.Count > 2) {
			prevSegment = segments[0];
			segment = segments[1];
			for(int i = 2, e = segments.Count; i < e; ++i) {
				var nextSegment = segments[i];
				segment.dir = ((prevSegment.dir + nextSegment.dir) * 0.5f);
				prevSegment = segment;
				segment = nextSegment;
			}
		}

		foreach(var _segment in segments) {
			// t is age as a fraction of lifeTime: 0 at creation and 1 when the segment expires.
			float t = (Time.time - _segment.creationTime) * invLifeTime;
			_segment.alpha = 1.0f;
			// Example: colorIntroLength 2 at distance 1 gives alpha 0.5; the outro does the same,
			// measured back from the head.
			if(colorIntroLength > 0.0f)
				_segment.alpha *= Mathf.Clamp01(_segment.distance * invColorIntroLength);
			if(colorOutroLength > 0.0f)
				_segment.alpha *= Mathf.Clamp01((totalDepth - _segment.distance) * invColorOutroLength);
			_segment.width = widthOverLifeTime.Evaluate(t) * (widthOverDistance < 0.0f ? 1.0f : _segment.distance * widthOverDistance);
			if(varyWidthOverInverseDistance && minDepth > 0.0f) {
				// The curve input runs from 0 at the head to about 1 at the second point, since
				// minDepth is that span.
				_segment.width *= widthOverInverseDistance.Evaluate((totalDepth - _segment.distance) * inverseMinDepth);
			}
			if(centerLineOffset != 0.0f) {
				// The sideways offset scales with the width, so a centerLineOffset of 0.5 moves
				// the point half a width off the center line.
				float centerLineOffsetActual = centerLineOffset * _segment.width;
				_segment.point = _segment.center + (Vector3)Kite.Vec2.Perpendicular(_segment.dir, centerLineOffsetActual);
			}
			if(rebuildBounds)
				bounds.Encapsulate(_segment.point);
		}

		// Ages, alpha and width above still update while the trail is idle. lastPosition is
		// kept as it was; lastEmit records that emission stopped.
		if(!emit)
			lastEmit = false;
		if(!emit || (position - lastPosition).sqrMagnitude < Mathf.Epsilon)
			return;
		// When emission resumes, a new start pair breaks the line so the idle gap is not bridged.
		if((emit && !lastEmit) || segments.Count < 2) {
			CreateInitialSegments();
		}

		var index = segments.Count - 1;
		segment = segments[index];
		prevSegment = segments[index - 1];

		segment.center = position;
		segment.point = segment.center;
		segment.dir = (position - lastPosition).normalized;
		// normalized gives zero for a very small move, so the previous segment's direction is
		// kept.
		if(segment.dir == Vector3.zero)
			segment.dir = prevSegment.dir;
		segment.distance = GetSegmentDistance(index);

		bounds.Encapsulate(segment.point);

		// A new head is added when this head is farther than maxSegmentLength from its neighbour,
		// or when the neighbour-to-last-position direction and the current movement differ by more
		// than maxSegmentAngle degrees. The old head then stays fixed.
		var segmentDeltaVector = segment.center - prevSegment.center;
		var segmentDistanceLong = segmentDeltaVector.sqrMagnitude > maxSegmentLengthSqr;
		var ourDir = (lastPosition - prevSegment.center).normalized;
		var segmentAngleWideEnough = ourDir != Vector3.zero
			&& segment.dir != Vector3.zero
			&& Vector3.Angle(ourDir, segment.dir) > maxSegmentAngle;
		if(segmentDistanceLong || segmentAngleWideEnough)
			AddSegment(segment.center, false);

		lastEmit = emit;
		lastPosition = position;
	}

	bool IsSegmentAlive(TrailSegment segment) {
		// A segment dies once lifeTime seconds have passed since it was created.
		return segment.creationTime + lifeTime > Time.time;
	}

	void UpdateMesh() {
		vertices.Clear();
		dirs.Clear();
		uvs.Clear();
		indices.Clear();

		// With fewer than two points the mesh is left empty.
		if(segments.Count >= 2) {
			for(int i = 0, e = segments.Count; i< e; ++i) {
				var _segment = segments[i];
				vertices.Add(_segment.point);
				dirs.Add(_segment.dir);
				// uv0 packs distance, alpha, width and normalized age, and uv1 carries the
				// direction, for the material to read.
				uvs.Add(new Vector4(_segment.distance, _segment.alpha, _segment.width, (Time.time - _segment.creationTime) * invLifeTime));
				// Each point is linked to the one before it, except at start points; this is what
				// splits the trail into separate pieces.
				if(i != 0 && !_segment.start) {
					indices.Add(i - 1);
					indices.Add(i);
				}
			}
		}

		mesh.Clear();
		mesh.SetVertices(vertices);
		mesh.SetUVs(0, uvs);
		mesh.SetUVs(1, dirs);
		mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
		mesh.UploadMeshData(false);
	}

}
