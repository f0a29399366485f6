using UnityEngine;

[ExecuteInEditMode()]
public class Water : MonoBehaviour {
	public Material	material;

	internal MaterialPropertyBlock materialProperties;

	bool updatedThisFrame = false;
	Camera updatedCamera;

	void OnEnable () {
		SetShaderKeywords();
		materialProperties = new MaterialPropertyBlock();
	}

	void Update () {
	}

	void LateUpdate () {
		// Cleared here so the first tile rendered in the next frame refreshes the properties.
		updatedThisFrame = false;
	}

	internal void UpdateResources () {
		UpdateMaterialProperties();
	}

	void UpdateMaterialProperties () {
		if (updatedThisFrame && Camera.current == updatedCamera) {
			return;
		}
		if (Camera.current) {
			// Each camera rendering water in a frame sets its own direction; tiles rendered
			// again by the same camera reuse it.
			materialProperties.SetVector("_WorldCameraDir", Camera.current.transform.forward);
		}
		updatedCamera = Camera.current;
		updatedThisFrame = true;
	}

	internal static void SetShaderKeywords () {
		Utils.SetShaderKeyword("WATER_SCREENSPACE_REFLECTIONS", GraphicsSettings.waterDetail >= 2);
		Utils.SetShaderKeyword("WATER_REFRACTIONS", GraphicsSettings.waterDetail >= 1);
	}
}
