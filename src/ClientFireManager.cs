/*
 * Drives the client-side visuals of fire areas: flames, sound fade-out, a persistent burn map on
 * the terrain, and trampled or burnt vegetation. ClientStart must run first; it pushes burn
 * settings to shaders as globals and sets up an off-screen top-down camera that draws scorch
 * decals into a shared texture. OnFireAreaCreated spawns an effect and decal per area, stores them
 * in the effects dictionary, and starts two coroutines. ClientUpdate keeps each effect sized to
 * its area's current radius and renders the camera. OnFireAreaExpired removes the entry and leaves
 * a smoke effect.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ClientFireManager : MonoBehaviourSingleton<ClientFireManager> {
	public bool fireEnabled = false;
	public float fireEffectSoundFadeDuration = 1;
	[Header("Effects")]
	public GameObject fireEffectPrefab = null;
	public GameObject smokeEffectPrefab = null;
	[Header("Terrain scorch")]
	public GameObject scorchAlphaDecalPrefab;
	public Texture2D scorchMaskTexture;
	public Texture2D scorchAlbedoTexture;
	public Texture2D scorchNormalTexture;
	[Range(0, 1)]
	public float scorchSmoothnessMultiplier = 0;
	public Texture2D burntBarkAlbedoTexture;
	public Texture2D burntBarkNormalTexture;
	public Texture2D leafBurnNoiseTexture;
	public Texture2D leafBurnRampTexture;
	public float scorchMaskTiling = 5;
	public float scorchMaskStrength = 1;
	public float scorchMapDetailStrength = 1;
	public float scorchMapDetailOffset = 0.5f;
	public float scorchFadeRange = 0.2f;
	[Header("Vegetation trample, burn")]
	public float trampleDetailsRadiusScale = 1.3f;
	public float burnTreesRadiusScale = 1f;
	public float trampleInterval = 3;
	public float burnStartDelay = 2;
	public float burnDuration = 5;
	public float leafBurnNoiseScale = 1f;
	public float leafBurnRampTiling = 15;
	[Range(0, 1)]
	public float debugLeafBurnValue = 0.0f;

	/// <summary>
	/// Texels per side of the scorch map; with the camera's orthographic size of 512 it spans 1024
	/// world units, so 2 texels per unit.
	/// </summary>
	const int scorchMapWidth = 2048;

	RenderTexture scorchMap;
	Camera scorchCamera;
	/// <summary>
	/// One entry per live fire area; it is added on creation, resized every ClientUpdate and
	/// removed on expiry.
	/// </summary>
	Dictionary<ServerFireArea, FireEffect> effects = new Dictionary<ServerFireArea, FireEffect>();

	class FireEffect {
		public Effect effect;
		public GameObject scorchDecal;
	}

	internal void ClientStart() {
		// Set before the early return so that with fire disabled the shaders also drop their
		// scorch path.
		Utils.SetShaderKeyword("_TERRAIN_SCORCH_ENABLED", fireEnabled);
		if (!fireEnabled) {
			return;
		}
		PrepareScorchRendering();
	}

	void PrepareScorchRendering() {
		SetGlobalShaderParameters();
		InitScorchMap();
		InitScorchCamera();
	}

	/// <summary>
	/// Shader globals are read by every material, but they are only set here, so later inspector
	/// changes take effect only if this runs again.
	/// </summary>
	void SetGlobalShaderParameters() {
		Shader.SetGlobalTexture("_ScorchMask", scorchMaskTexture);
		Shader.SetGlobalFloat("_ScorchMaskTiling", scorchMaskTiling);
		Shader.SetGlobalFloat("_ScorchMaskStrength", scorchMaskStrength);
		Shader.SetGlobalFloat("_ScorchMapDetailStrength", scorchMapDetailStrength);
		Shader.SetGlobalFloat("_ScorchMapDetailOffset", scorchMapDetailOffset);
		Shader.SetGlobalFloat("_ScorchFadeRange", scorchFadeRange);
		Shader.SetGlobalTexture("_ScorchAlbedo", scorchAlbedoTexture);
		Shader.SetGlobalTexture("_ScorchNormal", scorchNormalTexture);
		Shader.SetGlobalFloat("_ScorchSmoothness", scorchSmoothnessMultiplier);
		Shader.SetGlobalFloat("_BurnStartDelay", burnStartDelay);
		Shader.SetGlobalFloat("_BurnDuration", burnDuration);
		Shader.SetGlobalTexture("_BurntBarkAlbedo", burntBarkAlbedoTexture);
		Shader.SetGlobalTexture("_BurntBarkNormal", burntBarkNormalTexture);
		Shader.SetGlobalTexture("_LeafBurnNoise", leafBurnNoiseTexture);
		Shader.SetGlobalFloat("_LeafBurnNoiseScale", leafBurnNoiseScale);
		Shader.SetGlobalTexture("_LeafBurnRamp", leafBurnRampTexture);
		Shader.SetGlobalFloat("_LeafBurnRampTiling", leafBurnRampTiling);
		Shader.SetGlobalFloat("_DebugLeafBurnValue", debugLeafBurnValue);
	}

	void InitScorchMap() {
		// Created once and blitted black so the whole terrain starts unscorched.
		if (scorchMap == null) {
			scorchMap = new RenderTexture(
				scorchMapWidth,
				scorchMapWidth,
				0,
				RenderTextureFormat.R8); // we only need R
			scorchMap.name = "ScorchMap";
			Graphics.Blit(Texture2D.blackTexture, scorchMap);
		}
		Shader.SetGlobalTexture("_ScorchMap", scorchMap);
	}

	void InitScorchCamera() {
		var cameraObject = new GameObject("ScorchAlphaCamera");
		cameraObject.transform.parent = transform;
		// Placed above the origin and pitched 90 degrees so it looks straight down.
		cameraObject.transform.position = new Vector3(0, 130, 0);
		cameraObject.transform.rotation = Quaternion.Euler(90, 0, 0);
		scorchCamera = cameraObject.AddComponent<Camera>();
		scorchCamera.enabled = false;
		scorchCamera.orthographic = true;
		// A half-height of 512 gives a 1024 by 1024 unit view centred on the origin.
		scorchCamera.orthographicSize = 512;
		scorchCamera.nearClipPlane = 0.3f;
		scorchCamera.farClipPlane = 2000f;
		scorchCamera.cullingMask = 1 << LayerMask.NameToLayer("Scorch");
		// Clears once and then switches to Nothing, so later renders add decals on top. Cyan has a
		// red channel of 0, so the R8 map stays zero after the clear.
		scorchCamera.clearFlags = CameraClearFlags.Color;
		scorchCamera.backgroundColor = Color.cyan; // DEBUG
		scorchCamera.targetTexture = scorchMap;
		scorchCamera.renderingPath = RenderingPath.Forward;
		scorchCamera.depthTextureMode = DepthTextureMode.None;
		scorchCamera.Render();
		scorchCamera.clearFlags = CameraClearFlags.Nothing;
	}

	internal void ClientUpdate() {
		if (!fireEnabled) {
			return;
		}
		// effects won't clear when frames are dropped, so need to call in Update instead of LateUpdate
		foreach (var fireAreaEffectPair in effects) {
			var fireArea = fireAreaEffectPair.Key;
			var fireEffect = fireAreaEffectPair.Value;
			SetAreaSizeToEffect(fireArea, fireEffect);
		}
		// Rendering is skipped when no fires are active. Burns already drawn stay in the map,
		// because it is never cleared again.
		if (effects.Count > 0) {
			scorchCamera.Render();
		}
	}
	void SetAreaSizeToEffect(ServerFireArea fireArea, FireEffect fireEffect) {
		foreach (var particleSystem in fireEffect.effect.particleSystems) {
			var shape = particleSystem.shape;
			shape.radius = fireArea.currentRadius;
		}
		// Uniform scale equals the radius, e.g. radius 4 gives a scale of (4, 4, 4).
		fireEffect.scorchDecal.transform.localScale = Vector3.one * fireArea.currentRadius;
	}

	internal void OnFireAreaCreated(ServerFireArea fireArea) {
		if (!fireEnabled) {
			return;
		}
		var effectInstance = new FireEffect();
		// The same random rotation is shared by the flames and the decal.
		Quaternion randomYRot = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up);
		effectInstance.effect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(fireEffectPrefab, fireArea.position, randomYRot, false, false, false, true);
		if (!effectInstance.effect.ScaleVolumes(1)) {
			effectInstance.effect.StoreVolumes();
		}
		effectInstance.scorchDecal = Instantiate(scorchAlphaDecalPrefab, fireArea.position, randomYRot, MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform);

		var scorchDecalMeshRenderer = effectInstance.scorchDecal.GetComponentInChildren<MeshRenderer>();
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		// A per-renderer property block stores the spawn time without changing the shared
		// material.
		block.SetFloat("_TimeCreated", Time.time);
		scorchDecalMeshRenderer.SetPropertyBlock(block);

		SetAreaSizeToEffect(fireArea, effectInstance);
		effectInstance.effect.PlayEffect();

		// Dictionary.Add throws if this area was already registered.
		effects.Add(fireArea, effectInstance);
		StartCoroutine(TrampleTerrainDetailsInIntervals(fireArea, trampleInterval));
		StartCoroutine(FadeFireEffectSoundBeforeExpire(fireArea, effectInstance.effect, fireEffectSoundFadeDuration));
	}

	IEnumerator TrampleTerrainDetailsInIntervals(ServerFireArea fireArea, float interval) {
		// The first trample happens at once. The loop ends when GameLogic is gone or the area
		// dies, and after that the fire only spreads through the radius it had last.
		while (MonoBehaviourSingleton<GameLogic>.instance && fireArea.isAlive) {
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.TrampleDetails(
				fireArea.position,
				fireArea.currentRadius * trampleDetailsRadiusScale);
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.TrampleTrees(fireArea.position, fireArea.currentRadius * burnTreesRadiusScale, 0, false, true);
			yield return new WaitForSeconds(interval);
		}
	}

	IEnumerator FadeFireEffectSoundBeforeExpire(ServerFireArea fireArea, Effect effect, float fadeDuration) {
		// Wait until there's fadeDuration timeLeft
		while (fireArea.timeLeft > fadeDuration) {
			yield return null;
		}
		var fadeStartTime = Time.time;
		while (Time.time < fadeStartTime + fadeDuration) {
			// The argument order runs from end to start, so the scale falls from 1 to 0. With
			// fadeDuration 1, a time 0.25 s after the start gives 0.75.
			var fadeScale = Mathf.InverseLerp(fadeStartTime + fadeDuration, fadeStartTime, Time.time);
			effect.ScaleVolumes(fadeScale);
			yield return null;
		}
	}

	internal void OnFireAreaExpired(ServerFireArea fireArea) {
		if (!fireEnabled) {
			return;
		}
		// The indexer throws KeyNotFoundException for an area that OnFireAreaCreated never added.
		effects[fireArea].effect.StopEffect(destroyOnStop: true);
		Destroy(effects[fireArea].scorchDecal);
		effects.Remove(fireArea);

		Quaternion randomYRot = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up);
		// The smoke effect is not stored anywhere.
		MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(smokeEffectPrefab, fireArea.position, randomYRot, true, true, false, true);
	}
}
