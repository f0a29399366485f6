using UnityEngine;

/// <summary>
/// A light of an effect: Play switches it on and runs its intensity curve over duration seconds
/// (looping if asked), Stop switches it off. The effect advances it through ClientUpdate.
/// </summary>
public class LightManager : MonoBehaviour
{
	public AnimationCurve intensityCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
	public float duration = 1f;
	public bool loop;

	Light managedLight;
	float baseIntensity = 1f;
	float time;
	bool playing;

	void Awake()
	{
		managedLight = GetComponent<Light>();
		if (managedLight)
		{
			baseIntensity = managedLight.intensity;
			managedLight.enabled = false;
		}
	}

	internal void Play()
	{
		time = 0f;
		playing = true;
		if (managedLight)
			managedLight.enabled = true;
		Apply();
	}

	internal bool on { get { return playing; } }

	internal void Restart()
	{
		Play();
	}

	internal void Stop()
	{
		playing = false;
		if (managedLight)
			managedLight.enabled = false;
	}

	internal void ClientUpdate()
	{
		if (!playing)
			return;
		time += Time.deltaTime;
		if (time > duration)
		{
			if (!loop)
			{
				Stop();
				return;
			}
			time = duration > 0f ? time % duration : 0f;
		}
		Apply();
	}

	void Apply()
	{
		if (managedLight)
			managedLight.intensity = baseIntensity * intensityCurve.Evaluate(duration > 0f ? time / duration : 1f);
	}
}
