using UnityEngine;

/// <summary>
/// Debug view of one AI unit group, added to the group's object; it is not saved with the game.
/// </summary>
public class AIGroupDebugUI : MonoBehaviour
{
	internal UnitGroup unitGroup;
}
