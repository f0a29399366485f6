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
	/// Pairs the first min(containers, sources) entries index by index, so container i drives
	/// source i; any sources past the container count get the plain source operation. With 2
	/// containers and 5 sources, indices 0-1 use containerOp and 2-4 use sourceOp.
	/// </summary>
	private void ExecuteComplexSoundOperation(AudioSource[] sources, SoundContainer[] containers, SoundOperation sourceOp, ComplexSoundContainerOperation containerOp)
	{
		int num = containers.Length;
		int num2 = sources.Length;
		int i = 0;
		for (int num3 = Mathf.Min(num, num2); i < num3; i = i + 1)
		{
			containerOp(containers[i], sources[i]);
		}
		for (int num4 = num2; i < num4; i = i + 1)
		{
			sourceOp(sources[i]);
		}
	}

	/// <summary>
	/// The counter carries over between loops, so the first soundContainers.Length sounds are
	/// skipped and treated as owned by their containers. With 3 containers and 3 or fewer sounds,
	/// no source operation runs at all.
	/// </summary>
	private void ExecuteSimpleSoundOperation(SoundOperation sourceOp, SimpleSoundContainerOperation containerOp)
	{
		int i = 0;
		for (int num = soundContainers.Length; i < num; i = i + 1)
		{
			containerOp(soundContainers[i]);
		}
		for (int num2 = sounds.Length; i < num2; i = i + 1)
		{
			sourceOp(sounds[i]);
		}
	}

	/// <summary>
	/// Used when a pooled instance is reused: reactivates the object, since pooling deactivates it,
	/// and resets the timers so repeat and lifetime tracking start over.
	/// </summary>
	public void RestartEffect()
	{
		profileRestartEffect.Begin();
		if (!base.gameObject.activeSelf)
		{
			base.gameObject.SetActive(true);
		}
		int i = 0;
		for (int num = particleSystems.Length; i < num; i = i + 1)
		{
			particleSystems[i].Stop();
			particleSystems[i].Clear();
			// A fresh seed per restart keeps reused instances from replaying the exact same
			// particle pattern.
			particleSystems[i].randomSeed = (uint)Random.Range(0, 2147483647);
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
		// Lifetime countdown restarts from the full duration; IsAlive treats live particles as
		// finished once this drops to zero or below.
		timeToDestruction = completeDuration;
		StartPooledSound();
		_isReversed = false;
		profileRestartEffect.End();
	}

	/// <summary>
	/// On naval levels particle shadows need shadow detail 2; elsewhere any detail above 0 is
	/// enough.
	/// </summary>
	private static bool NeedParticleShadows
	{
		get
		{
			if ((bool)MonoBehaviourSingletonEditMode<TerrainManager>.Instance && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
			{
				return GraphicsSettings.shadowDetail == 2;
			}
			return GraphicsSettings.shadowDetail > 0;
		}
	}

	/// <summary>
	/// Caches every child component once, so children added later are never picked up. Ends with on
	/// set and the countdown at completeDuration even when autoStart is false; callers stop the
	/// effect afterwards in that case.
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
		particleShadowModes = new ShadowCastingMode[particleSystems.Length];
		if ((bool)pooledSound)
		{
			pooledAudioSource = pooledSound.GetComponent<AudioSource>();
			pooledSoundContainer = pooledSound.GetComponent<PooledSoundContainer>();
		}
		for (int i = 0; i < particleSystems.Length; i++)
		{
			ParticleSystemRenderer component = particleSystems[i].GetComponent<ParticleSystemRenderer>();
			// Any renderer with this shader is disabled on naval levels. A disabled renderer is
			// then also skipped for bounds and durations.
			if ((bool)MonoBehaviourSingletonEditMode<TerrainManager>.Instance && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel && component.sharedMaterial.shader.name == "Kite/FX/Kite Bump Distortion")
			{
				component.enabled = false;
			}
			// Keep the authored mode so SetShadowDetail can restore it when settings change.
			particleShadowModes[i] = component.shadowCastingMode;
			if (!NeedParticleShadows)
			{
				component.shadowCastingMode = ShadowCastingMode.Off;
			}
		}
		// Scenery effects get a world bounding box used by ClientUpdate to pause them off camera.
		// If no child renderer counts, the box stays at MaxValue/MinValue extremes.
		if (environment)
		{
			float num = float.MaxValue;
			float num2 = float.MaxValue;
			float num3 = float.MaxValue;
			float num4 = float.MinValue;
			float num5 = float.MinValue;
			float num6 = float.MinValue;
			ParticleSystem[] array = particleSystems;
			foreach (ParticleSystem particleSystem in array)
			{
				// The particle system on the root object is left out of pre-warming and of the
				// bounds.
				if (particleSystem == GetComponent<ParticleSystem>())
				{
					continue;
				}
				// Advances each system 5 seconds so scenery appears already running instead of
				// starting empty.
				particleSystem.Simulate(5f);
				if (autoStart)
				{
					particleSystem.Play();
				}
				ParticleSystemRenderer componentInChildren = particleSystem.GetComponent<ParticleSystemRenderer>();
				if ((bool)componentInChildren && componentInChildren.enabled)
				{
					num = Mathf.Min(num, componentInChildren.bounds.min.x);
					num2 = Mathf.Min(num2, componentInChildren.bounds.min.y);
					num3 = Mathf.Min(num3, componentInChildren.bounds.min.z);
					num4 = Mathf.Max(num4, componentInChildren.bounds.max.x);
					num5 = Mathf.Max(num5, componentInChildren.bounds.max.y);
					num6 = Mathf.Max(num6, componentInChildren.bounds.max.z);
				}
			}
			bounds.SetMinMax(new Vector3(num, num2, num3), new Vector3(num4, num5, num6));
		}
		// Containers are paired with the sources at the same index; extra sources get no setup.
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
		// Nested Effect components are removed so only this root drives the whole hierarchy.
		Effect[] componentsInChildren = GetComponentsInChildren<Effect>();
		foreach (Effect effect in componentsInChildren)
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

	internal void SetShadowDetail()
	{
		if (particleSystems == null)
		{
			return;
		}
		for (int i = 0; i < particleSystems.Length; i++)
		{
			ParticleSystemRenderer component = particleSystems[i].GetComponent<ParticleSystemRenderer>();
			// Restores the stored mode rather than forcing shadows on, so systems authored without
			// shadows stay that way.
			component.shadowCastingMode = (NeedParticleShadows ? particleShadowModes[i] : ShadowCastingMode.Off);
		}
	}

	/// <summary>
	/// Largest key value; an empty curve gives float.MinValue.
	/// </summary>
	private static float GetMaxValue(AnimationCurve curve)
	{
		float num = float.MinValue;
		int i = 0;
		for (int length = curve.length; i != length; i = i + 1)
		{
			num = Mathf.Max(num, curve.keys[i].value);
		}
		return num;
	}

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
			// An unknown mode gives MaxValue, so the system counts as emitting.
			return float.MaxValue;
		}
	}

	private static float GetEmissionRate(ParticleSystem p)
	{
		return Mathf.Max(GetMaxValue(p.emission.rateOverTime), GetMaxValue(p.emission.rateOverDistance));
	}

	private static float GetStartLifetime(ParticleSystem p)
	{
		return GetMaxValue(p.main.startLifetime);
	}

	/// <summary>
	/// completeDuration is the longest "last emission time + max lifetime" over visible emitting
	/// systems; fadeOutDuration is the longest lifetime. A system with duration 2 and lifetime 3
	/// gives 5 and 3.
	/// </summary>
	private void CalculateDurations()
	{
		completeDuration = 0f;
		fadeOutDuration = 0f;
		int i = 0;
		for (int num = particleSystems.Length; i != num; i = i + 1)
		{
			ParticleSystem obj = particleSystems[i];
			if (!obj.emission.enabled)
			{
				continue;
			}
			ParticleSystemRenderer component = obj.GetComponent<ParticleSystemRenderer>();
			if (!component || !component.enabled)
			{
				continue;
			}
			float num2 = 0f;
			if (GetEmissionRate(obj) > 0f)
			{
				num2 = obj.main.duration;
			}
			else if (obj.emission.burstCount > 0)
			{
				ParticleSystem.Burst[] array = new ParticleSystem.Burst[obj.emission.burstCount];
				obj.emission.GetBursts(array);
				// The last burst in the array is taken as the final emission time, so bursts are
				// assumed stored in time order.
				num2 = array[array.Length - 1].time;
			}
			else
			{
				continue;
			}
			float startLifetime = GetStartLifetime(obj);
			completeDuration = Mathf.Max(completeDuration, num2 + startLifetime);
			fadeOutDuration = Mathf.Max(fadeOutDuration, startLifetime);
		}
	}

	private void StartPooledSound()
	{
		if ((bool)pooledSoundContainer && (bool)pooledAudioSource)
		{
			pooledSoundContainer.PlayPooled(base.transform, pooledAudioSource);
		}
	}

	internal void PlayEffect()
	{
		on = true;
		timeToDestruction = completeDuration;
		ParticleSystem[] array = particleSystems;
		foreach (ParticleSystem particleSystem in array)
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
		LightManager[] array2 = lights;
		foreach (LightManager lightManager in array2)
		{
			lightManager.Play();
		}
		TimedTrailRenderer[] array3 = legacyTrailRenderers;
		foreach (TimedTrailRenderer timedTrailRenderer in array3)
		{
			timedTrailRenderer.emit = true;
		}
		KiteTrailRenderer[] array4 = trailRenderers;
		foreach (KiteTrailRenderer kiteTrailRenderer in array4)
		{
			kiteTrailRenderer.emit = true;
		}
		StartPooledSound();
	}

	internal void StopEffect(bool destroyOnStop = false)
	{
		on = false;
		intervalProgress = 0f;
		// After a stop, particles already in flight need up to the longest lifetime to fade, so
		// the countdown uses that instead of the full duration.
		timeToDestruction = fadeOutDuration;
		ParticleSystem[] array = particleSystems;
		foreach (ParticleSystem particleSystem in array)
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
		LightManager[] array2 = lights;
		foreach (LightManager lightManager in array2)
		{
			lightManager.Stop();
		}
		TimedTrailRenderer[] array3 = legacyTrailRenderers;
		foreach (TimedTrailRenderer timedTrailRenderer in array3)
		{
			// One last update before emission stops so the trail records its final position.
			timedTrailRenderer.Update();
			timedTrailRenderer.emit = false;
		}
		KiteTrailRenderer[] array4 = trailRenderers;
		foreach (KiteTrailRenderer kiteTrailRenderer in array4)
		{
			kiteTrailRenderer.emit = false;
		}
		if (destroyOnStop)
		{
			autoDestroy = true;
		}
	}

	internal void StopAndClearEffect()
	{
		on = false;
		intervalProgress = 0f;
		ParticleSystem[] array = particleSystems;
		foreach (ParticleSystem particleSystem in array)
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
		LightManager[] array2 = lights;
		foreach (LightManager lightManager in array2)
		{
			lightManager.Stop();
		}
		TimedTrailRenderer[] array3 = legacyTrailRenderers;
		foreach (TimedTrailRenderer timedTrailRenderer in array3)
		{
			timedTrailRenderer.emit = false;
			timedTrailRenderer.Clear();
		}
		KiteTrailRenderer[] array4 = trailRenderers;
		foreach (KiteTrailRenderer kiteTrailRenderer in array4)
		{
			kiteTrailRenderer.emit = false;
			kiteTrailRenderer.Clear();
		}
	}

	private void PauseEffect()
	{
		if (!paused)
		{
			paused = true;
			ParticleSystem[] array = particleSystems;
			foreach (ParticleSystem particleSystem in array)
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
			ParticleSystem[] array = particleSystems;
			foreach (ParticleSystem particleSystem in array)
			{
				particleSystem.Play();
			}
		}
	}

	internal bool IsPlaying()
	{
		ParticleSystem[] array = particleSystems;
		foreach (ParticleSystem particleSystem in array)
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
		ParticleSystem[] array = particleSystems;
		foreach (ParticleSystem particleSystem in array)
		{
			if (particleSystem.isEmitting)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Trails and lights keep the effect alive no matter the countdown; live particles count only
	/// while timeToDestruction is still positive.
	/// </summary>
	internal bool IsAlive()
	{
		TimedTrailRenderer[] array = legacyTrailRenderers;
		foreach (TimedTrailRenderer timedTrailRenderer in array)
		{
			if (timedTrailRenderer.IsAlive())
			{
				return true;
			}
		}
		KiteTrailRenderer[] array2 = trailRenderers;
		foreach (KiteTrailRenderer kiteTrailRenderer in array2)
		{
			if (kiteTrailRenderer.IsAlive())
			{
				return true;
			}
		}
		LightManager[] array3 = lights;
		foreach (LightManager lightManager in array3)
		{
			if (lightManager.on)
			{
				return true;
			}
		}
		ParticleSystem[] array4 = particleSystems;
		foreach (ParticleSystem particleSystem in array4)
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

	internal void SetReverseDirection()
	{
		if (isReversed)
		{
			base.transform.localRotation = prototype.transform.localRotation;
			_isReversed = false;
		}
		else
		{
			// Turned 180 degrees about the vertical axis relative to the prototype's own local
			// rotation; calling again restores the prototype rotation.
			base.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * prototype.transform.localRotation;
			_isReversed = true;
		}
	}

	/// <summary>
	/// Reparents under the shared temporary store so the effect survives when its former parent is
	/// destroyed.
	/// </summary>
	internal static void Detach(Effect effect)
	{
		if ((bool)effect)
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

	internal static void DetachAndStop(Effect effect)
	{
		if ((bool)effect)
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
		if ((bool)effect)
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
	/// Runs backwards so RemoveAt does not shift entries still to be visited; destroyed entries are
	/// removed too.
	/// </summary>
	internal static void RemoveDeadEffects(List<Effect> effects)
	{
		for (int num = effects.Count - 1; num >= 0; num--)
		{
			Effect effect = effects[num];
			if (!effect || !effect.IsAlive())
			{
				effects.RemoveAt(num);
			}
		}
	}

	internal void ClientUpdate()
	{
		if (environment && Application.isPlaying)
		{
			if (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(bounds) == IntersectResult.Out)
			{
				PauseEffect();
			}
			else
			{
				ResumeEffect();
			}
		}
		// Auto-destroyed effects go back to the pool rather than being destroyed once nothing is
		// alive; otherwise looping effects restart every repeatInterval seconds while on.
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
			if (intervalProgress >= repeatInterval)
			{
				RestartEffect();
			}
		}
		LightManager[] array = lights;
		foreach (LightManager lightManager in array)
		{
			lightManager.ClientUpdate();
		}
		// Counts down every frame with no floor, so the value keeps going negative.
		timeToDestruction -= Time.deltaTime;
	}

	public void StoreVolumes()
	{
		storedVolumes = new float[sounds.Length];
		for (int i = 0; i < sounds.Length; i++)
		{
			storedVolumes[i] = sounds[i].volume;
		}
	}

	/// <summary>
	/// Volumes scale from the stored base, so repeated calls do not compound; returns false until
	/// StoreVolumes has run.
	/// </summary>
	public bool ScaleVolumes(float scale)
	{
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

	private void OnDestroy()
	{
		// During shutdown the singleton may already be gone, so the list is left alone.
		if (!EffectSystem.isShuttingDown && MonoBehaviourSingleton<EffectSystem>.instance != null)
		{
			MonoBehaviourSingleton<EffectSystem>.instance.activeEffects.Remove(this);
		}
	}
}
