/*
 * Drives a singleton camera rig with three levels: a root placed on the ground, a pivot child that
 * carries pitch and yaw, and a camera under the pivot pushed back along local z by the zoom
 * distance. Callers set target position, yaw and zoom, and ClientUpdate eases the current values
 * toward them with exponential decay each frame. Along the way it can follow units or a cutscene
 * camera, then writes the transforms and rebuilds four side planes of a frustum. ClientStart or
 * ExternalStartup must run first, since they pick the camera params and zoom limits and cache the
 * transforms.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Kite;

public class CameraControl : MonoBehaviourSingleton<CameraControl>
{

	public Camera mainCamera;
	public Camera mainCamera3D;
	internal Transform audioListener;
	internal bool isInCutsceneMode;
	public static Camera mainUI
	{
		get
		{
			// Falls back to Camera.main when there is no instance, and warns only in play mode so
			// edit-mode access stays quiet.
			if (MonoBehaviourSingleton<CameraControl>.instance)
			{
				return MonoBehaviourSingleton<CameraControl>.instance.mainCamera;
			}
			else
			{
				if (Application.isPlaying)
					Debug.LogWarning("CameraControl.instance == null, returning Camera.main");
				return Camera.main;
			}
		}
	}

	public static Camera main
	{
		get
		{
			// Outside play mode this returns Camera.main even when an instance exists.
			if (Application.isPlaying)
			{
				if (MonoBehaviourSingleton<CameraControl>.instance)
				{
					return MonoBehaviourSingleton<CameraControl>.instance.mainCamera;
				}
				else
				{
					Debug.LogWarning("CameraControl.instance == null, returning Camera.main");
					return Camera.main;
				}
			}
			else
			{
				return Camera.main;
			}
		}
	}

	public static Camera main3D
	{
		get
		{
			// Unlike the other two accessors, this returns null rather than Camera.main when there
			// is no instance.
			return MonoBehaviourSingleton<CameraControl>.instance ? (MonoBehaviourSingleton<CameraControl>.instance.mainCamera3D) : null;
		}
	}

	/// <summary>
	/// Units whose averaged center the camera follows each frame, filled from the follow group and
	/// emptied by UnfollowUnits.
	/// </summary>
	internal readonly List<Unit> targetUnits = new List<Unit>();
	UnitGroup followUnitGroup;
	internal UnitGroup FollowUnitGroup
	{
		get
		{
			return followUnitGroup;
		}
		set
		{
			// Only a change to a different group clears the old group's follow flag and the target
			// list.
			if (followUnitGroup != null && followUnitGroup != value)
			{
				followUnitGroup.cameraFollowEnabled = false;
				targetUnits.Clear();
			}
			followUnitGroup = value;
			if (followUnitGroup != null)
			{
				targetUnits.AddRange(followUnitGroup.units.Select(u => u.clientUnit));
				followUnitGroup.cameraFollowEnabled = true;
			}
		}
	}

	internal FeedbackPrototype.CameraParams cameraParams { get; private set; }

	internal FeedbackPrototype.CameraParams.ZoomParams zoomParams { get; private set; }

	Transform cameraTargetTransform;
	Transform cameraTransform;

	/// <summary>
	/// Target values are written by callers, and the current values chase them in ClientUpdate.
	/// </summary>
	Angle targetYaw, currentYaw;
	Vector3 targetPosition, currentPosition;

	/// <summary>
	/// A zoom factor of 0 maps to zoomParams.minDistance and 1 maps to maxDistance.
	/// </summary>
	float targetZoomFactor = 1;
	float currentZoomFactor = 1;

	internal readonly Frustum mainCameraFrustum = new Frustum();

	internal Vector3 followPosition = Vector3.zero;

	public void ClientStart()
	{
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
			this.cameraParams = FeedbackPrototype.instance.navalCameraParams;
		else
			this.cameraParams = FeedbackPrototype.instance.cameraParams;
		// UpdateZoomMode returns early while cameraParams is null, so the params must be assigned
		// before it runs.
		UpdateZoomMode();

		Initialize();
	}

	public void ExternalStartup(FeedbackPrototype.CameraParams cameraParams)
	{
		this.cameraParams = cameraParams;
		UpdateZoomMode();

		Initialize();
	}

	public void Initialize()
	{
		// Caches the camera's parent as the pivot that receives pitch and yaw, while the root only
		// moves.
		cameraTransform = gameObject.GetComponentInChildren<Camera>().transform;
		cameraTargetTransform = cameraTransform.parent;
		audioListener = gameObject.GetComponentInChildren<AudioListener>().transform;

		transform.rotation = Quaternion.identity;
		targetPosition = currentPosition = transform.position;
		// baseYaw reads LevelLimits, so without it yaw keeps its default value.
		if(MonoBehaviourSingletonEditMode<LevelLimits>.Instance)
			targetYaw = currentYaw = Angle.FromDegrees(baseYaw);

		// UpdateCamera reads zoomParams, which UpdateZoomMode has just filled in.
		UpdateCamera();
	}

	internal float zoomFactor
	{
		get
		{
			return targetZoomFactor;
		}
		set
		{
			targetZoomFactor = Mathf.Clamp01(value);
		}
	}

	float lastExtraZoom;
	/// <summary>
	/// The orientation enum counts quarter turns, so a value of 2 gives 180 degrees.
	/// </summary>
	internal float baseYaw { get { return (int)MonoBehaviourSingletonEditMode<LevelLimits>.Instance.levelOrientation * 90f; } }

	internal float yaw
	{
		get
		{
			return targetYaw.degrees;
		}
		set
		{
			targetYaw.degrees = value;
		}
	}

	internal Vec2 forward
	{
		get
		{
			// Uses the smoothed current yaw rather than the target yaw, so movement follows what
			// is on screen.
			return currentYaw.ToDir();
		}
	}

	internal Vec2 right
	{
		get
		{
			return (currentYaw + Angle.FromDegrees(90)).ToDir();
		}
	}

	internal Angle currentYawAngle { get { return currentYaw; } }

	internal Vec2 position
	{
		get
		{
			return targetPosition;
		}
		set
		{
			// Clamps to the level's limit rectangle, or else to a square of half-width mapWidth/2
			// centered on the origin, and then sets the height to the filtered ground.
			float minX, maxX, minZ, maxZ;
			var l = MonoBehaviourSingletonEditMode<LevelLimits>.Instance;
			if (l)
			{
				var levelRect = l.limitRect;
				minX = levelRect.minX;
				maxX = levelRect.maxX;
				minZ = levelRect.minZ;
				maxZ = levelRect.maxZ;
			}
			else
			{
				var size = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth * 0.5f;
				minX = -size;
				maxX = size;
				minZ = -size;
				maxZ = size;
			}
			Vec2 flatPosition = new Vec2(
				Mathf.Clamp(value.x, minX, maxX),
				Mathf.Clamp(value.z, minZ, maxZ));
			targetPosition = new Vector3(flatPosition.x, GetFilteredHeight(flatPosition), flatPosition.z);
		}
	}

	internal void Reset()
	{
		yaw = baseYaw;
		zoomFactor = 1;
	}

	/// <summary>
	/// Writes both target and current values, so the camera jumps without easing, and the angle is
	/// taken relative to baseYaw.
	/// </summary>
	internal void TeleportTo(Vec2 pos, float? angle = null, float? zoom = null)
	{
		UnfollowUnits();
		position = pos;
		currentPosition = pos;
		if (angle.HasValue)
		{
			targetYaw = Angle.FromDegrees(baseYaw + angle.Value);
			currentYaw = targetYaw;
		}
		if (zoom.HasValue)
		{
			targetZoomFactor = zoom.Value;
			currentZoomFactor = targetZoomFactor;
		}
	}

	public void UnfollowUnits()
	{
		targetUnits.Clear();

		if (FollowUnitGroup != null)
			FollowUnitGroup = null;
	}

	/// <summary>
	/// Averages max(terrain, water) over a 3x3 grid spaced one unit apart, so small bumps don't
	/// jolt the camera and water surfaces count as ground.
	/// </summary>
	static float GetFilteredHeight(Vec2 pos)
	{
		float h = 0;
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				var d = new Vec2(pos.x + i, pos.z + j);
				float terrainHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(d);
				float waterHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(d);
				h += Mathf.Max(terrainHeight, waterHeight);
			}
		}
		return h * (1.0f / 9);
	}

	internal void EnableCutsceneMode()
	{
		isInCutsceneMode = true;
	}

	internal void DisableCutsceneMode()
	{
		isInCutsceneMode = false;
	}

	/// <summary>
	/// Here t blends the basic toward the extended zoom; extended applies only in Extended mode
	/// outside cutscenes. It returns maxDistance over the normal params' basic maxDistance: 150
	/// over 100 gives 1.5, and a cutscene zoom of 2 makes it 3.
	/// </summary>
	internal float UpdateZoomParameters(float t = 1)
	{
		float extraZoom = 1;

		var basicZoom = cameraParams.basicZoomParams;
		var extendedZoom = cameraParams.basicZoomParams;

		if (ControlSettings.cameraZoomMode == ControlSettings.CameraZoomMode.Extended && !isInCutsceneMode) {
			extendedZoom = cameraParams.extendedZoomParams;
		}
		this.zoomParams = FeedbackPrototype.CameraParams.ZoomParams.Lerp(basicZoom, extendedZoom, t);

		extraZoom = this.zoomParams.maxDistance / FeedbackPrototype.instance.cameraParams.basicZoomParams.maxDistance;
		
		if (isInCutsceneMode && MonoBehaviourSingleton<Mission>.instance && MonoBehaviourSingleton<Mission>.instance.cutsceneCamera.zoom > 1) {
			extraZoom *= MonoBehaviourSingleton<Mission>.instance.cutsceneCamera.zoom;
		}

		return extraZoom;
	}

	public void UpdateZoomMode()
	{
		if(cameraParams == null)
		{
			return;
		}

		var extraZoom = UpdateZoomParameters();

		// lastExtraZoom starts at 0, so the first real call always applies.
		if (Mathf.Approximately(extraZoom, lastExtraZoom))
			return;

		if (Terrain.activeTerrain)
		{
			// It is recorded only when a terrain is active, so the change is tried again later
			// otherwise.
			lastExtraZoom = extraZoom;
			// For example, an extraZoom of 1.5 gives a far clip of 450, a shadow distance of 330
			// and a detail distance of 375.
			mainCamera3D.farClipPlane = extraZoom * 300;
			QualitySettings.shadowDistance = extraZoom * 220;
			Terrain.activeTerrain.detailObjectDistance = extraZoom * 250;
		}
	}

	void UpdateCamera()
	{
		transform.position = currentPosition;

		float targetDistance;
		// Cutscenes use the unclamped lerp so that zoom factors above 1 push the camera beyond
		// maxDistance.
		if (isInCutsceneMode)
			targetDistance = Mathf.LerpUnclamped(zoomParams.minDistance, zoomParams.maxDistance, currentZoomFactor);
		else
			targetDistance = Mathf.Lerp(zoomParams.minDistance, zoomParams.maxDistance, currentZoomFactor);

		float maxPitch = mainCamera.fieldOfView * 0.5f;
		float x = Mathf.Sin((cameraParams.defaultPitch - maxPitch) * Mathf.Deg2Rad);
		// At maxDistance the asin gives back defaultPitch, and closer in the pitch eases toward
		// half the FOV. With defaultPitch 50 and FOV 60, x = sin 20° ≈ 0.342, and at half distance
		// pitch ≈ asin(0.171) + 30 ≈ 39.8°.
		float currentPitch = Mathf.Asin(x * targetDistance / zoomParams.maxDistance) * Mathf.Rad2Deg + maxPitch;

		cameraTransform.localPosition = new Vector3(0, 0, -targetDistance);
		cameraTargetTransform.eulerAngles = new Vector3(currentPitch, currentYaw.degrees, 0);

		Vector3 audioPosition = currentPosition;
		// The listener sits halfway between the ground focus point and the camera height, and it
		// takes yaw only.
		audioPosition.y = Mathf.Lerp(currentPosition.y, cameraTransform.position.y, 0.5f);

		audioListener.position = audioPosition;
		audioListener.eulerAngles = new Vector3(0, currentYaw.degrees, 0);
	}

	void UpdateFrustum()
	{
		float verticalRadFov = mainCamera.fieldOfView * 0.5f;
		// Converts the vertical half-angle to a horizontal one as atan(tan(v) * aspect); the
		// values are in degrees despite the names.
		float horizontalRadFov = Mathf.Atan(Mathf.Tan(verticalRadFov * Mathf.Deg2Rad) * mainCamera.aspect) * Mathf.Rad2Deg;

		Vector3 up, down, left, right;

		up = Quaternion.AngleAxis(verticalRadFov, -mainCamera.transform.right) * mainCamera.transform.up;
		down = Quaternion.AngleAxis(verticalRadFov, mainCamera.transform.right) * -mainCamera.transform.up;
		left = Quaternion.AngleAxis(horizontalRadFov, mainCamera.transform.up) * mainCamera.transform.right;
		right = Quaternion.AngleAxis(horizontalRadFov, -mainCamera.transform.up) * -mainCamera.transform.right;

		// Only the four side planes are set here, each passing through the camera position.
		mainCameraFrustum.planes[0].SetNormalAndPosition(up, mainCamera.transform.position);
		mainCameraFrustum.planes[1].SetNormalAndPosition(left, mainCamera.transform.position);
		mainCameraFrustum.planes[2].SetNormalAndPosition(down, mainCamera.transform.position);
		mainCameraFrustum.planes[3].SetNormalAndPosition(right, mainCamera.transform.position);
	}

	void UpdateUnitFollowing()
	{
		// Iterates backward so RemoveAt doesn't skip entries; units hidden from the visibility
		// system are dropped unless they are structures.
		for (int i = targetUnits.Count - 1; i >= 0; i--)
		{
			if (!targetUnits[i].feedback.isVisibleByVisibilitySystem && !targetUnits[i].IsStructure())
				targetUnits.RemoveAt(i);
		}
		if (targetUnits.Count == 0)
			return;

		Vector3 newCenterPosition = Vector3.zero;
		for (int i = 0; i < targetUnits.Count; i++)
		{
			if(targetUnits[i])
				newCenterPosition += targetUnits[i].feedback.GetWorldSpaceCenter();
		}
		newCenterPosition /= targetUnits.Count;

		SetCameraFollowPosition(newCenterPosition);
	}

	void UpdateGroupFollowing(UnitGroup unitGroup)
	{
		Vector3 newCenterPosition = unitGroup.center;
		SetCameraFollowPosition(newCenterPosition);
	}

	void SetCameraFollowPosition(Vector3 centerPos)
	{
		// The view ray drops sin(pitch) per unit of travel, so moving h/sin(pitch) along forward
		// brings the center down to ground height on the same line of sight.
		float tallestPointHeight = centerPos.y - GetFilteredHeight(centerPos);
		float pitch = cameraTargetTransform.eulerAngles.x;
		float deepestPointDepth = tallestPointHeight / Mathf.Sin(pitch * Mathf.Deg2Rad);
		centerPos += cameraTargetTransform.forward * deepestPointDepth;

		followPosition = centerPos;
		// In controller mode the easing happens here on the target, because ClientUpdate then uses
		// a moveDecay of 0.
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			// exp(-k·dt) is independent of frame rate: k=10 and dt=0.016 keep about 85% of the
			// remaining gap.
			float decay = Mathf.Exp(-cameraParams.moveDecay * Time.unscaledDeltaTime);
			targetPosition = centerPos + (targetPosition - centerPos) * decay;
		}
		else
		{
			targetPosition = centerPos;
		}
	}

	internal void ClientUpdate(bool forceNoDecay = false)
	{
		// Following runs first so the target position is already updated before this frame's
		// easing.
		UpdateUnitFollowing();

		if (isInCutsceneMode)
		{
			var cam = MonoBehaviourSingleton<Mission>.instance.cutsceneCamera;
			var interp = MonoBehaviourSingleton<GameLogic>.instance.clientInterpolation;
			position = Vector3.Lerp(cam.position, cam.lastPosition, interp);
			targetZoomFactor = Mathf.Lerp(cam.zoom, cam.lastZoom, interp);
			targetYaw = Angle.FromDegrees(baseYaw + Mathf.Lerp(cam.angle, cam.lastAngle, interp));

			// A cutscene zoom above 1 recomputes the zoom mode so the clip, shadow and detail
			// distances grow to match.
			if (cam.zoom > 1f)
				UpdateZoomMode();
		}

		// This reads as (controller mode and not cutscene) or forceNoDecay; a decay of 0 snaps
		// straight to the target.
		float moveDecay = MonoBehaviourSingleton<Controller>.instance.isControllerMode && !isInCutsceneMode || forceNoDecay
			? 0 : Mathf.Exp(-cameraParams.moveDecay * Time.unscaledDeltaTime);

		float rotateDecay = forceNoDecay ? 0 : Mathf.Exp(-cameraParams.rotateDecay * Time.unscaledDeltaTime);

		float zoomDecay = forceNoDecay ? 0 : Mathf.Exp(-cameraParams.zoomDecay * Time.unscaledDeltaTime);

		currentPosition = targetPosition + (currentPosition - targetPosition) * moveDecay;
		currentZoomFactor = targetZoomFactor + (currentZoomFactor - targetZoomFactor) * zoomDecay;
		currentYaw = targetYaw + (currentYaw - targetYaw) * rotateDecay;

		// Transforms are written before UpdateFrustum because the frustum reads the camera's new
		// pose.
		UpdateCamera();
		UpdateFrustum();
	}
}
