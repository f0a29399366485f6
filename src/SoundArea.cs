/*
 * Moves its child AudioSource each frame to the point of its spline-bounded area nearest the
 * camera's audio listener. Outside the area that point lies on the spline; inside, the source
 * follows the listener. The inside test uses a PolygonCollider2D built lazily from the spine in
 * the XZ plane, and the height becomes whichever of ground or water is higher.
 */
using System.Linq;
using UnityEngine;

public class SoundArea : MonoBehaviour
{
	private Spline areaSpline;
	private UnityEngine.AudioSource audioSource;
	private UnityEngine.PolygonCollider2D areaCollider;
	private bool initialized;
	private void Start()
	{
		areaSpline = GetComponent<Spline>();
		audioSource = GetComponentInChildren<UnityEngine.AudioSource>();
	}
	private void Initialize()
	{
		if (!initialized)
		{
			// Set before the check, so ServerStart runs at most once, on the first frame that all
			// required objects exist.
			initialized = true;
			if (areaSpline)
			{
				areaSpline.ServerStart();
			}
		}
	}
	private void Update()
	{
		if (UnityEngine.Application.isPlaying && areaSpline && audioSource && MonoBehaviourSingleton<CameraControl>.instance && MonoBehaviourSingleton<CameraControl>.instance.audioListener)
		{
			Initialize();
			audioSource.transform.position = GetClosestPointInArea(MonoBehaviourSingleton<CameraControl>.instance.audioListener.position);
		}
	}
	private UnityEngine.Vector3 GetClosestPointInArea(UnityEngine.Vector3 pos)
	{
		UnityEngine.Vector3 vector = base.transform.position;
		if (!areaSpline)
		{
			UnityEngine.Debug.LogWarning("Lake: GetClosestPointInArea() called, but there is no areaSpline set! Returning transform.position.", this);
			return vector;
		}
		if (IsPositionInsideArea(pos))
		{
			vector.x = pos.x;
			vector.z = pos.z;
		}
		else
		{
			vector = areaSpline.data.GetClosestPoint2D(pos);
		}
		UnityEngine.Vector3 a = TerrainManager.AlignToGround(vector);
		UnityEngine.Vector3 b = TerrainManager.AlignToWater(vector);
		vector.y = UnityEngine.Mathf.Max(a.y, b.y);
		return vector;
	}
	private bool IsPositionInsideArea(Kite.Vec2 pos)
	{
		// An open spline encloses nothing, so only a looped spline can contain the listener.
		if (!areaSpline.data.genericPropeties.loop)
		{
			return false;
		}
		if (!areaCollider)
		{
			GenerateAreaCollider();
		}
		if (!areaCollider)
		{
			return false;
		}
		return areaCollider.OverlapPoint(new UnityEngine.Vector2(pos.x, pos.z));
	}
	private void GenerateAreaCollider()
	{
		// With no vertebrae no collider is made, so the inside test returns false and retries
		// generation on each call.
		if (areaSpline.data.GetVertebraCount() > 0)
		{
			areaCollider = base.gameObject.GetComponent<UnityEngine.PolygonCollider2D>();
			if (!areaCollider)
			{
				areaCollider = base.gameObject.AddComponent<UnityEngine.PolygonCollider2D>();
			}
			areaCollider.SetPath(0, (from v in areaSpline.data.spine
			select new UnityEngine.Vector2(v.point.x - base.transform.position.x, v.point.z - base.transform.position.y)).ToArray());
		}
	}
}
