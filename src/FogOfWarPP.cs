/*
 * Camera image effect that, in play mode, tints the opaque scene by fog-of-war visibility. It
 * creates its material from shader on first use and publishes the visibility texture. It passes
 * the world-space rays to the four frustum corners so the shader can rebuild pixel positions, then
 * sets the strength values and blits through the material. Outside play mode, or without a
 * material, the image is copied unchanged. The global strengths are zeroed on disable and when
 * enabled in edit mode, so other shaders see no darkening.
 */
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(Camera))]
public class FogOfWarPP : MonoBehaviour
{
    public Shader shader;
    private Material material;

    [Range(0, 1)]
    public float darkening = 0.5f;
    [Range(0, 1)]
    public float desaturation = 0.5f;
    [Range(0, 1)]
    public float edgeDarkening = 1.0f;

    void OnEnable()
    {
        if (!Application.isPlaying)
        {
            Shader.SetGlobalFloat("_FOWDarkening", 0);
            Shader.SetGlobalFloat("_FOWDesaturation", 0);
            Shader.SetGlobalFloat("_LevelEdgeDarkening", 0);
        }
    }

    void OnDisable()
    {
        Shader.SetGlobalFloat("_FOWDarkening", 0);
        Shader.SetGlobalFloat("_FOWDesaturation", 0);
        Shader.SetGlobalFloat("_LevelEdgeDarkening", 0);
    }

    /// <summary>
    /// Runs after opaque geometry and before transparent objects.
    /// </summary>
    [ImageEffectOpaque]
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (shader && !material)
        {
            material = new Material(shader);
        }

        if (material && Application.isPlaying)
        {
            if (MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance)
            {
                Shader.SetGlobalTexture("_FOWTex", MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.Texture);
            }

            // Frustum corners for fragment position reconstruction
            // Ray vectors to frustum corners
            Camera cam = GetComponent<Camera>();
            Transform camtr = cam.transform;
            float camFov = cam.fieldOfView;
            float camAspect = cam.aspect;
            Matrix4x4 camFrustumRay = Matrix4x4.identity;
            float fovWHalf = camFov * 0.5f;
            // Half-width of the view at unit distance; a 60° FOV at 16:9 gives tan 30° × 1.778,
            // about 1.03.
            Vector3 toRight = camtr.right * Mathf.Tan(fovWHalf * Mathf.Deg2Rad) * camAspect;
            Vector3 toTop = camtr.up * Mathf.Tan(fovWHalf * Mathf.Deg2Rad);
            // Corner rays have unit length along forward and are not normalized, so scaling one by
            // view depth lands on the world point. Row order (top-left, top-right, bottom-left,
            // bottom-right) is the layout the shader reads.
            Vector3 topLeft = (camtr.forward - toRight + toTop);
            Vector3 topRight = (camtr.forward + toRight + toTop);
            Vector3 bottomLeft = (camtr.forward - toRight - toTop);
            Vector3 bottomRight = (camtr.forward + toRight - toTop);
            camFrustumRay.SetRow(0, topLeft);
            camFrustumRay.SetRow(1, topRight);
            camFrustumRay.SetRow(2, bottomLeft);
            camFrustumRay.SetRow(3, bottomRight);
            material.SetMatrix("_FrustumCornersWS", camFrustumRay);
            material.SetVector("_CameraWS", camtr.position);

            Shader.SetGlobalFloat("_FOWDarkening", darkening);
            Shader.SetGlobalFloat("_FOWDesaturation", desaturation);
            Shader.SetGlobalFloat("_LevelEdgeDarkening", edgeDarkening);
            Graphics.Blit(source, destination, material);
        }
        else
        {
            Graphics.Blit(source, destination);
        }
    }
}
