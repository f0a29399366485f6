/// <summary>
/// Presents gameplay and HUD preferences as read-only properties over settingsArray slots 0 to 18,
/// evaluated fresh on every get. Most slots are toggles that count as on when their float value is
/// above zero. Slots 15 and 18 are cast to the two mode enums, so each enum's integer values define
/// how the stored number is read.
/// </summary>
internal static class GameplaySettings {

	/// <summary>
	/// Read from slot 15 by truncating the float, so a stored 2.0 gives On but 1.9 gives
	/// OnlySingleUnit.
	/// </summary>
	internal enum UnitRangeFeedbackMode : int {

		Off = 0,

		OnlySingleUnit = 1,

		On = 2
	}

	/// <summary>
	/// Read from slot 18; a stored value outside 0 to 3 still casts and yields an unnamed enum
	/// value instead of an error.
	/// </summary>
	internal enum ColorBlindMode : int {

		Off = 0,

		Protanopia = 1,

		Deuteranopia = 2,

		Tritanopia = 3
	}

	internal static bool tutorialHintsEnabled {
		get {
			// Toggle slots use a greater-than-zero test, so 0 or a negative value means disabled
			// and any positive value, however small, means enabled.
			return SettingsUI.settingsArray[0].value > 0f;
		}
	}

	internal static bool projectileTrailsEnabled {
		get {
			return SettingsUI.settingsArray[1].value > 0f;
		}
	}

	internal static bool objectiveMarkersEnabled {
		get {
			return SettingsUI.settingsArray[2].value > 0f;
		}
	}

	internal static bool objectiveMarkersOnMinimapEnabled {
		get {
			return SettingsUI.settingsArray[3].value > 0f;
		}
	}

	internal static bool unitOutlinesEnabled {
		get {
			return SettingsUI.settingsArray[4].value > 0f;
		}
	}

	internal static bool unitSilhouettesEnabled {
		get {
			return SettingsUI.settingsArray[5].value > 0f;
		}
	}

	internal static bool healthBarsEnabled {
		get {
			return SettingsUI.settingsArray[6].value > 0f;
		}
	}

	internal static bool badgePopupsEnabled {
		get {
			return SettingsUI.settingsArray[7].value > 0f;
		}
	}

	internal static bool starBarEnabled {
		get {
			return SettingsUI.settingsArray[8].value > 0f;
		}
	}

	internal static bool missionChattersEnabled {
		get {
			return SettingsUI.settingsArray[9].value > 0f;
		}
	}

	internal static bool hearingFeedbacksEnabled {
		get {
			return SettingsUI.settingsArray[10].value > 0f;
		}
	}

	internal static bool objectivesPanelEnabled {
		get {
			return SettingsUI.settingsArray[11].value > 0f;
		}
	}

	internal static bool minimapNotificationsEnabled {
		get {
			return SettingsUI.settingsArray[12].value > 0f;
		}
	}

	internal static bool unitStatusIconsEnabled {
		get {
			return SettingsUI.settingsArray[13].value > 0f;
		}
	}

	internal static bool helpCallingFlaresEnabled {
		get {
			return SettingsUI.settingsArray[14].value > 0f;
		}
	}

	internal static UnitRangeFeedbackMode unitRangeFeedbackMode {
		get {
			return (UnitRangeFeedbackMode)SettingsUI.settingsArray[15].value;
		}
	}

	internal static bool pauseOnFocusLostEnabled {
		get {
			return SettingsUI.settingsArray[16].value > 0f;
		}
	}

	internal static bool resumeOnFocusGainedEnabled {
		get {
			return SettingsUI.settingsArray[17].value > 0f;
		}
	}

	internal static ColorBlindMode colorBlindMode {
		get {
			return (ColorBlindMode) SettingsUI.settingsArray[18].value;
		}
	}
}
