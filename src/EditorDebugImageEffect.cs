/*
 * Declares an empty component flagged to run in edit mode and the Scene view.
 */
using UnityEngine;

[ExecuteInEditMode, ImageEffectAllowedInSceneView]
public class EditorDebugImageEffect : MonoBehaviour
{
}
