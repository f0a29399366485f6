using UnityEngine;

/// <summary>
/// The main game camera's render settings: renderScale scales the resolution the scene is drawn
/// at relative to the screen (1 is native, never 0 or less).
/// </summary>
public class MainCamera : MonoBehaviour
{
	float scale = 1f;

	internal float renderScale
	{
		get { return scale; }
		set { scale = Mathf.Max(value, 0.01f); }
	}
}
