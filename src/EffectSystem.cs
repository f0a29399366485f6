/*
 * A singleton that creates, tracks and reuses Effect instances. CreateEffect takes a pooled
 * instance of the same prototype when one is available, moving and restarting it; otherwise it
 * instantiates the prototype and runs Init. It then applies autoDestroy and autoStart and adds the
 * effect to activeEffects. ClientUpdate forwards to each active effect. Effects marked autoDestroy
 * push themselves into effectInstancePool, keyed by prototype, where they are detached,
 * deactivated and removed from the active list.
 */
using System.Collections.Generic;
using UnityEngine;

public class EffectSystem : MonoBehaviourSingleton<EffectSystem>
{
	private static Profiler.Section profileCreateEffect = new Profiler.Section("CreateEffect", Profiler.Frame.Client);

	private static Profiler.Section profileCreateEffectInstantiate = new Profiler.Section("CreateEffect/Instantiate", Profiler.Frame.Client);

	private static Profiler.Section profileCreateEffectPop = new Profiler.Section("CreateEffect/Pop", Profiler.Frame.Client);

	public GameObject dummyEffectPrefab;

	public Texture2D particleShadowDitherTexture;

	[HideInInspector]
	public List<Effect> activeEffects = new List<Effect>();

	[HideInInspector]
	public Dictionary<GameObject, Stack<Effect>> effectInstancePool = new Dictionary<GameObject, Stack<Effect>>();

	[HideInInspector]
	public int popCount = 0;

	[HideInInspector]
	public int instantiateCount = 0;

	/// <summary>
	/// Effect.OnDestroy reads this flag; OnAwake clears it and Shutdown sets it.
	/// </summary>
	internal static bool isShuttingDown = false;

	protected override void OnAwake()
	{
		base.OnAwake();
		isShuttingDown = false;
		Shader.SetGlobalTexture("_DitherTexture", particleShadowDitherTexture);
	}

	/// <summary>
	/// In play mode, root Effects already in the scene are set up as auto-started environment
	/// effects. Nested ones are skipped because their parent's Init destroys them.
	/// </summary>
	private void Start()
	{
		if (!Application.isPlaying)
		{
			return;
		}
		foreach (Effect effect in Object.FindObjectsOfType<Effect>())
		{
			if (effect.transform.parent == null || !effect.transform.parent.GetComponent<Effect>())
			{
				effect.Init(null, true, true);
				activeEffects.Add(effect);
			}
		}
	}

	/// <summary>
	/// autoDestroy is cleared so a reused instance is not pooled again before CreateEffectInstance
	/// applies the caller's value.
	/// </summary>
	private Effect PopEffectInstanceFromPool(GameObject proto)
	{
		Stack<Effect> value;
		if (effectInstancePool.TryGetValue(proto, out value) && value.Count > 0)
		{
			Effect effect = value.Pop();
			effect.autoDestroy = false;
			return effect;
		}
		return null;
	}

	internal void PushEffectInstanceToPool(Effect effect)
	{
		Effect.Detach(effect);
		Stack<Effect> value;
		if (!effectInstancePool.TryGetValue(effect.prototype, out value))
		{
			value = new Stack<Effect>();
			effectInstancePool.Add(effect.prototype, value);
		}
		value.Push(effect);
		effect.gameObject.SetActive(false);
		int index = activeEffects.FindIndex((Effect e) => e == effect);
		if (index >= 0)
		{
			activeEffects.RemoveAt(index);
		}
	}

	internal Effect CreateEffect(GameObject proto, Transform transform, bool autoStart = true, bool autoDestroy = false, bool attach = false, bool reverseDirection = false, bool startIfOffScreen = true)
	{
		if (attach)
		{
			return CreateAttachedEffect(proto, transform, autoStart, autoDestroy, reverseDirection, startIfOffScreen);
		}
		return CreateEffect(proto, transform.position, transform.rotation, autoStart, autoDestroy, reverseDirection, startIfOffScreen);
	}

	internal Effect CreateEffect(GameObject proto, Vector3 position, Quaternion rotation, bool autoStart = true, bool autoDestroy = false, bool reverseDirection = false, bool startIfOffScreen = true)
	{
		if (!proto)
		{
			return null;
		}
		// Off-screen culling tests a sphere of radius 5 around the position. In that case null is
		// returned, so callers must handle null.
		if (!startIfOffScreen && MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(position, 5f) == IntersectResult.Out)
		{
			return null;
		}
		profileCreateEffect.Begin();
		CreateEffectInstance(proto, position, rotation, autoStart, autoDestroy, reverseDirection, out Effect effect);
		effect.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
		profileCreateEffect.End();
		return effect;
	}

	internal Effect CreateAttachedEffect(GameObject proto, Transform transform, bool autoStart = true, bool autoDestroy = false, bool reverseDirection = false, bool startIfOffScreen = true)
	{
		if (!proto)
		{
			return null;
		}
		if (!startIfOffScreen && MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(transform.position, 5f) == IntersectResult.Out)
		{
			return null;
		}
		profileCreateEffect.Begin();
		CreateEffectInstance(proto, transform.position, transform.rotation, autoStart, autoDestroy, reverseDirection, out Effect effect);
		effect.transform.parent = transform;
		profileCreateEffect.End();
		return effect;
	}

	private void CreateEffectInstance(GameObject proto, Vector3 position, Quaternion rotation, bool autoStart, bool autoDestroy, bool reverseDirection, out Effect effect)
	{
		// The final rotation is the requested rotation, then an optional 180-degree turn about up,
		// then the prototype's own rotation. For example, an identity request with
		// reverseDirection set turns the prototype's rotation 180 degrees about up.
		Quaternion rhs = (reverseDirection ? Quaternion.AngleAxis(180f, Vector3.up) : Quaternion.identity);
		effect = PopEffectInstanceFromPool(proto);
		if (effect != null)
		{
			profileCreateEffectPop.Begin();
			effect.transform.position = position;
			effect.transform.rotation = rotation * rhs * proto.transform.rotation;
			effect.RestartEffect();
			popCount++;
			profileCreateEffectPop.End();
		}
		else
		{
			profileCreateEffectInstantiate.Begin();
			GameObject effectObject = Object.Instantiate(proto, position, rotation * rhs * proto.transform.rotation);
			effect = effectObject.GetComponent<Effect>();
			effect.Init(proto, autoStart);
			instantiateCount++;
			profileCreateEffectInstantiate.End();
		}
		effect.autoDestroy = autoDestroy;
		// The pooled path has already played the effect through RestartEffect, so it is stopped
		// here when autoStart is false.
		if (!autoStart)
		{
			effect.StopEffect();
		}
		activeEffects.Add(effect);
	}

	internal void ClientUpdate()
	{
		// Runs backwards because an effect's ClientUpdate can push it to the pool, which removes
		// it from activeEffects while the loop is running.
		for (int i = activeEffects.Count - 1; i >= 0; i--)
		{
			if (activeEffects[i])
			{
				activeEffects[i].ClientUpdate();
			}
		}
	}

	/// <summary>
	/// Stops Effect.OnDestroy from editing activeEffects during teardown.
	/// </summary>
	internal void Shutdown()
	{
		isShuttingDown = true;
	}
}
