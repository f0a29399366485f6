using System;
using UnityEngine;

/// <summary>
/// Settings of the game's post-processing, set by the weather: the sandstorm haze and how much the
/// fog of war darkens and desaturates what is hidden.
/// </summary>
[Serializable]
public class KitePostProcessingProfile
{
	[Serializable]
	public class SandstormModule
	{
		public float strength;
		public Color color = new Color(0.6f, 0.33f, 0.13f);
		public float height = 30f;
		public float density = 0.05f;
	}

	[Serializable]
	public class FogOfWarModule
	{
		public float darkeningMultiplier = 1f;
		public float desaturationMultiplier = 1f;
	}

	public SandstormModule sandstormModule = new SandstormModule();
	public FogOfWarModule fogOfWarModule = new FogOfWarModule();
}
