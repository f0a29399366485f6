/*
 * Reads slot 50 of settingsArray as a toggle, enabled when its value is positive.
 */
using UnityEngine;

internal static class SoundSettings {

	internal static bool playSoundInBackground {
		get {
			return SettingsUI.settingsArray[50].value > 0f;
		}
	}
}
