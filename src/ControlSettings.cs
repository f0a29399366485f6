/*
 * Exposes camera and keyboard control settings as typed views over fixed slots of
 * SettingsUI.settingsArray, reading the slot on every access so menu changes apply at once.
 */
using UnityEngine;

internal static class ControlSettings {

	internal enum CameraZoomMode : int {

		Basic = 0,

		Extended = 1
	}

	public enum CameraMouseInputMode : int {

		Normal = 0,

		Alternative = 1
	}

	internal static float mousePanSensitivity
	{
		get
		{
			// Linear map of the stored value: 0 gives 0.2, 0.5 gives 0.5 * 1.6 + 0.2 = 1.0, and 1
			// gives 1.8.
			return SettingsUI.settingsArray[19].value * 1.6f + 0.2f;
		}
	}

	internal static float keyboardPanSensitivity
	{
		get
		{
			return SettingsUI.settingsArray[20].value * 1.6f + 0.2f;
		}
	}

	internal static KeyboardLayoutScheme keyboardLayoutScheme {
		get {
			return (KeyboardLayoutScheme)SettingsUI.settingsArray[21].value;
		}
		set {
			// The enum's integer is written into the float slot, so the getter's truncating cast
			// reads it back unchanged.
			SettingsUI.settingsArray[21].value = (int)value;
		}
	}

	internal static CameraZoomMode cameraZoomMode {
		get {
			return (CameraZoomMode) SettingsUI.settingsArray[22].value;
		}
	}

	internal static CameraMouseInputMode cameraMouseInputMode {
		get {
			return (CameraMouseInputMode) SettingsUI.settingsArray[23].value;
		}
	}
}
