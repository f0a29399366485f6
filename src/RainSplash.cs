/*
 * Each ClientUpdate centres the splash mesh under the camera and passes the clamped drop count and
 * the level time to its material.
 */
using UnityEngine;

/// <summary>
/// Splashes of rain drops on the ground around the camera; WeatherControl sets how many show.
/// </summary>
[ExecuteInEditMode()]
public class RainSplash : MonoBehaviour
{
	public int maxParticleNumber = 5000;
	public int currentParticleNumber;

	MeshRenderer meshRenderer;
	MaterialPropertyBlock materialProperties;

	void OnEnable()
	{
		meshRenderer = GetComponent<MeshRenderer>();
		materialProperties = new MaterialPropertyBlock();
	}

	internal void ClientUpdate()
	{
		// For example, a count of 8000 shows 5000 and a negative count shows 0, which also hides
		// the renderer.
		int visible = Mathf.Clamp(currentParticleNumber, 0, maxParticleNumber);
		if (CameraControl.main)
		{
			Vector3 cameraPosition = CameraControl.main.transform.position;
			// Only x and z follow the camera; the height stays as set, unlike Rain, which copies
			// the whole position.
			transform.position = new Vector3(cameraPosition.x, transform.position.y, cameraPosition.z);
		}
		if (meshRenderer)
		{
			meshRenderer.enabled = visible > 0;
			materialProperties.SetFloat("_CurrentParticleNumber", visible);
			materialProperties.SetFloat("_TotalTime", Time.timeSinceLevelLoad);
			meshRenderer.SetPropertyBlock(materialProperties);
		}
	}
}
