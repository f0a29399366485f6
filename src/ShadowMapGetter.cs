/*
 * Copies the sun's shadow map into a texture of its own after every shadow pass, and writes the
 * light's shadow matrix into a 4x1 float texture before the screenspace shadow mask. Both textures
 * are then published as global shader textures. OnEnable finds the light, allocates the textures
 * and material, and attaches two command buffers. OnDisable destroys what OnEnable created and
 * removes the light's command buffers.
 */
using UnityEngine;
using UnityEngine.Rendering;

[ExecuteInEditMode()]
public class ShadowMapGetter : MonoBehaviour {
	RenderTexture     shadowmapCopy;
	RenderTexture     shadowmapMatrix;
	public Shader     shadowmapMatrixCopyShader;
	Material          shadowmapMatrixCopyMaterial;
	Light             sunlight;

	void OnEnable () {
		// The Sunlight singleton's light is preferred, with a scene object named "Directional
		// light" as the fallback; if that object has no Light, setup stops before any texture is
		// allocated.
		if (MonoBehaviourSingletonEditMode<Sunlight>.Instance) {
			sunlight = MonoBehaviourSingletonEditMode<Sunlight>.Instance.light;
		} else {
			sunlight = GameObject.Find("Directional light").GetComponent<Light>();
			if (!sunlight) {
				Debug.LogError("Directional sunlight not found.");
				return;
			}
		}
		// The copy is 4096 square at High shadow resolution and 2048 at every other setting.
		int resolution = QualitySettings.shadowResolution == ShadowResolution.High ? 4096 : 2048;
		shadowmapCopy = new RenderTexture(resolution, resolution, 0, RenderTextureFormat.RHalf);
		shadowmapCopy.name = "ShadowmapCopy";
		// The texture is four texels wide to take the four points drawn by the copy command, and
		// point filtering stops neighbouring texels from blending.
		shadowmapMatrix = new RenderTexture(4, 1, 0, RenderTextureFormat.ARGBFloat);
		shadowmapMatrix.name = "ShadowmapMatrix";
		shadowmapMatrix.filterMode = FilterMode.Point;
		shadowmapMatrixCopyMaterial = new Material(shadowmapMatrixCopyShader);

		CommandBuffer cb;

		// Every time the shadow map is rendered, copy it.
		cb = new CommandBuffer();
		cb.name = "Shadow map getter";
		var shadowmap = new RenderTargetIdentifier(BuiltinRenderTextureType.CurrentActive);
		// RawDepth makes the blit read stored depth values rather than filtered comparison
		// results, and the single-channel half-float copy keeps them.
		cb.SetShadowSamplingMode(shadowmap, ShadowSamplingMode.RawDepth);
		cb.Blit(shadowmap, new RenderTargetIdentifier(shadowmapCopy));
		sunlight.AddCommandBuffer(LightEvent.AfterShadowMap, cb);

		// Before the screenspace shadow mask, render the matrix into the matrix-storing texture.
		cb = new CommandBuffer();
		cb.name = "Shadow map matrix copy";
		cb.SetRenderTarget(shadowmapMatrix);
		cb.DrawProcedural(Matrix4x4.identity, shadowmapMatrixCopyMaterial, -1, MeshTopology.Points, 4);
		sunlight.AddCommandBuffer(LightEvent.BeforeScreenspaceMask, cb);

		// Make the shadowmap and its world-to-light matrix globally visible.
		Shader.SetGlobalTexture("_ShadowMap", shadowmapCopy);
		Shader.SetGlobalTexture("_ShadowMapMatrix", shadowmapMatrix);
	}

	void OnDisable () {
		if (shadowmapCopy) {
			DestroyImmediate(shadowmapCopy);
			shadowmapCopy = null;
		}
		if (shadowmapMatrix) {
			DestroyImmediate(shadowmapMatrix);
			shadowmapMatrix = null;
		}
		if (shadowmapMatrixCopyMaterial) {
			DestroyImmediate(shadowmapMatrixCopyMaterial);
			shadowmapMatrixCopyMaterial = null;
		}
		if (sunlight) {
			// This removes every command buffer on the light, not only the two added in OnEnable.
			sunlight.RemoveAllCommandBuffers();
		}
	}
}
