using UnityEngine;

[ExecuteInEditMode()]
public class Water : MonoBehaviour {
	public Material	material;

	internal MaterialPropertyBlock materialProperties;

	bool updatedThisFrame = false;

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
		if (updatedThisFrame) {
			return;
		}
		if (Camera.current) {
			// Only the first camera rendering water in a frame sets the direction; later cameras
			// in the same frame reuse it.
			materialProperties.SetVector("_WorldCameraDir", Camera.current.transform.forward);
		}
		updatedThisFrame = true;
	}

	internal static void SetShaderKeywords () {
		Utils.SetShaderKeyword("WATER_SCREENSPACE_REFLECTIONS", GraphicsSettings.waterDetail >= 2);
		Utils.SetShaderKeyword("WATER_REFRACTIONS", GraphicsSettings.waterDetail >= 1);
	}
}
