using UnityEngine;

/// <summary>
/// Debug view of a unit's ranges; a unit keeps one while its range GUI is on.
/// </summary>
public class RangeGUI : MonoBehaviour
{
}
