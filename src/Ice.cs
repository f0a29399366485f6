using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// A sheet of ice: a rectangle of size (x by z) in the object's space. Holes broken into it are
/// kept with their radius; each hole leaves a crack decal through TerrainManager and, unless
/// silenced, plays the cracking sound.
/// </summary>
public class Ice : MonoBehaviour
{
	public Vector2 size = new Vector2(100f, 100f);
	public AudioSource crackSource;
	public AudioClip crackClip;
	public AudioClip impactClip;

	struct Hole
	{
		internal Vector3 position;
		internal float radius;
	}

	readonly List<Hole> holes = new List<Hole>();

	/// <summary>
	/// With includeHoles, any point of the sheet counts; without it a point inside a hole does not.
	/// </summary>
	internal bool IsPositionOnIce(Vector3 position, bool includeHoles = false)
	{
		Vector3 local = transform.InverseTransformPoint(position);
		if (Mathf.Abs(local.x) > size.x * 0.5f || Mathf.Abs(local.z) > size.y * 0.5f)
			return false;
		if (includeHoles)
			return true;
		foreach (Hole hole in holes)
		{
			Vector3 d = position - hole.position;
			if (d.x * d.x + d.z * d.z <= hole.radius * hole.radius)
				return false;
		}
		return true;
	}

	internal bool IsOverlappingIce(Rect area)
	{
		float xMin = float.MaxValue, zMin = float.MaxValue, xMax = float.MinValue, zMax = float.MinValue;
		for (int i = 0; i < 4; i++)
		{
			Vector3 corner = transform.TransformPoint(new Vector3((i & 1) == 0 ? -size.x * 0.5f : size.x * 0.5f, 0f, (i & 2) == 0 ? -size.y * 0.5f : size.y * 0.5f));
			xMin = Mathf.Min(xMin, corner.x);
			xMax = Mathf.Max(xMax, corner.x);
			zMin = Mathf.Min(zMin, corner.z);
			zMax = Mathf.Max(zMax, corner.z);
		}
		return Rect.MinMaxRect(xMin, zMin, xMax, zMax).Overlaps(area);
	}

	internal void CreateHole(Vector3 position, float radius, bool impact, bool forceNoSound)
	{
		holes.Add(new Hole { position = position, radius = radius });
		TerrainManager terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
		if (terrain)
			terrain.AddIceCrack(position, radius);
		if (!forceNoSound)
			PlayCrack(position, impact);
	}

	/// <summary>
	/// Breaks a hole at each of the points that lies in the area and on this sheet, with one sound
	/// for them all.
	/// </summary>
	internal void CreateHoleInArea(Rect area, List<Vec2> points, float radius)
	{
		bool any = false;
		Vector3 first = Vector3.zero;
		foreach (Vec2 point in points)
		{
			Vector3 position = point;
			if (!area.Contains(new Vector2(point.x, point.z)) || !IsPositionOnIce(position, true))
				continue;
			position.y = transform.position.y;
			if (!any)
				first = position;
			any = true;
			CreateHole(position, radius, false, true);
		}
		if (any)
			PlayCrack(first, false);
	}

	void PlayCrack(Vector3 position, bool impact)
	{
		AudioClip clip = impact && impactClip ? impactClip : crackClip;
		if (!crackSource || !clip)
			return;
		crackSource.transform.position = position;
		crackSource.clip = clip;
		crackSource.Play();
	}
}
