using UnityEngine;

/// <summary>
/// A passage placed in a level (a 10x10 square in its local space). BlockMap.GenerateAreaMap
/// stamps it as an area of its own whose cells carry movementRestriction.
/// </summary>
public class Portal : MonoBehaviour
{
	public BlockMap.EBlockFlag movementRestriction;
}
