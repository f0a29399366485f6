/*
 * Groups the particle systems, trail renderers, lights, audio sources and sound containers found
 * under one object, and starts, stops, clears, restarts or pauses them as one unit. Init collects
 * these components once, keeps each particle renderer's shadow mode, and works out from the
 * emission settings how long the effect runs and how long it fades. For environment effects, Init
 * also measures a bounding box that ClientUpdate uses each frame to pause the effect while the
 * camera frustum does not see it. ClientUpdate also counts down timeToDestruction, restarts the
 * effect every repeatInterval, and returns autoDestroy instances to the EffectSystem pool once
 * IsAlive is false. Init must run before the other instance methods, because they read the arrays
 * it fills.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

[ExecuteInEditMode]
[SelectionBase]
[DisallowMultipleComponent]
public class Effect : MonoBehaviour
{
	private delegate void SoundOperation(AudioSource sound);

	private delegate void SimpleSoundContainerOperation(SoundContainer soundContainer);

	private delegate void ComplexSoundContainerOperation(SoundContainer soundContainer, AudioSource sound);

	private static Profiler.Section profileEffectInit = new Profiler.Section("Effect.Init", Profiler.Frame.Client);

	public float sortingOffset = 0f;

	internal ParticleSystem[] particleSystems;

	private LightManager[] lights;

	private KiteTrailRenderer[] trailRenderers;

	private TimedTrailRenderer[] legacyTrailRenderers;

	private AudioSource[] sounds;

	private float[] storedVolumes;

	private SoundContainer[] soundContainers;

	private ShadowCastingMode[] particleShadowModes;

	private Bounds bounds;

	internal GameObject prototype;

	private bool paused;

	internal bool on = false;

	internal bool autoDestroy = false;

	internal bool environment = false;

	internal float timeToDestruction = -1f;

	internal float completeDuration = 0f;

	internal float fadeOutDuration = 0f;

	public float repeatInterval = 0f;

	internal float intervalProgress = 0f;

	public GameObject pooledSound = null;

	private AudioSource pooledAudioSource = null;

	private PooledSoundContainer pooledSoundContainer = null;

	private bool _isReversed;

	private Profiler.Section profileRestartEffect = new Profiler.Section("Effect.RestartEffect", Profiler.Frame.Client);

	/// <summary>
	/// Pairs containers[i] with sources[i] up to the shorter length, then runs sourceOp on any
	/// sources left over; containers beyond the source count are skipped. With 2 containers and 3
	/// sources, containerOp gets (c0,s0) and (c1,s1), and sourceOp gets s2.
	/// </summary>
	private void ExecuteComplexSoundOperation(AudioSource[] sources, SoundContainer[] containers, SoundOperation sourceOp, ComplexSoundContainerOperation containerOp)
	{
		int containerCount = containers.Length;
		int sourceCount = sources.Length;
		int i = 0;
		for (int pairCount = Mathf.Min(containerCount, sourceCount); i < pairCount; i = i + 1)
		{
			containerOp(containers[i], sources[i]);
		}
		for (; i < sourceCount; i = i + 1)
		{
			sourceOp(sources[i]);
		}
	}

	/// <summary>
	/// The second loop continues from the container count, so an audio source whose index is below
	/// that count is only reached through the container Init paired it with. With 1 container and 3
	/// sounds, container 0 runs, then sounds 1 and 2.
	/// </summary>
	private void ExecuteSimpleSoundOperation(SoundOperation sourceOp, SimpleSoundContainerOperation containerOp)
	{
		int i = 0;
		for (int containerCount = soundContainers.Length; i < containerCount; i = i + 1)
		{
			containerOp(soundContainers[i]);
		}
		for (int soundCount = sounds.Length; i < soundCount; i = i + 1)
		{
			sourceOp(sounds[i]);
		}
	}

	/// <summary>
	/// Puts the effect back to its starting state and plays it; pooled instances come back here
	/// from CreateEffectInstance after being deactivated.
	/// </summary>
	public void RestartEffect()
	{
		profileRestartEffect.Begin();
		// Instances in the pool are inactive, so the object must be switched on before its
		// particle systems can play.
		if (!base.gameObject.activeSelf)
		{
			base.gameObject.SetActive(true);
		}
		int i = 0;
		for (int count = particleSystems.Length; i < count; i = i + 1)
		{
			particleSystems[i].Stop();
			particleSystems[i].Clear();
			// A fresh seed keeps each restart from repeating the previous particle pattern;
			// Range(0, int.MaxValue) is never negative, so the uint cast keeps its value.
			particleSystems[i].randomSeed = (uint)Random.Range(0, int.MaxValue);
			particleSystems[i].Play();
		}
		ExecuteSimpleSoundOperation(delegate(AudioSource snd)
		{
			snd.Stop();
			snd.Play();
		}, delegate(SoundContainer cnt)
		{
			cnt.Stop();
			cnt.Play();
		});
		for (int j = 0; j < lights.Length; j++)
		{
			lights[j].Restart();
		}
		for (int k = 0; k < legacyTrailRenderers.Length; k++)
		{
			legacyTrailRenderers[k].Restart();
		}
		for (int l = 0; l < trailRenderers.Length; l++)
		{
			trailRenderers[l].Restart();
		}
		on = true;
		intervalProgress = 0f;
		// The countdown starts again from the full length worked out in CalculateDurations.
		timeToDestruction = completeDuration;
		StartPooledSound();
		_isReversed = false;
		profileRestartEffect.End();
	}

	/// <summary>
	/// On naval levels particle shadows need shadowDetail 2; elsewhere any level above 0 is enough.
	/// For example, shadowDetail 1 gives false on a naval level and true on other levels.
	/// </summary>
	private static bool NeedParticleShadows
	{
		get
		{
			if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
			{
				return GraphicsSettings.shadowDetail == 2;
			}
			return GraphicsSettings.shadowDetail > 0;
		}
	}

	/// <summary>
	/// Collects child components, applies shadow and level rules, measures environment bounds,
	/// pairs sounds, and computes durations. The effect is marked on even when autoStart is false;
	/// CreateEffectInstance stops it afterwards in that case.
	/// </summary>
	internal void Init(GameObject prototype, bool autoStart, bool environment = false)
	{
		profileEffectInit.Begin();
		this.prototype = prototype;
		this.environment = environment;
		particleSystems = GetComponentsInChildren<ParticleSystem>();
		legacyTrailRenderers = GetComponentsInChildren<TimedTrailRenderer>();
		trailRenderers = GetComponentsInChildren<KiteTrailRenderer>();
		soundContainers = GetComponentsInChildren<SoundContainer>();
		sounds = GetComponentsInChildren<AudioSource>();
		lights = GetComponentsInChildren<LightManager>();
		// The authored shadow modes are kept here so SetShadowDetail can put them back after this
		// loop has forced some of them to Off.
		particleShadowModes = new ShadowCastingMode[particleSystems.Length];
		if (pooledSound)
		{
			pooledAudioSource = pooledSound.GetComponent<AudioSource>();
			pooledSoundContainer = pooledSound.GetComponent<PooledSoundContainer>();
		}
		for (int i = 0; i < particleSystems.Length; i++)
		{
			ParticleSystemRenderer particleRenderer = particleSystems[i].GetComponent<ParticleSystemRenderer>();
			// On naval levels, renderers using this distortion shader are disabled, so
			// CalculateDurations and the environment bounds also leave them out.
			if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel && particleRenderer.sharedMaterial.shader.name == "Kite/FX/Kite Bump Distortion")
			{
				particleRenderer.enabled = false;
			}
			// Read before the Off override below, so the authored value is what gets stored.
			particleShadowModes[i] = particleRenderer.shadowCastingMode;
			if (!NeedParticleShadows)
			{
				particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
			}
		}
		// Skips the root's own particle system, simulates each child for 5 seconds so its renderer
		// bounds reflect a running state, and merges the bounds of enabled renderers into one box.
		if (environment)
		{
			float minX = float.MaxValue;
			float minY = float.MaxValue;
			float minZ = float.MaxValue;
			float maxX = float.MinValue;
			float maxY = float.MinValue;
			float maxZ = float.MinValue;
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				if (particleSystem == GetComponent<ParticleSystem>())
				{
					continue;
				}
				particleSystem.Simulate(5f);
				if (autoStart)
				{
					particleSystem.Play();
				}
				ParticleSystemRenderer particleRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
				if (particleRenderer && particleRenderer.enabled)
				{
					minX = Mathf.Min(minX, particleRenderer.bounds.min.x);
					minY = Mathf.Min(minY, particleRenderer.bounds.min.y);
					minZ = Mathf.Min(minZ, particleRenderer.bounds.min.z);
					maxX = Mathf.Max(maxX, particleRenderer.bounds.max.x);
					maxY = Mathf.Max(maxY, particleRenderer.bounds.max.y);
					maxZ = Mathf.Max(maxZ, particleRenderer.bounds.max.z);
				}
			}
			bounds.SetMinMax(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
		}
		// Sets up each container as an addon of the audio source at the same index; the
		// leftover-source operation is empty, so unpaired sources are not started here.
		ExecuteComplexSoundOperation(sounds, soundContainers, delegate
		{
		}, delegate(SoundContainer cnt, AudioSource snd)
		{
			cnt.SetupAsAddon(snd);
			if (autoStart)
			{
				cnt.Play();
			}
		});
		// GetComponentsInChildren includes this component, hence the self check; nested Effect
		// components are destroyed so only this root drives the children it has already collected.
		Effect[] childEffects = GetComponentsInChildren<Effect>();
		foreach (Effect effect in childEffects)
		{
			if (effect != this)
			{
				Object.Destroy(effect);
			}
		}
		CalculateDurations();
		if (autoStart)
		{
			StartPooledSound();
		}
		on = true;
		timeToDestruction = completeDuration;
		profileEffectInit.End();
	}

	/// <summary>
	/// Reapplies the shadow rule after a settings change, restoring the stored modes when shadows
	/// are wanted. It returns early before Init has run.
	/// </summary>
	internal void SetShadowDetail()
	{
		if (particleSystems == null)
		{
			return;
		}
		for (int i = 0; i < particleSystems.Length; i++)
		{
			ParticleSystemRenderer particleRenderer = particleSystems[i].GetComponent<ParticleSystemRenderer>();
			particleRenderer.shadowCastingMode = (NeedParticleShadows ? particleShadowModes[i] : ShadowCastingMode.Off);
		}
	}

	/// <summary>
	/// Returns the largest key value on the curve, or float.MinValue for a curve with no keys.
	/// </summary>
	private static float GetMaxValue(AnimationCurve curve)
	{
		float maxValue = float.MinValue;
		int i = 0;
		for (int length = curve.length; i != length; i = i + 1)
		{
			maxValue = Mathf.Max(maxValue, curve.keys[i].value);
		}
		return maxValue;
	}

	/// <summary>
	/// Gives an upper value for either curve or constant modes. Curve modes are scaled by
	/// curveMultiplier, while constants are returned as they are. For example, TwoConstants 2 and 5
	/// give 5. Any other mode returns float.MaxValue.
	/// </summary>
	private static float GetMaxValue(ParticleSystem.MinMaxCurve minMaxCurve)
	{
		switch (minMaxCurve.mode)
		{
		case ParticleSystemCurveMode.Curve:
			return GetMaxValue(minMaxCurve.curve) * minMaxCurve.curveMultiplier;
		case ParticleSystemCurveMode.TwoCurves:
			return Mathf.Max(GetMaxValue(minMaxCurve.curveMin), GetMaxValue(minMaxCurve.curveMax)) * minMaxCurve.curveMultiplier;
		case ParticleSystemCurveMode.Constant:
			return minMaxCurve.constant;
		case ParticleSystemCurveMode.TwoConstants:
			return Mathf.Max(minMaxCurve.constantMin, minMaxCurve.constantMax);
		default:
			return float.MaxValue;
		}
	}

	/// <summary>
	/// Positive when either rate over time or rate over distance can be above zero.
	/// </summary>
	private static float GetEmissionRate(ParticleSystem p)
	{
		return Mathf.Max(GetMaxValue(p.emission.rateOverTime), GetMaxValue(p.emission.rateOverDistance));
	}

	private static float GetStartLifetime(ParticleSystem p)
	{
		return GetMaxValue(p.main.startLifetime);
	}

	/// <summary>
	/// Only systems with emission on and an enabled renderer count. For continuous emission, the
	/// last emission happens at main.duration; for bursts only, it is the time of the last burst in
	/// the array; systems with neither are skipped. For example, duration 2 and lifetime 1.5 give
	/// completeDuration 3.5 and fadeOutDuration 1.5.
	/// </summary>
	private void CalculateDurations()
	{
		completeDuration = 0f;
		fadeOutDuration = 0f;
		int i = 0;
		for (int count = particleSystems.Length; i != count; i = i + 1)
		{
			ParticleSystem particleSystem = particleSystems[i];
			if (!particleSystem.emission.enabled)
			{
				continue;
			}
			ParticleSystemRenderer particleRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
			if (!particleRenderer || !particleRenderer.enabled)
			{
				continue;
			}
			float lastEmissionTime = 0f;
			if (GetEmissionRate(particleSystem) > 0f)
			{
				lastEmissionTime = particleSystem.main.duration;
			}
			else if (particleSystem.emission.burstCount > 0)
			{
				ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[particleSystem.emission.burstCount];
				particleSystem.emission.GetBursts(bursts);
				lastEmissionTime = bursts[bursts.Length - 1].time;
			}
			else
			{
				continue;
			}
			float startLifetime = GetStartLifetime(particleSystem);
			completeDuration = Mathf.Max(completeDuration, lastEmissionTime + startLifetime);
			fadeOutDuration = Mathf.Max(fadeOutDuration, startLifetime);
		}
	}

	/// <summary>
	/// Plays only when Init found both an AudioSource and a PooledSoundContainer on pooledSound.
	/// </summary>
	private void StartPooledSound()
	{
		if (pooledSoundContainer && pooledAudioSource)
		{
			pooledSoundContainer.PlayPooled(base.transform, pooledAudioSource);
		}
	}

	/// <summary>
	/// Resumes playback without clearing particles, changing the seed or resetting
	/// intervalProgress, unlike RestartEffect.
	/// </summary>
	internal void PlayEffect()
	{
		on = true;
		timeToDestruction = completeDuration;
		foreach (ParticleSystem particleSystem in particleSystems)
		{
			particleSystem.Play();
		}
		ExecuteSimpleSoundOperation(delegate(AudioSource snd)
		{
			snd.Play();
		}, delegate(SoundContainer cnt)
		{
			cnt.Play();
		});
		foreach (LightManager lightManager in lights)
		{
			lightManager.Play();
		}
		foreach (TimedTrailRenderer timedTrailRenderer in legacyTrailRenderers)
		{
			timedTrailRenderer.emit = true;
		}
		foreach (KiteTrailRenderer kiteTrailRenderer in trailRenderers)
		{
			kiteTrailRenderer.emit = true;
		}
		StartPooledSound();
	}

	/// <summary>
	/// Stops emitting but lets existing particles live. The countdown is set to fadeOutDuration so
	/// that IsAlive stays true while they fade. With destroyOnStop, ClientUpdate pools the instance
	/// once IsAlive turns false.
	/// </summary>
	internal void StopEffect(bool destroyOnStop = false)
	{
		on = false;
		intervalProgress = 0f;
		timeToDestruction = fadeOutDuration;
		foreach (ParticleSystem particleSystem in particleSystems)
		{
			particleSystem.Stop();
		}
		ExecuteSimpleSoundOperation(delegate(AudioSource snd)
		{
			snd.Stop();
		}, delegate(SoundContainer cnt)
		{
			cnt.Stop();
		});
		foreach (LightManager lightManager in lights)
		{
			lightManager.Stop();
		}
		foreach (TimedTrailRenderer timedTrailRenderer in legacyTrailRenderers)
		{
			timedTrailRenderer.Update();
			timedTrailRenderer.emit = false;
		}
		foreach (KiteTrailRenderer kiteTrailRenderer in trailRenderers)
		{
			kiteTrailRenderer.emit = false;
		}
		if (destroyOnStop)
		{
			autoDestroy = true;
		}
	}

	/// <summary>
	/// Removes particles and trails at once. timeToDestruction is left unchanged.
	/// </summary>
	internal void StopAndClearEffect()
	{
		on = false;
		intervalProgress = 0f;
		foreach (ParticleSystem particleSystem in particleSystems)
		{
			particleSystem.Stop();
			particleSystem.Clear();
		}
		ExecuteSimpleSoundOperation(delegate(AudioSource snd)
		{
			snd.Stop();
		}, delegate(SoundContainer cnt)
		{
			cnt.Stop();
		});
		foreach (LightManager lightManager in lights)
		{
			lightManager.Stop();
		}
		foreach (TimedTrailRenderer timedTrailRenderer in legacyTrailRenderers)
		{
			timedTrailRenderer.emit = false;
			timedTrailRenderer.Clear();
		}
		foreach (KiteTrailRenderer kiteTrailRenderer in trailRenderers)
		{
			kiteTrailRenderer.emit = false;
			kiteTrailRenderer.Clear();
		}
	}

	/// <summary>
	/// The paused flag makes the repeated calls from ClientUpdate do nothing after the first one;
	/// ResumeEffect undoes the pause with Play.
	/// </summary>
	private void PauseEffect()
	{
		if (!paused)
		{
			paused = true;
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.Pause();
			}
		}
	}

	private void ResumeEffect()
	{
		if (paused)
		{
			paused = false;
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.Play();
			}
		}
	}

	/// <summary>
	/// Returns false for an effect with no particle systems.
	/// </summary>
	internal bool IsPlaying()
	{
		foreach (ParticleSystem particleSystem in particleSystems)
		{
			if (particleSystem.isPlaying)
			{
				return true;
			}
		}
		return false;
	}

	internal bool IsEmitting()
	{
		foreach (ParticleSystem particleSystem in particleSystems)
		{
			if (particleSystem.isEmitting)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Trails, lights that are on, and then the first particle system still alive decide the
	/// result. For particles, the countdown must also still be positive, so particles left over
	/// after completeDuration do not keep the effect alive.
	/// </summary>
	internal bool IsAlive()
	{
		foreach (TimedTrailRenderer timedTrailRenderer in legacyTrailRenderers)
		{
			if (timedTrailRenderer.IsAlive())
			{
				return true;
			}
		}
		foreach (KiteTrailRenderer kiteTrailRenderer in trailRenderers)
		{
			if (kiteTrailRenderer.IsAlive())
			{
				return true;
			}
		}
		foreach (LightManager lightManager in lights)
		{
			if (lightManager.on)
			{
				return true;
			}
		}
		foreach (ParticleSystem particleSystem in particleSystems)
		{
			if (particleSystem.IsAlive(false))
			{
				return timeToDestruction > 0f;
			}
		}
		return false;
	}

	internal void Attach(Transform t, bool setPosition = true, bool setRotation = true)
	{
		if (setPosition)
		{
			base.transform.position = t.position;
		}
		if (setRotation)
		{
			base.transform.rotation = t.rotation;
		}
		base.transform.parent = t;
	}

	internal bool isReversed
	{
		get
		{
			return _isReversed;
		}
	}

	/// <summary>
	/// Switches between the prototype's local rotation and that rotation turned 180 degrees about
	/// the Y axis. It reads prototype, so that field must be set.
	/// </summary>
	internal void SetReverseDirection()
	{
		if (isReversed)
		{
			base.transform.localRotation = prototype.transform.localRotation;
			_isReversed = false;
		}
		else
		{
			base.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * prototype.transform.localRotation;
			_isReversed = true;
		}
	}

	/// <summary>
	/// The Unity null check skips destroyed effects; the effect is moved under the shared tempStore
	/// object.
	/// </summary>
	internal static void Detach(Effect effect)
	{
		if (effect)
		{
			effect.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
		}
	}

	internal static void Detach(List<Effect> effects)
	{
		int i = 0;
		for (int count = effects.Count; i != count; i = i + 1)
		{
			Detach(effects[i]);
		}
	}

	/// <summary>
	/// After stopping, autoDestroy lets ClientUpdate send the instance back to the pool once its
	/// particles and trails have died.
	/// </summary>
	internal static void DetachAndStop(Effect effect)
	{
		if (effect)
		{
			effect.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
			effect.StopEffect();
			effect.autoDestroy = true;
		}
	}

	internal static void DetachAndStop(List<Effect> effects)
	{
		int i = 0;
		for (int count = effects.Count; i != count; i = i + 1)
		{
			DetachAndStop(effects[i]);
		}
	}

	internal static void DetachAndStopAndClear(Effect effect)
	{
		if (effect)
		{
			effect.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
			effect.StopAndClearEffect();
			effect.autoDestroy = true;
		}
	}

	internal static void DetachAndStopAndClear(List<Effect> effects)
	{
		int i = 0;
		for (int count = effects.Count; i != count; i = i + 1)
		{
			DetachAndStopAndClear(effects[i]);
		}
	}

	/// <summary>
	/// Only effects that are not playing are started, and StopEffects below only stops effects that
	/// are playing.
	/// </summary>
	internal static void PlayEffects(List<Effect> effects)
	{
		int i = 0;
		for (int count = effects.Count; i != count; i = i + 1)
		{
			if (!effects[i].IsPlaying())
			{
				effects[i].PlayEffect();
			}
		}
	}

	internal static void StopEffects(List<Effect> effects)
	{
		int i = 0;
		for (int count = effects.Count; i != count; i = i + 1)
		{
			if (effects[i].IsPlaying())
			{
				effects[i].StopEffect();
			}
		}
	}

	/// <summary>
	/// Runs backwards so that RemoveAt does not shift entries still to be visited; removes
	/// destroyed and dead effects.
	/// </summary>
	internal static void RemoveDeadEffects(List<Effect> effects)
	{
		for (int i = effects.Count - 1; i >= 0; i--)
		{
			Effect effect = effects[i];
			if (!effect || !effect.IsAlive())
			{
				effects.RemoveAt(i);
			}
		}
	}

	internal void ClientUpdate()
	{
		if (environment && Application.isPlaying)
		{
			// Environment effects pause while their bounds lie fully outside the main camera
			// frustum, and resume when they come back into view.
			if (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(bounds) == IntersectResult.Out)
			{
				PauseEffect();
			}
			else
			{
				ResumeEffect();
			}
		}
		// autoDestroy takes priority: an effect waiting to be pooled never repeats.
		if (autoDestroy)
		{
			if (!IsAlive())
			{
				MonoBehaviourSingleton<EffectSystem>.instance.PushEffectInstanceToPool(this);
			}
		}
		else if (repeatInterval > 0f && on)
		{
			intervalProgress += Time.deltaTime;
			// With repeatInterval 2, the effect restarts on the first frame where progress reaches
			// 2, and RestartEffect sets it back to 0, dropping any overshoot.
			if (intervalProgress >= repeatInterval)
			{
				RestartEffect();
			}
		}
		foreach (LightManager lightManager in lights)
		{
			lightManager.ClientUpdate();
		}
		// The countdown keeps running while the effect is paused or off, and can go below zero.
		timeToDestruction -= Time.deltaTime;
	}

	/// <summary>
	/// Saves a snapshot of each volume, so ScaleVolumes always scales from these values and
	/// repeated calls do not build on each other. For example, stored 0.8 with scale 0.5 gives 0.4,
	/// and a later scale of 1 gives 0.8 again.
	/// </summary>
	public void StoreVolumes()
	{
		storedVolumes = new float[sounds.Length];
		for (int i = 0; i < sounds.Length; i++)
		{
			storedVolumes[i] = sounds[i].volume;
		}
	}

	public bool ScaleVolumes(float scale)
	{
		// Returns false until StoreVolumes has taken a snapshot.
		if (storedVolumes == null)
		{
			return false;
		}
		for (int i = 0; i < sounds.Length; i++)
		{
			sounds[i].volume = storedVolumes[i] * scale;
		}
		return true;
	}

	/// <summary>
	/// Removes the effect from the active list unless the system is shutting down or missing.
	/// </summary>
	private void OnDestroy()
	{
		if (!EffectSystem.isShuttingDown && MonoBehaviourSingleton<EffectSystem>.instance != null)
		{
			MonoBehaviourSingleton<EffectSystem>.instance.activeEffects.Remove(this);
		}
	}
}
