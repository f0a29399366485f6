using UnityEngine;

/// <summary>
/// Lightning strikes at a random rate between minStrikesPerMinute and maxStrikesPerMinute, which
/// WeatherControl sets from the weather. Each strike comes from a random direction and flashes,
/// its intensity falling from 1 to 0 over flashDuration; WeatherControl passes direction, colour
/// and intensity to the shaders. The thunder follows after a delay.
/// </summary>
public class Lightning : MonoBehaviour
{
	public float minStrikesPerMinute;
	public float maxStrikesPerMinute;
	public Color lightningColor = new Color(0.8f, 0.85f, 1f);
	public float flashDuration = 0.4f;
	public float minThunderDelay = 0.5f;
	public float maxThunderDelay = 3f;
	[Range(0f, 90f)]
	public float minPitch = 20f;
	[Range(0f, 90f)]
	public float maxPitch = 60f;

	internal Vector3 lightDirection = Vector3.back;
	internal float intensity;

	AudioSource thunder;
	float nextStrikeTime = -1f;
	float strikeTime = float.NegativeInfinity;

	void Awake()
	{
		thunder = GetComponent<AudioSource>();
	}

	internal void ClientUpdate()
	{
		float time = Time.timeSinceLevelLoad;
		float rate = Mathf.Max(minStrikesPerMinute, maxStrikesPerMinute);
		if (rate <= 0f)
		{
			nextStrikeTime = -1f;
		}
		else
		{
			if (nextStrikeTime < 0f)
				ScheduleNextStrike(time);
			if (time >= nextStrikeTime)
			{
				Strike(time);
				ScheduleNextStrike(time);
			}
		}
		intensity = flashDuration > 0f ? Mathf.Clamp01(1f - (time - strikeTime) / flashDuration) : 0f;
	}

	void ScheduleNextStrike(float time)
	{
		float perMinute = Random.Range(Mathf.Min(minStrikesPerMinute, maxStrikesPerMinute), Mathf.Max(minStrikesPerMinute, maxStrikesPerMinute));
		nextStrikeTime = perMinute > 0f ? time + 60f / perMinute : float.PositiveInfinity;
	}

	void Strike(float time)
	{
		strikeTime = time;
		// The direction the light travels: from a point high in the sky toward the ground.
		lightDirection = Quaternion.Euler(Random.Range(minPitch, maxPitch), Random.Range(0f, 360f), 0f) * Vector3.forward;
		if (thunder && thunder.clip)
			thunder.PlayDelayed(Random.Range(minThunderDelay, maxThunderDelay));
	}
}
