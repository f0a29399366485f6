/*
 * Client feedback for a unit that blows up: on death it pushes nearby physics bodies outward,
 * spawns a wreck effect and an optional scorch decal, and hides its renderers once it sees the
 * death flag change. Attached effects added through AddTargetEffect are tracked so BeforeDestroy
 * can stop them together with the wreck effect. Aquatic units get an idle water effect at start,
 * and snow strength is pushed to every renderer each frame while alive.
 */
using System.Collections.Generic;
using UnityEngine;

public class ExplosiveFeedback : UnitFeedbackBase
{
	static Profiler.Section profileClientUpdate = new Profiler.Section("ExplosiveFeedback.ClientUpdate", Profiler.Frame.Client);

	public Material explosionScorchDecalMaterial;

	private bool isDead;
	private bool wreckOnFire;
	private Effect wreckEffect;
	private List<Effect> targetEffects = new List<Effect>();

	internal override void ClientStart()
	{
		base.ClientStart();

		if (unit.prototype.auxType.HasFlag(AuxiliaryType.AquaticObject))
		{
			AddTargetEffect(unit.prototype.feedback.watercraftMiddleIdleEffectPrefab, unit.transform);
		}
	}

	internal override void ClientUpdate()
	{
		profileClientUpdate.Begin();

		base.ClientUpdate();

		if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && isDead == false)
			UpdateSnow();

		// Runs once per change of unit.isDead and switches every renderer off; ShowUnit refuses to
		// show them again while dead.
		if (isDead != unit.isDead)
		{
			isDead = unit.isDead;

			foreach (Renderer r in renderers)
			{
				r.enabled = false;
			}
		}

		profileClientUpdate.End();
	}

	protected override void HideUnit()
	{
		base.HideUnit();
		Effect.DetachAndStop(wreckEffect);
	}

	protected override void ShowUnit(bool forceFade = false)
	{
		if (!isDead)
			base.ShowUnit(forceFade);
	}

	internal override void OnDie(OnDieEvent ev)
	{
		base.OnDie(ev);

		float m_Radius = 10.0f;
		float m_Power = UnityEngine.Random.Range(20f, 25f);
		Vector3 explodtionPos = transform.position;
		Utils.AddExplosionForce(explodtionPos, m_Radius, m_Power);
		WreckEffect();
	}

	/// <summary>
	/// Runs at most once, guarded by wreckOnFire, and needs a wreck prefab; the winter variant is
	/// used when snow is on and one exists, with a random yaw.
	/// </summary>
	internal void WreckEffect()
	{
		if (!wreckOnFire && unit.prototype.feedback.wreckEffect)
		{
			wreckOnFire = true;
			GameObject wreckEffectPrefab = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && unit.prototype.feedback.wreckEffectWinter ? unit.prototype.feedback.wreckEffectWinter : unit.prototype.feedback.wreckEffect;
			wreckEffect = EffectSystem.instance.CreateEffect(wreckEffectPrefab, transform.position, Quaternion.AngleAxis(Random.Range(-180.0f, 180.0f), Vector3.up), true, true, false, true);
			wreckEffect.Attach(transform);

			if (explosionScorchDecalMaterial != null)
			{
				float angle = Random.Range(-180.0f, 180.0f);
				DecalManager.Instance.CreateDecal(explosionScorchDecalMaterial, (Kite.Vec2)unit.ServerPosition, angle, 5.6f * unit.prototype.feedback.explosionDecalScale, true, GameParams.EffectParams.impactDecalLifeTime, true);
			}
		}
	}

	internal override void BeforeDestroy()
	{
		base.BeforeDestroy();

		Effect.DetachAndStop(wreckEffect);
		for (int i = 0, count = targetEffects.Count; i < count; ++i)
			Effect.DetachAndStop(targetEffects[i]);
	}

	protected void UpdateSnow()
	{
		properties.SetFloat("_SnowFade", unit.state.snowLayerStrength);
		foreach (Renderer r in renderers)
		{
			r.SetPropertyBlock(properties);
		}
	}

	/// <summary>
	/// RemoveTargetEffect stops one of these early and drops it from the list.
	/// </summary>
	internal Effect AddTargetEffect(GameObject effectPrototype, Transform attachPoint)
	{
		Effect effect = EffectSystem.instance.CreateAttachedEffect(effectPrototype, attachPoint);
		targetEffects.Add(effect);
		return effect;
	}

	internal void RemoveTargetEffect(Effect effect)
	{
		if (effect)
		{
			targetEffects.Remove(effect);
			Effect.DetachAndStop(effect);
		}
	}
}
