/*
 * Maps each command button type to one keyboard key.
 */
using System.Collections.Generic;
using UnityEngine;

internal class KeyboardLayout
{
	internal Dictionary<InGameUI.CommandButtonType, KeyCode> layout = new Dictionary<InGameUI.CommandButtonType, KeyCode>();
}
