/*
 * Initialize gathers every renderer under the given models and resets alpha to maxAlpha;
 * UpdateFading is called once per frame and moves alpha a frame's share toward one bound; SetAlpha
 * writes alpha into each renderer's material colour and hides a renderer whose alpha reaches zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fades the renderers of one or more models between a low and a high alpha: UpdateFading(true)
/// moves the alpha down over fadeOutDuration, UpdateFading(false) moves it up over fadeInDuration,
/// and UnFade sets it at once.
/// </summary>
[Serializable]
public class ModelFader
{
	List<Renderer> renderers = new List<Renderer>();
	float fadeOutDuration;
	float fadeInDuration;
	float minAlpha;
	float maxAlpha = 1f;
	float alpha = 1f;

	internal float Alpha { get { return alpha; } }

	internal void Initialize(GameObject model, float fadeOutDuration, float fadeInDuration, bool includeInactive, float minAlpha, float maxAlpha)
	{
		Initialize(new List<GameObject> { model }, fadeOutDuration, fadeInDuration, includeInactive, minAlpha, maxAlpha);
	}

	internal void Initialize(List<GameObject> models, float fadeOutDuration, float fadeInDuration, bool includeInactive, float minAlpha, float maxAlpha)
	{
		renderers.Clear();
		foreach (GameObject model in models)
		{
			if (model)
				renderers.AddRange(model.GetComponentsInChildren<Renderer>(includeInactive));
		}
		this.fadeOutDuration = fadeOutDuration;
		this.fadeInDuration = fadeInDuration;
		this.minAlpha = minAlpha;
		this.maxAlpha = maxAlpha;
		alpha = maxAlpha;
	}

	internal void UpdateFading(bool fadeOut = false)
	{
		float target = fadeOut ? minAlpha : maxAlpha;
		float duration = fadeOut ? fadeOutDuration : fadeInDuration;
		// Per-frame step so a full swing takes the duration: with min 0.2, max 1, duration 2 and
		// deltaTime 0.02, the step is 0.8 × 0.02 / 2 = 0.008; a duration of zero or less jumps
		// straight to the target.
		float step = duration > 0f ? Mathf.Abs(maxAlpha - minAlpha) * Time.deltaTime / duration : float.PositiveInfinity;
		SetAlpha(Mathf.MoveTowards(alpha, target, step));
	}

	/// <summary>
	/// The value is not kept between minAlpha and maxAlpha; the default 0 hides every renderer.
	/// </summary>
	internal void UnFade(float alpha = 0f)
	{
		SetAlpha(alpha);
	}

	void SetAlpha(float value)
	{
		alpha = value;
		foreach (Renderer renderer in renderers)
		{
			if (!renderer)
				continue;
			renderer.enabled = value > 0f;
			// Unity's renderer.material gives this renderer its own material copy, so renderers
			// sharing that material elsewhere keep their alpha.
			Material material = renderer.material;
			if (material == null)
				continue;
			Color color = material.color;
			color.a = value;
			material.color = color;
		}
	}
}
