using UnityEngine;

/// <summary>
/// Falling rain around the camera, like Snowfall: WeatherControl sets how many drops show and the
/// wind; ClientUpdate moves the drop box with the camera and drifts it with the wind.
/// </summary>
[ExecuteInEditMode()]
public class Rain : MonoBehaviour
{
	public int maxParticleNumber = 10000;
	public int currentParticleNumber;
	public Vector3 windSpeed = Vector3.zero;
	public Vector3 boxSize = new Vector3(60, 40, 60);

	MeshRenderer meshRenderer;
	MaterialPropertyBlock materialProperties;
	Vector3 windOffset = Vector3.zero;
	float lastTime;

	void OnEnable()
	{
		meshRenderer = GetComponent<MeshRenderer>();
		materialProperties = new MaterialPropertyBlock();
		lastTime = Time.timeSinceLevelLoad;
	}

	internal void ClientUpdate()
	{
		float time = Time.timeSinceLevelLoad;
		float dt = time - lastTime;
		lastTime = time;
		int visible = Mathf.Clamp(currentParticleNumber, 0, maxParticleNumber);
		windOffset += windSpeed * dt;
		if (CameraControl.main)
			transform.position = CameraControl.main.transform.position;
		if (meshRenderer)
		{
			// Without drops the renderer is switched off altogether.
			meshRenderer.enabled = visible > 0;
			materialProperties.SetVector("_BoxCorner", transform.position - boxSize * 0.5f);
			materialProperties.SetVector("_BoxSize", boxSize);
			materialProperties.SetVector("_WindOffset", windOffset);
			materialProperties.SetFloat("_TotalTime", time);
			materialProperties.SetFloat("_CurrentParticleNumber", visible);
			meshRenderer.SetPropertyBlock(materialProperties);
		}
	}
}
