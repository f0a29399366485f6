/*
 * Draws an outline mask for highlighted units into an offscreen texture each frame, and a
 * post-process material composites that mask over the camera image. Init creates the mask texture,
 * two materials and a command buffer attached to the main 3D camera at BeforeReflections.
 * OnPreCull refills that buffer through DrawMask, so the recorded draws run when the camera
 * renders. OnRenderImage then blits the frame through the post-process material, which reads the
 * mask as _OutlineMaskTex.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class OutlineRenderer : MonoBehaviour
{
    /// <summary>
    /// Profiler sections cover the whole mask pass and, nested inside it, each unit drawn through
    /// the second branch of DrawMask.
    /// </summary>
    private static Profiler.Section profileDrawMask = new Profiler.Section("OutlineRenderer.DrawMask", Profiler.Frame.Client);
    private static Profiler.Section profileDrawUnit = new Profiler.Section("OutlineRenderer.DrawMask/DrawUnit", Profiler.Frame.Client);

    public Shader replacementShader;
    public Shader outlinePostProcessShader;

    RenderTexture outlineMaskTexture;
    Material outlinePostProcessMaterial;
    Material outlineMaskMaterial;
    /// <summary>
    /// Created once and kept when the texture is rebuilt; DrawMask only re-records its contents
    /// each frame.
    /// </summary>
    CommandBuffer commandBuffer;
    /// <summary>
    /// Aspect the current texture was sized for; Update compares it with the camera to detect a
    /// resize.
    /// </summary>
    float lastCameraAspect;
    const int textureHeight = 1080;

    void OnEnable()
    {
        Init();
    }

    void OnDestroy()
    {
        ReleaseResources();
    }

    /// <summary>
    /// Each resource is created only when missing. Calling Init again after ReleaseResources
    /// therefore recreates the texture and materials, while the existing command buffer stays
    /// registered with the camera exactly once.
    /// </summary>
    void Init()
    {
        if (!outlineMaskTexture)
        {
            // Width follows the camera aspect times textureHeight, so a 16:9 aspect gives
            // 1920x1080. It has no depth buffer and uses 4x MSAA.
            outlineMaskTexture = new RenderTexture((int)(CameraControl.main3D.aspect * textureHeight), textureHeight, 0);
            outlineMaskTexture.name = "OutlineMaskTexture";
            outlineMaskTexture.antiAliasing = 4;
        }

        if (!outlinePostProcessMaterial)
        {
            outlinePostProcessMaterial = new Material(outlinePostProcessShader);
            // The post-process material holds this specific texture, so it has to be rebuilt
            // whenever the texture is.
            outlinePostProcessMaterial.SetTexture("_OutlineMaskTex", outlineMaskTexture);
        }

        if (!outlineMaskMaterial)
        {
            outlineMaskMaterial = new Material(replacementShader);
        }

        if (commandBuffer == null)
        {
            commandBuffer = new CommandBuffer();
            commandBuffer.name = "Outlines";
            
            CameraControl.main3D.AddCommandBuffer(CameraEvent.BeforeReflections, commandBuffer);
        }

        lastCameraAspect = CameraControl.main3D.aspect;
    }

    /// <summary>
    /// Releases GPU memory before destroying the texture. The command buffer is left alone so that
    /// Init does not attach a second one.
    /// </summary>
    void ReleaseResources()
    {
        if (outlineMaskTexture)
        {
            outlineMaskTexture.Release();
            DestroyImmediate(outlineMaskTexture);
            outlineMaskTexture = null;
        }

        DestroyImmediate(outlinePostProcessMaterial);
        outlinePostProcessMaterial = null;

        DestroyImmediate(outlineMaskMaterial);
        outlineMaskMaterial = null;
    }

    void Update()
    {
        // Reinit render resources on resolution change
        if (CameraControl.main3D.aspect != lastCameraAspect)
        {
            ReleaseResources();
            Init();
        }
    }

    void OnPreCull()
    {
        DrawMask();
    }

    /// <summary>
    /// Clears the buffer first so that last frame's draw calls do not pile up. The mask is then
    /// cleared to black and each qualifying unit is drawn with the replacement material.
    /// </summary>
    void DrawMask()
    {
        profileDrawMask.Begin();

        commandBuffer.Clear();
        commandBuffer.SetRenderTarget(outlineMaskTexture);
        commandBuffer.ClearRenderTarget(true, true, Color.black);

        for (int i = 0, n = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count; i < n; ++i)
        {
            var unit = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[i];
            // Units outside the camera view are skipped. Units hidden by the visibility system are
            // skipped too, unless they are structures.
            if (!unit.feedback.isVisibleByCamera)
                continue;
            if(!unit.feedback.isVisibleByVisibilitySystem && !unit.IsStructure())
                continue;

            // Both branches draw with the same material. The second one also admits isHighlighted
            // units and, while Alt is held, every unit except bridges that aren't repairable,
            // subject to the aircraft, dead and HasOwner exclusions.
            if (ShouldDrawHighlightOutline(unit))
            {
                DrawUnitWithMaterial(commandBuffer, unit, outlineMaskMaterial);
            }
            else if (unit.isHighlighted || unit.feedback.lastIsHighlighted || unit.feedback.isOutlineFading || unit.feedback.isOutlinePulsing
                || MonoBehaviourSingleton<GameInput>.instance.altKeyPressed && (unit.GetUnitType() != UnitType.Bridge || unit.IsRepairableBridge())) // Debug mode, draw all the units
            {
                // Don't draw air, dead, or packed away units - Playstation is just allocating for those
                if (unit.GetUnitType() != UnitType.Aircraft && !unit.isDead && !unit.HasOwner())
                {
                    profileDrawUnit.Begin();
                    DrawUnitWithMaterial(commandBuffer, unit, outlineMaskMaterial);
                    profileDrawUnit.End();
                }
            }
        }

        profileDrawMask.End();
    }

    // Can be used by other renderers as well
    internal static void DrawUnitWithMaterial(CommandBuffer cb, Unit unit, Material material)
    {
        // Issues one DrawRenderer per shared material slot, using the slot as submesh index, so a
        // renderer with three materials gets three draws. Destroyed or currently invisible
        // renderers are skipped.
        for (int j = 0, m = unit.feedback.outlineRenderers.Count; j < m; ++j)
        {
            var renderer = unit.feedback.outlineRenderers[j];
            
            if (!renderer || !renderer.isVisible)
                continue;

            for (int k = 0, o = renderer.sharedMaterials.Length; k < o; ++k)
            {
                cb.DrawRenderer(renderer, material, k);
            }
        }
    }

    /// <summary>
    /// With outlines off the frame is copied unchanged. With them on, pass -1 runs every pass of
    /// the post-process material.
    /// </summary>
    void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        if (GameplaySettings.unitOutlinesEnabled)
            Graphics.Blit(src, dest, outlinePostProcessMaterial, -1);
        else
            Graphics.Blit(src, dest);
    }

    /// <summary>
    /// Checks IsOutlineHighlighted rather than isHighlighted, and excludes aircraft, dead units and
    /// units for which HasOwner is true.
    /// </summary>
    bool ShouldDrawHighlightOutline(Unit unit)
    {
        return (unit.IsOutlineHighlighted || unit.feedback.lastIsHighlighted || unit.feedback.isOutlineFading || unit.feedback.isOutlinePulsing)
         && (unit.GetUnitType() != UnitType.Aircraft && !unit.isDead) && !unit.HasOwner();
    }
}
