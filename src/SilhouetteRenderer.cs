/*
 * Draws each frame's visible mobile units into an offscreen color and depth mask, which a
 * post-process material then combines with the camera image. Init builds the textures, the mask
 * material and a command buffer attached to the 3D camera at BeforeReflections. Update rebuilds
 * the textures when the camera's pixel size changes, OnPreCull refills the buffer, and
 * OnRenderImage does the final blit. OnPreCull and OnRenderImage reach this component only when it
 * sits on a camera.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class SilhouetteRenderer : MonoBehaviour
{
    private static Profiler.Section profileDrawMask = new Profiler.Section("SilhouetteRenderer.DrawMask", Profiler.Frame.Client);
    private static Profiler.Section profileDrawUnit = new Profiler.Section("SilhouetteRenderer.DrawMask/DrawUnit", Profiler.Frame.Client);

    public Shader replacementShader;
    public Material silhouettePostProcessMaterial;

    /// <summary>
    /// Sized to the 3D camera's pixel dimensions at the last Init; the color target has no depth
    /// bits of its own.
    /// </summary>
    private RenderTexture silhouetteMaskColorTexture;
    private RenderTexture silhouetteMaskDepthTexture;

    private Material silhouetteMaskMaterial;
    private CommandBuffer commandBuffer;

    private int lastCameraWidth;
    private int lastCameraHeight;

    void OnEnable()
    {
        Init();
    }

    void OnDestroy()
    {
        ReleaseResources();
        // The buffer was registered on the 3D camera in Init, so it is detached there before
        // release; if that camera is already gone, only the release runs.
        if (commandBuffer != null)
        {
            if (CameraControl.main3D)
                CameraControl.main3D.RemoveCommandBuffer(CameraEvent.BeforeReflections, commandBuffer);
            commandBuffer.Release();
            commandBuffer = null;
        }
    }

    /// <summary>
    /// Each resource is created only when missing, so a second Init after ReleaseResources
    /// recreates just the textures and material, and the existing command buffer stays attached to
    /// the camera.
    /// </summary>
    void Init()
    {
        if (!silhouetteMaskColorTexture)
        {
            silhouetteMaskColorTexture = new RenderTexture(CameraControl.main3D.pixelWidth, CameraControl.main3D.pixelHeight, 0, RenderTextureFormat.Default);
            silhouetteMaskColorTexture.name = "SilhouetteMaskColorTexture";
        }

        if (!silhouetteMaskDepthTexture)
        {
            // this composition of depth + color textures is required for reliable depth buffer access (e.g. on Mac)
            silhouetteMaskDepthTexture = new RenderTexture(CameraControl.main3D.pixelWidth, CameraControl.main3D.pixelHeight, 16, RenderTextureFormat.Depth);
            silhouetteMaskDepthTexture.name = "SilhouetteMaskDepthTexture";
        }

        // Rebinding here matters after a resize, or the post-process shader would keep the
        // released textures.
        if (silhouettePostProcessMaterial)
        {
            silhouettePostProcessMaterial.SetTexture("_SilhouetteMaskColorTex", silhouetteMaskColorTexture);
            silhouettePostProcessMaterial.SetTexture("_SilhouetteMaskDepthTex", silhouetteMaskDepthTexture);
        }

        if (!silhouetteMaskMaterial)
        {
            silhouetteMaskMaterial = new Material(replacementShader);
        }

        if (commandBuffer == null)
        {
            commandBuffer = new CommandBuffer();
            commandBuffer.name = "Silhouettes";

            CameraControl.main3D.AddCommandBuffer(CameraEvent.BeforeReflections, commandBuffer);
        }

        lastCameraWidth = CameraControl.main3D.pixelWidth;
        lastCameraHeight = CameraControl.main3D.pixelHeight;
    }

    void ReleaseResources()
    {
        if (silhouetteMaskColorTexture)
        {
            silhouetteMaskColorTexture.Release();
            DestroyImmediate(silhouetteMaskColorTexture);
            silhouetteMaskColorTexture = null;
        }
        if (silhouetteMaskDepthTexture)
        {
            silhouetteMaskDepthTexture.Release();
            DestroyImmediate(silhouetteMaskDepthTexture);
            silhouetteMaskDepthTexture = null;
        }

        DestroyImmediate(silhouetteMaskMaterial);
        silhouetteMaskMaterial = null;
    }

    void Update()
    {
        // Release must come before Init, because Init skips textures that still exist. The kept
        // command buffer uses the new textures because DrawMask sets its render target anew each
        // frame.
        if (CameraControl.main3D.pixelWidth != lastCameraWidth ||
            CameraControl.main3D.pixelHeight != lastCameraHeight)
        {
            ReleaseResources();
            Init();
        }
    }

    void OnPreCull()
    {
        DrawMask();
    }

    void DrawMask()
    {
        // On naval levels the buffer is not refilled and keeps the commands from its last fill.
        if (TerrainManager.Instance.isNavalLevel)
        {
            return;
        }

        profileDrawMask.Begin();

        // Cleared every frame so earlier frames' commands don't pile up in the attached buffer.
        commandBuffer.Clear();

        commandBuffer.SetRenderTarget(silhouetteMaskColorTexture, silhouetteMaskDepthTexture);
        commandBuffer.ClearRenderTarget(true, true, Color.black);

        for (int i = 0, n = GameLogic.instance.activeClientUnits.Count; i < n; ++i)
        {
            var unit = GameLogic.instance.activeClientUnits[i];
            // Only units seen by both the camera and the visibility system enter the mask;
            // structures and destroyable objects never do.
            if (!unit.feedback.isVisibleByCamera ||
                !unit.feedback.isVisibleByVisibilitySystem ||
                unit.IsStructure() ||
                unit.IsDestroyableObject())
            {
                continue;
            }
            profileDrawUnit.Begin();

            DrawUnitWithMaterial(commandBuffer, unit, silhouetteMaskMaterial);
            
            profileDrawUnit.End();
        }

        profileDrawMask.End();
    }

    static void DrawUnitWithMaterial(CommandBuffer cb, Unit unit, Material material)
    {
        OutlineRenderer.DrawUnitWithMaterial(cb, unit, material);
    }

    /// <summary>
    /// Pass index -1 makes Blit render every pass of the material; with silhouettes off the image
    /// is copied unchanged.
    /// </summary>
    void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        // perform buffer combining intersection test in postprocess shader
        if(GameplaySettings.unitSilhouettesEnabled)
            Graphics.Blit(src, dest, silhouettePostProcessMaterial, -1);
        else 
            Graphics.Blit(src, dest);
    }
}
