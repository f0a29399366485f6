using UnityEngine;

/// <summary>
/// Marks a child Transform of a Spline as one of its nodes; the node's point is the transform's
/// position. Children without it are ignored by the spline.
/// </summary>
[ExecuteInEditMode]
public class SplineNode : MonoBehaviour
{
}
