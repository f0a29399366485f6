using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Kite;

/// <summary>
/// Small shared helpers: flag tests, math, hierarchy searches and a few engine chores.
/// </summary>
public static class Utils
{
	public enum OnOff
	{
		Off,
		On
	}

	/// <summary>A cell of a grid.</summary>
	public struct Coordinates
	{
		public int x;
		public int y;
	}

	/// <summary>A value held by reference.</summary>
	public class Container<T>
	{
		public T value;
	}

	public const float Pi2 = Mathf.PI * 2f;

	public static bool Color32sAreEqual(Color32 a, Color32 b)
	{
		return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
	}

	/// <summary>True when every bit of flag is set in value.</summary>
	public static bool HasFlag<T>(T value, T flag) where T : struct, Enum
	{
		long f = Convert.ToInt64(flag);
		return (Convert.ToInt64(value) & f) == f;
	}

	/// <summary>True when any bit of flags is set in value.</summary>
	public static bool HasAnyFlag<T>(this T value, T flags) where T : struct, Enum
	{
		return (Convert.ToInt64(value) & Convert.ToInt64(flags)) != 0;
	}

	public static float Sqr(this float x)
	{
		return x * x;
	}

	/// <summary>An element picked with ServerRandom, so every peer picks the same; default for an empty sequence.</summary>
	public static T RandomElement<T>(this IEnumerable<T> items)
	{
		var list = items as IList<T> ?? new List<T>(items);
		return list.Count == 0 ? default : list[Mathf.Min(ServerRandom.Range(0, list.Count), list.Count - 1)];
	}

	/// <summary>
	/// Real roots of a·t² + b·t + c = 0, smaller first in t1; returns their count. A zero a
	/// solves the line b·t + c = 0; a double root counts once. Unused outputs are NaN.
	/// </summary>
	public static int SolveQuadratic(float a, float b, float c, out float t1, out float t2)
	{
		t1 = t2 = float.NaN;
		if (a == 0f)
		{
			if (b == 0f) return 0;
			t1 = -c / b;
			return 1;
		}
		float disc = b * b - 4f * a * c;
		if (disc < 0f) return 0;
		if (disc == 0f)
		{
			t1 = -b / (2f * a);
			return 1;
		}
		float s = Mathf.Sqrt(disc);
		float r1 = (-b - s) / (2f * a), r2 = (-b + s) / (2f * a);
		t1 = Mathf.Min(r1, r2);
		t2 = Mathf.Max(r1, r2);
		return 2;
	}

	public static void Swap<T>(ref T a, ref T b)
	{
		T t = a;
		a = b;
		b = t;
	}

	/// <summary>Puts the pair in ascending order.</summary>
	public static void Sort<T>(ref T a, ref T b) where T : IComparable<T>
	{
		if (a.CompareTo(b) > 0) Swap(ref a, ref b);
	}

	public static void Fill<T>(T[] array, T value)
	{
		for (int i = 0; i < array.Length; i++) array[i] = value;
	}

	/// <summary>a modulo n, never negative for a positive n: Mod(-1, 5) is 4.</summary>
	public static int Mod(int a, int n)
	{
		return ((a % n) + n) % n;
	}

	public static float Frac(float x)
	{
		return x - Mathf.Floor(x);
	}

	/// <summary>Where value lies between min and max, clamped to 0..1.</summary>
	public static float MapValue(float min, float max, float value)
	{
		return Mathf.Clamp01((value - min) / (max - min));
	}

	/// <summary>A hash of the whole-number cell that holds v.</summary>
	public static int HashInt(Vector3 v)
	{
		unchecked
		{
			return Mathf.FloorToInt(v.x) * 73856093 ^ Mathf.FloorToInt(v.y) * 19349663 ^ Mathf.FloorToInt(v.z) * 83492791;
		}
	}

	/// <summary>A random ground offset within a circle of diameter scatter, from ServerRandom.</summary>
	public static Vec2 CalculateScatterVector(float scatter)
	{
		return ServerRandom.PosAround(Vec2.zero, 0f, scatter * 0.5f);
	}

	public static float DistanceToPoint(Ray ray, Vector3 point)
	{
		return Vector3.Cross(ray.direction.normalized, point - ray.origin).magnitude;
	}

	/// <summary>Distance from point to the line through a and b.</summary>
	public static float LineDistanceToPoint(Vector3 a, Vector3 b, Vector3 point)
	{
		Vector3 d = b - a;
		if (d.sqrMagnitude == 0f) return (point - a).magnitude;
		return Vector3.Cross(d.normalized, point - a).magnitude;
	}

	/// <summary>The closest points of two lines given by a point and a direction; false when parallel.</summary>
	public static bool ClosestPointsOnTwoLines(out Vector3 closest1, out Vector3 closest2, Vector3 point1, Vector3 vec1, Vector3 point2, Vector3 vec2)
	{
		float a = Vector3.Dot(vec1, vec1), b = Vector3.Dot(vec1, vec2), e = Vector3.Dot(vec2, vec2);
		float d = a * e - b * b;
		if (d == 0f)
		{
			closest1 = Vector3.zero;
			closest2 = Vector3.zero;
			return false;
		}
		Vector3 r = point1 - point2;
		float c = Vector3.Dot(vec1, r), f = Vector3.Dot(vec2, r);
		closest1 = point1 + vec1 * ((b * f - c * e) / d);
		closest2 = point2 + vec2 * ((a * f - c * b) / d);
		return true;
	}

	public static Quaternion FromToRotation(Vector3 from, Vector3 to)
	{
		return Quaternion.FromToRotation(from, to);
	}

	/// <summary>The height of the rendered terrain under pos, or of the height map when there is none.</summary>
	public static float GetRawTerrainHeight(Vector3 pos)
	{
		Terrain terrain = Terrain.activeTerrain;
		if (terrain == null) return TerrainManager.GetHeight(pos);
		return terrain.SampleHeight(pos) + terrain.transform.position.y;
	}

	public static Vector3 GetTerrainNormal(Vec2 pos)
	{
		return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal(pos);
	}

	/// <summary>The time of the curve's last key.</summary>
	public static float GetDuration(AnimationCurve curve)
	{
		return curve.length == 0 ? 0f : curve[curve.length - 1].time;
	}

	public static string GetHexString(Color c)
	{
		return "#" + ((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f)).ToString("X2")
			+ ((byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f)).ToString("X2")
			+ ((byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f)).ToString("X2");
	}

	public static void SetShaderKeyword(string keyword, bool on)
	{
		if (on) Shader.EnableKeyword(keyword);
		else Shader.DisableKeyword(keyword);
	}

	public static void LogMemoryUsage(string label)
	{
		Debug.Log(label + ": managed memory " + (GC.GetTotalMemory(false) / 1024) + " KB");
	}

	/// <summary>Depth-first search below parent for a transform of that exact name.</summary>
	public static Transform FindChildRecursive(Transform parent, string name)
	{
		for (int i = 0; i < parent.childCount; i++)
		{
			Transform child = parent.GetChild(i);
			if (child.name == name) return child;
			Transform found = FindChildRecursive(child, name);
			if (found != null) return found;
		}
		return null;
	}

	/// <summary>Every transform below parent whose name starts with prefix, depth-first.</summary>
	public static List<Transform> FindChildren(Transform parent, string prefix)
	{
		var result = new List<Transform>();
		for (int i = 0; i < parent.childCount; i++)
		{
			Transform child = parent.GetChild(i);
			if (child.name.StartsWith(prefix, StringComparison.Ordinal)) result.Add(child);
			result.AddRange(FindChildren(child, prefix));
		}
		return result;
	}

	/// <summary>The first T on the object or on one of its parents.</summary>
	public static T FindComponentInHierarchyUp<T>(GameObject go) where T : Component
	{
		for (Transform t = go.transform; t != null; t = t.parent)
		{
			T c = t.GetComponent<T>();
			if (c != null) return c;
		}
		return null;
	}

	/// <summary>The first T in the children of go, leaving out go itself.</summary>
	public static T GetComponentInChildren_NoParent<T>(this GameObject go) where T : Component
	{
		foreach (T c in go.GetComponentsInChildren<T>())
		{
			if (c.gameObject != go) return c;
		}
		return null;
	}

	/// <summary>Pushes every rigidbody whose collider lies within radius of pos.</summary>
	public static void AddExplosionForce(Vector3 pos, float radius, float power)
	{
		foreach (Collider col in Physics.OverlapSphere(pos, radius))
		{
			if (col.attachedRigidbody != null)
				col.attachedRigidbody.AddExplosionForce(power, pos, radius);
		}
	}

	/// <summary>Per-vertex tangents from positions, normals and the first UV set.</summary>
	public static void CalculateMeshTangents(Mesh mesh)
	{
		int[] triangles = mesh.triangles;
		Vector3[] vertices = mesh.vertices;
		Vector2[] uv = mesh.uv;
		Vector3[] normals = mesh.normals;
		int n = vertices.Length;
		var tan1 = new Vector3[n];
		var tan2 = new Vector3[n];
		for (int i = 0; i + 2 < triangles.Length; i += 3)
		{
			int i1 = triangles[i], i2 = triangles[i + 1], i3 = triangles[i + 2];
			Vector3 e1 = vertices[i2] - vertices[i1], e2 = vertices[i3] - vertices[i1];
			Vector2 w1 = uv[i2] - uv[i1], w2 = uv[i3] - uv[i1];
			float d = w1.x * w2.y - w2.x * w1.y;
			float r = d == 0f ? 0f : 1f / d;
			Vector3 sdir = (e1 * w2.y - e2 * w1.y) * r;
			Vector3 tdir = (e2 * w1.x - e1 * w2.x) * r;
			tan1[i1] += sdir; tan1[i2] += sdir; tan1[i3] += sdir;
			tan2[i1] += tdir; tan2[i2] += tdir; tan2[i3] += tdir;
		}
		var tangents = new Vector4[n];
		for (int i = 0; i < n; i++)
		{
			Vector3 nm = normals[i], t = tan1[i];
			Vector3 tt = (t - nm * Vector3.Dot(nm, t)).normalized;
			float w = Vector3.Dot(Vector3.Cross(nm, t), tan2[i]) < 0f ? -1f : 1f;
			tangents[i] = new Vector4(tt.x, tt.y, tt.z, w);
		}
		mesh.tangents = tangents;
	}

	/// <summary>27 floats, nine coefficients for each of red, green and blue.</summary>
	public static SphericalHarmonicsL2 LoadSHData(float[] data)
	{
		var sh = new SphericalHarmonicsL2();
		for (int rgb = 0; rgb < 3; rgb++)
			for (int c = 0; c < 9; c++)
				sh[rgb, c] = data[rgb * 9 + c];
		return sh;
	}

	/// <summary>Writes RenderSettings.ambientProbe into the unity_SH* shader constants.</summary>
	public static void SetAmbientProbeToGlobalShaderConstants()
	{
		SphericalHarmonicsL2 sh = RenderSettings.ambientProbe;
		string[] a = { "unity_SHAr", "unity_SHAg", "unity_SHAb" };
		string[] b = { "unity_SHBr", "unity_SHBg", "unity_SHBb" };
		for (int i = 0; i < 3; i++)
		{
			Shader.SetGlobalVector(a[i], new Vector4(sh[i, 3], sh[i, 1], sh[i, 2], sh[i, 0] - sh[i, 6]));
			Shader.SetGlobalVector(b[i], new Vector4(sh[i, 4], sh[i, 5], sh[i, 6] * 3f, sh[i, 7]));
		}
		Shader.SetGlobalVector("unity_SHC", new Vector4(sh[0, 8], sh[1, 8], sh[2, 8], 1f));
	}
}
