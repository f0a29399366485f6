using UnityEngine;

/// <summary>
/// A patch of grass of patchSize (x by z) around the object. Trampling flattens it in a coarse
/// map of cells, up to the trample's maximum: an impact at once, a unit walking through a step
/// at a time; flattened grass rises again at recoverySpeed per second. The first patch updated
/// in a frame refreshes the shared view data (frustumsUpdatedThisFrame).
/// </summary>
public class Grass : MonoBehaviour
{
	public GrassPatchAsset grassPatchAsset;
	public Vector2 patchSize = new Vector2(64f, 64f);
	public int trampleMapResolution = 64;
	public float trampleStep = 0.05f;
	public float recoverySpeed = 0.02f;

	internal static bool frustumsUpdatedThisFrame;
	static Vector3 viewPosition;
	static Vector3 viewForward = Vector3.forward;

	float[] trampleMap;
	bool trampled;

	void Awake()
	{
		trampleMapResolution = Mathf.Max(trampleMapResolution, 1);
		trampleMap = new float[trampleMapResolution * trampleMapResolution];
	}

	internal void Trample(Vector3 pos, Vector3 forward, float radius, float maxTrampleValue, bool impact)
	{
		if (trampleMap == null)
			Awake();
		Vector3 local = transform.InverseTransformPoint(pos);
		float cellX = patchSize.x / trampleMapResolution;
		float cellZ = patchSize.y / trampleMapResolution;
		// A radius below a cell still flattens the cell under the position.
		float r = Mathf.Max(radius, 0.75f * Mathf.Max(cellX, cellZ));
		int x0 = Mathf.FloorToInt((local.x - r + patchSize.x * 0.5f) / cellX);
		int x1 = Mathf.FloorToInt((local.x + r + patchSize.x * 0.5f) / cellX);
		int z0 = Mathf.FloorToInt((local.z - r + patchSize.y * 0.5f) / cellZ);
		int z1 = Mathf.FloorToInt((local.z + r + patchSize.y * 0.5f) / cellZ);
		for (int z = Mathf.Max(z0, 0); z <= Mathf.Min(z1, trampleMapResolution - 1); z++)
		{
			for (int x = Mathf.Max(x0, 0); x <= Mathf.Min(x1, trampleMapResolution - 1); x++)
			{
				float dx = (x + 0.5f) * cellX - patchSize.x * 0.5f - local.x;
				float dz = (z + 0.5f) * cellZ - patchSize.y * 0.5f - local.z;
				if (dx * dx + dz * dz > r * r)
					continue;
				int i = z * trampleMapResolution + x;
				float value = impact ? maxTrampleValue : trampleMap[i] + trampleStep;
				trampleMap[i] = Mathf.Max(trampleMap[i], Mathf.Min(value, maxTrampleValue));
				trampled = true;
			}
		}
	}

	void Update()
	{
		if (!frustumsUpdatedThisFrame && CameraControl.main)
		{
			viewPosition = CameraControl.main.transform.position;
			viewForward = CameraControl.main.transform.forward;
			frustumsUpdatedThisFrame = true;
		}
		if (!trampled)
			return;
		float recovery = recoverySpeed * Time.deltaTime;
		trampled = false;
		for (int i = 0; i < trampleMap.Length; i++)
		{
			if (trampleMap[i] <= 0f)
				continue;
			trampleMap[i] = Mathf.Max(trampleMap[i] - recovery, 0f);
			trampled |= trampleMap[i] > 0f;
		}
	}
}
