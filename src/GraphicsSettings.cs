/*
 * Turns the graphics slots of settingsArray into typed values: toggles, integer detail levels,
 * enum modes and a render scale. The monitor and resolution picks are clamped into the range the
 * current hardware offers. Slot 26 goes through a lookup table instead of being read directly. The
 * resolution is taken from the SettingsUI singleton's supportedResolutions list.
 */
using UnityEngine;

internal static class GraphicsSettings {

	internal enum WindowMode : int {

		Fullscreen = 0,

		Windowed = 1
	}

	internal enum OverallQualityLevel : int {

		Low = 0,

		Medium = 1,

		High = 2,

		Custom = 3
	}

	internal enum DetailLevel : int {

		Low = 0,

		Medium = 1,

		High = 2
	}

	/// <summary>
	/// Truncates the value to an int and maps it to a multiplier: 0 gives 2/3, 1 gives 5/6, 3 gives
	/// 4/3, 4 gives 5/3 and 5 gives 2. A 2 or any other integer gives 1, so 2.7 truncates to 2 and
	/// yields 1.
	/// </summary>
	internal static float GetResolutionScale(float v) {
		switch ((int)v) {
		case 0:
			return 2f / 3f;
		case 1:
			return 5f / 6f;
		case 3:
			return 4f / 3f;
		case 4:
			return 5f / 3f;
		case 5:
			return 2f;

		default:
			return 1f;
		}
	}

	internal static int monitor {
		get {
			// The clamp keeps the index inside Display.displays, so a saved 3 on a two-monitor
			// machine yields 1.
			return (int)Mathf.Clamp(SettingsUI.settingsArray[24].value, 0f, (float)(Display.displays.Length - 1));
		}
	}

	internal static Resolution resolution {
		get {
			// Clamped against the singleton's supportedResolutions, so an index past the end picks
			// the last entry and a negative one picks the first.
			return MonoBehaviourSingleton<SettingsUI>.instance.supportedResolutions[(int)Mathf.Clamp(SettingsUI.settingsArray[25].value, 0f, (float)(MonoBehaviourSingleton<SettingsUI>.instance.supportedResolutions.Length - 1))];
		}
	}

	internal static WindowMode windowMode {
		get {
			return (WindowMode)SettingsUI.settingsArray[27].value;
		}
	}

	internal static bool vSyncEnabled {
		get {
			return SettingsUI.settingsArray[28].value > 0f;
		}
	}

	internal static int textureQuality {
		get {
			return (int)SettingsUI.settingsArray[29].value;
		}
	}

	internal static OverallQualityLevel overallQualityLevel {
		get {
			return (OverallQualityLevel)SettingsUI.settingsArray[30].value;
		}
	}

	internal static bool ambientOcclusionEnabled {
		get {
			return SettingsUI.settingsArray[31].value > 0f;
		}
	}

	internal static bool bloomEnabled {
		get {
			return SettingsUI.settingsArray[32].value > 0f;
		}
	}

	internal static bool anisotropicFilteringEnabled {
		get {
			return SettingsUI.settingsArray[33].value > 0f;
		}
	}

	internal static bool antialiasingEnabled {
		get {
			return SettingsUI.settingsArray[34].value > 0f;
		}
	}

	internal static int shadowDetail {
		get {
			return (int)SettingsUI.settingsArray[35].value;
		}
	}

	internal static int waterDetail {
		get {
			return (int)SettingsUI.settingsArray[36].value;
		}
	}

	internal static int vegetationBehaviourDetail {
		get {
			return (int)SettingsUI.settingsArray[37].value;
		}
	}

	internal static int effectLifeTime {
		get {
			return (int)SettingsUI.settingsArray[38].value;
		}
	}

	internal static float renderScale {
		get {
			// Slot 26 holds a table key rather than a scale, so it is always read through
			// GetResolutionScale.
			return GetResolutionScale(SettingsUI.settingsArray[26].value);
		}
	}

	internal static int physicsDetail {
		get {
			return (int)SettingsUI.settingsArray[39].value;
		}
	}
}
