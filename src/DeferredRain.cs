using UnityEngine;

/// <summary>
/// Wet surfaces, puddles and ripples drawn over the scene. It follows the deferred rain values of
/// WeatherControl's current setup and passes them to the shaders; the ripple and flow phases
/// advance with time scaled by their strength.
/// </summary>
[ExecuteInEditMode()]
public class DeferredRain : MonoBehaviour
{
	public float rippleSpeed = 1f;
	public float flowSpeed = 0.5f;

	internal float wetness;
	internal float ripplePhase;
	internal float flowPhase;
	float lastTime;

	internal void ClientUpdate()
	{
		float time = Time.timeSinceLevelLoad;
		float dt = Mathf.Max(time - lastTime, 0f);
		lastTime = time;
		WeatherControl weather = MonoBehaviourSingletonEditMode<WeatherControl>.Instance;
		WeatherControl.WeatherSetup setup = weather && weather.hasSetups ? weather.currentWeatherSetup : null;
		if (setup == null)
		{
			wetness = 0f;
			Utils.SetShaderKeyword("DEFERRED_RAIN", false);
			return;
		}
		wetness = Mathf.Clamp01(setup.deferredRainWetness);
		ripplePhase = (ripplePhase + dt * rippleSpeed * setup.deferredRainRippleStrength) % 1f;
		flowPhase = (flowPhase + dt * flowSpeed * setup.deferredRainSurfaceFlowStrength) % 1f;
		Utils.SetShaderKeyword("DEFERRED_RAIN", wetness > 0f);
		Shader.SetGlobalFloat("_RainWetness", wetness);
		Shader.SetGlobalFloat("_RainOriginalNormalDamping", setup.deferredRainOriginalNormalDamping);
		Shader.SetGlobalFloat("_RainPuddleTreshold", setup.deferredRainPuddleTreshold);
		Shader.SetGlobalFloat("_RainPuddleFadeRange", setup.deferredRainPuddleFadeRange);
		Shader.SetGlobalFloat("_RainRippleStrength", setup.deferredRainRippleStrength);
		Shader.SetGlobalFloat("_RainRipplePhase", ripplePhase);
		Shader.SetGlobalFloat("_RainSurfaceFlowStrength", setup.deferredRainSurfaceFlowStrength);
		Shader.SetGlobalFloat("_RainSurfaceFlowStrengthVertical", setup.deferredRainSurfaceFlowStrengthVertical);
		Shader.SetGlobalFloat("_RainFlowPhase", flowPhase);
	}
}
