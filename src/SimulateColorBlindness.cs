/*
 * Full-screen image effect that blits camera output through a material whose "_colorTransform"
 * matrix is chosen by ColorBlindnessType. The type can change in three ways. The property setter
 * rebuilds the matrix at once. The cycle key goes through that setter. Inspector edits are caught
 * in OnValidate as a dirty flag that Update applies on its next run. Start applies the initial
 * type.
 */
using UnityEngine;

public class SimulateColorBlindness : MonoBehaviour
{
	public enum ColorBlindnessType
	{
		NormalVision,
		Protanopia,
		Deuteranopia,
		Tritanopia,
		Achromatopsia,
		Protanomaly,
		Deuteranomaly,
		Tritanomaly,
		Achromanomaly
	}
    
    [SerializeField]
	private ColorBlindnessType type = ColorBlindnessType.NormalVision;
    
    /// <summary>
    /// Last type seen by OnValidate, so only a real inspector change marks the material dirty.
    /// </summary>
    private ColorBlindnessType oldType = ColorBlindnessType.NormalVision;
    /// <summary>
    /// Set by OnValidate and cleared at the end of a completed UpdateMaterial.
    /// </summary>
    private bool materialDirty = false;
    
    /// <summary>
    /// KeyCode.None turns key cycling off.
    /// </summary>
    [SerializeField]
    public KeyCode keyToCycleType = KeyCode.None;
    
    /// <summary>
    /// The ColorBlindnessType for the entire scene.
    /// </summary>
	public ColorBlindnessType colorBlindnessType
    {
        get
        {
            return type;
        }
        set
        {
            // Assigning the current type again skips the rebuild and its log line.
            if (type != value)
            {
                type = value;
                UpdateMaterial();
            }
        }
    }

	public Material material;

	private void Start()
	{
        UpdateMaterial();
        // Syncs oldType with the applied type so the next OnValidate compares against it.
        oldType = type;
	}
	
    private void OnValidate()
    {
        if (type != oldType)
        {
            materialDirty = true;
            oldType = type; 
        }
    }
    
    // updates colorBlindness type whenever you press a key
    private void Update()
    {
        if (keyToCycleType != KeyCode.None && Input.GetKeyDown(keyToCycleType))
        {
            // key pressed!
            colorBlindnessType = (ColorBlindnessType)(((int)colorBlindnessType + 1) % 9);
        }
        
        if (materialDirty)
            UpdateMaterial();
    }
    
	private void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		// With no material assigned, this method does no blit.
		if (material != null)
            Graphics.Blit(source, destination, material);
	}
    
    private void UpdateMaterial()
    {
        // Returning here leaves materialDirty set, so Update keeps calling in every frame until a
        // material exists.
        if (material == null)
            return;
        
        switch (type)
        {
            // Out-of-range values also fall here and get the identity matrix, which leaves colours
            // unchanged.
            default: case ColorBlindnessType.NormalVision:
                Matrix4x4 normMat = Matrix4x4.identity;
                material.SetMatrix("_colorTransform", normMat);
                break;
            case ColorBlindnessType.Protanopia:
                Matrix4x4 protanopiaMat = Matrix4x4.identity;
                // In every case below, each column's first three entries sum to 1 (here 0.567 +
                // 0.433), and column 3 is (0, 0, 0, 1), which passes the fourth component through.
                protanopiaMat.SetColumn(0, new Vector4(0.567f, 0.433f, 0, 0));
                protanopiaMat.SetColumn(1, new Vector4(0.558f, 0.442f, 0, 0));
                protanopiaMat.SetColumn(2, new Vector4(0, 0.242f, 0.758f, 0));
                protanopiaMat.SetColumn(3, new Vector4(0, 0, 0, 1));
                material.SetMatrix("_colorTransform", protanopiaMat);
                break;
            case ColorBlindnessType.Tritanopia:
                Matrix4x4 tritanopiaMat = Matrix4x4.identity;
                tritanopiaMat.SetColumn(0, new Vector4(0.95f, 0.05f, 0, 0));
                tritanopiaMat.SetColumn(1, new Vector4(0, 0.433f, 0.567f, 0));
                tritanopiaMat.SetColumn(2, new Vector4(0, 0.475f, 0.525f, 0));
                tritanopiaMat.SetColumn(3, new Vector4(0, 0, 0, 1));
                material.SetMatrix("_colorTransform", tritanopiaMat);
                break;
            case ColorBlindnessType.Deuteranopia:
                Matrix4x4 deuteranopiaMat = Matrix4x4.identity;
                deuteranopiaMat.SetColumn(0, new Vector4(0.625f, 0.375f, 0, 0));
                deuteranopiaMat.SetColumn(1, new Vector4(0.7f, 0.3f, 0, 0));
                deuteranopiaMat.SetColumn(2, new Vector4(0, 0.3f, 0.7f, 0));
                deuteranopiaMat.SetColumn(3, new Vector4(0, 0, 0, 1));
                material.SetMatrix("_colorTransform", deuteranopiaMat);
                break;
            case ColorBlindnessType.Protanomaly:
                Matrix4x4 protanomalyMat = Matrix4x4.identity;
                protanomalyMat.SetColumn(0, new Vector4(0.817f, 0.183f, 0, 0));
                protanomalyMat.SetColumn(1, new Vector4(0.333f, 0.667f, 0, 0));
                protanomalyMat.SetColumn(2, new Vector4(0, 0.125f, 0.875f, 0));
                protanomalyMat.SetColumn(3, new Vector4(0, 0, 0, 1));
                material.SetMatrix("_colorTransform", protanomalyMat);
                break;
            case ColorBlindnessType.Deuteranomaly:
                Matrix4x4 deuteranomalyMat = Matrix4x4.identity;
                deuteranomalyMat.SetColumn(0, new Vector4(0.8f, 0.2f, 0, 0));
                deuteranomalyMat.SetColumn(1, new Vector4(0.258f, 0.742f, 0, 0));
                deuteranomalyMat.SetColumn(2, new Vector4(0, 0.142f, 0.858f, 0));
                deuteranomalyMat.SetColumn(3, new Vector4(0, 0, 0, 1));
                material.SetMatrix("_colorTransform", deuteranomalyMat);
                break;
            case ColorBlindnessType.Tritanomaly:
                Matrix4x4 tritanomalyMat = Matrix4x4.identity;
                tritanomalyMat.SetColumn(0, new Vector4(0.967f, 0.033f, 0, 0));
                tritanomalyMat.SetColumn(1, new Vector4(0, 0.733f, 0.267f, 0));
                tritanomalyMat.SetColumn(2, new Vector4(0, 0.183f, 0.817f, 0));
                tritanomalyMat.SetColumn(3, new Vector4(0, 0, 0, 1));
                material.SetMatrix("_colorTransform", tritanomalyMat);
                break;
            case ColorBlindnessType.Achromatopsia:
                Matrix4x4 achromatopsiaMat = Matrix4x4.identity;
                // The three identical columns hold the Rec. 601 luma weights 0.299, 0.587 and
                // 0.114, which sum to 1.
                achromatopsiaMat.SetColumn(0, new Vector4(0.299f, 0.587f, 0.114f, 0));
                achromatopsiaMat.SetColumn(1, new Vector4(0.299f, 0.587f, 0.114f, 0));
                achromatopsiaMat.SetColumn(2, new Vector4(0.299f, 0.587f, 0.114f, 0));
                achromatopsiaMat.SetColumn(3, new Vector4(0, 0, 0, 1));
                material.SetMatrix("_colorTransform", achromatopsiaMat);
                break;
            case ColorBlindnessType.Achromanomaly:
                Matrix4x4 achromanomalyMat = Matrix4x4.identity;
                // Each column's weights sum to about 1; for example 0.618 + 0.320 + 0.062 = 1.0.
                achromanomalyMat.SetColumn(0, new Vector4(0.618f, 0.320f, 0.062f, 0));
                achromanomalyMat.SetColumn(1, new Vector4(0.163f, 0.775f, 0.062f, 0));
                achromanomalyMat.SetColumn(2, new Vector4(0.163f, 0.320f, 0.516f, 0));
                achromanomalyMat.SetColumn(3, new Vector4(0, 0, 0, 1));
                material.SetMatrix("_colorTransform", achromanomalyMat);
                break;
                
        }
        // Reached after any case, so every applied change clears the flag and logs the type name.
        materialDirty = false;
        Debug.Log("Currently simulating '" + type.ToString() + "'.");
    }

}
