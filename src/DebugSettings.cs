/// <summary>
/// Holds debug and difficulty switches: four values are read from settingsArray slots 62 to 65 on
/// each access, and the other debug modes are fixed as compile-time constants of the enums declared
/// here.
/// </summary>
internal static class DebugSettings {

	internal enum DamageMode : int {

		Normal = 0,

		God = 1,

		NoDmg = 2,

		InstantKillGod = 3
	}

	internal enum SkillMode : int {

		Campaign = 0,

		All = 1,

		None = 2
	}

	internal enum ControllerMode : int {

		Default = 0,

		PS4 = 1,

		XBOX = 2
	}

	internal enum EvasionMode : int {

		None = 0,

		Friends = 1,

		All = 2
	}

	internal static bool isEasyMode {
		get {
			// Any positive stored value means enabled, so zero or a negative value reads as false.
			return SettingsUI.settingsArray[62].value > 0f;
		}
		set {
			// Writes exactly 1 or 0 so the getter's greater-than-zero test returns the same
			// boolean.
			SettingsUI.settingsArray[62].value = (value ? 1 : 0);
		}
	}

	internal static bool noVictoryOrDefeatEnabled {
		get {
			return SettingsUI.settingsArray[63].value > 0f;
		}
	}

	internal static bool lineFormationsEnabled {
		get {
			return SettingsUI.settingsArray[64].value > 0f;
		}
	}

	internal static SimulateColorBlindness.ColorBlindnessType simulateColorBlindnessType {
		get {
			// The float is cast straight to the enum, so a fractional part is truncated toward
			// zero.
			return (SimulateColorBlindness.ColorBlindnessType) (SettingsUI.settingsArray[65].value);
		}
	}

	internal const DamageMode damageModeDebug = DamageMode.Normal;

	internal const bool showLocations = false;

	internal const bool fogOfWarEnabled = true;

	internal const bool unitRangeGUIEnabled = false;

	internal const bool scrollingCombatTextEnabled = false;

	internal const bool aiGroupDebugEnabled = false;

	internal const SkillMode skillModeDebug = SkillMode.Campaign;

	internal const bool freeCameraEnabled = false;

	internal const ControllerMode controlerMode = ControllerMode.Default;

	internal const EvasionMode evasionModeDebug = EvasionMode.Friends;

	internal const bool freeControlEnabled = false;
}
