using UnityEngine;

/// <summary>
/// The mods screen of the main menu; the main menu sets up pad navigation over its buttons.
/// </summary>
public class ModsUI : MonoBehaviourSingleton<ModsUI>
{
}
