using UnityEngine;

/// <summary>
/// Post-processing of the main 3D camera; its profile holds the settings the weather changes.
/// </summary>
public class KitePostProcessing : MonoBehaviour
{
	public KitePostProcessingProfile profile = new KitePostProcessingProfile();
}
