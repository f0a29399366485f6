using UnityEngine;

/// <summary>
/// A crack in the ice, drawn by the terrain's ice crack camera into the ice crack map. It lives on
/// the "IceCrack" layer and is listed in TerrainManager.iceCracks while it exists.
/// </summary>
public class IceCrackAlphaDecal : MonoBehaviour
{
	public float growDuration = 0.5f;

	Vector3 targetScale;
	float growTimer;

	/// <summary>
	/// Sets the crack's size; with grow it widens to that size over growDuration.
	/// </summary>
	internal void Init(Vector3 scale, bool grow)
	{
		targetScale = scale;
		gameObject.layer = LayerMask.NameToLayer("IceCrack");
		growTimer = grow ? growDuration : 0f;
		transform.localScale = grow ? Vector3.zero : scale;
		var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
		if (terrain && terrain.iceCracks != null && !terrain.iceCracks.Contains(this))
			terrain.iceCracks.Add(this);
	}

	void Update()
	{
		if (growTimer <= 0f)
			return;
		growTimer -= Time.deltaTime;
		transform.localScale = Vector3.Lerp(targetScale, Vector3.zero, Mathf.Max(growTimer, 0f) / growDuration);
	}

	void OnDestroy()
	{
		var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
		if (terrain && terrain.iceCracks != null)
			terrain.iceCracks.Remove(this);
	}
}
