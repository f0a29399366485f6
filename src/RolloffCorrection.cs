/*
 * Reapplies the min and max distance and a generated custom rolloff curve to its AudioSource
 * whenever those fields change, and disables itself in play mode. The static GenerateCurve is also
 * used at runtime by the sound classes.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RolloffCorrection : MonoBehaviour
{
	[HideInInspector]
	public UnityEngine.AudioSource audioSource;
	public float minDistance = 50f;
	public float maxDistance = 200f;
	public int keyCount = 5;
	/// <summary>
	/// Static, so LockUpdate pauses reapplying for every instance at once.
	/// </summary>
	private static bool lockUpdate = false;
	private float oldMinDistance;
	private float oldMaxDistance;
	private float oldKeyCount;
	public static void LockUpdate()
	{
		lockUpdate = true;
	}
	public static void UnlockUpdate()
	{
		lockUpdate = false;
	}
	private void Start()
	{
		if (UnityEngine.Application.isPlaying)
		{
			enabled = false;
		}
		else
		{
			audioSource = GetComponent<UnityEngine.AudioSource>();
		}
	}
	private void Update()
	{
		if (audioSource && !lockUpdate && (minDistance != oldMinDistance || maxDistance != oldMaxDistance || keyCount != oldKeyCount))
		{
			audioSource.minDistance = minDistance;
			// Keeps maxDistance at least 1 above minDistance and keyCount at least 2, which gives
			// GenerateCurve a positive step.
			audioSource.maxDistance = UnityEngine.Mathf.Max(minDistance + 1f, maxDistance);
			audioSource.SetCustomCurve(UnityEngine.AudioSourceCurveType.CustomRolloff, GenerateCurve(audioSource.minDistance, audioSource.maxDistance, UnityEngine.Mathf.Max(2, keyCount)));
			audioSource.rolloffMode = UnityEngine.AudioRolloffMode.Custom;
			oldMinDistance = minDistance;
			oldMaxDistance = maxDistance;
			oldKeyCount = keyCount;
		}
	}
	internal static UnityEngine.AnimationCurve GenerateCurve(float minDistance, float maxDistance, int keyCount)
	{
		UnityEngine.AnimationCurve animationCurve = new UnityEngine.AnimationCurve();
		float epsilon = 0.001f;
		float step = (maxDistance - minDistance) / (keyCount - 1);
		for (float distance = minDistance; distance < maxDistance + epsilon; distance += step)
		{
			// Falls quadratically from 1 at minDistance to 0 at maxDistance, with each key placed
			// at distance over maxDistance. Example 50, 200, 5 keys: step 37.5 gives keys (0.25,
			// 1), (0.4375, 0.5625), (0.625, 0.25), (0.8125, 0.0625) and (1, 0). Epsilon keeps the
			// last key despite rounding.
			float value = 1f / ((minDistance - maxDistance) * (minDistance - maxDistance)) * ((distance - maxDistance) * (distance - maxDistance));
			animationCurve.AddKey(distance / maxDistance, value);
		}
		return animationCurve;
	}
}
