/*
 * Resolves the languages for text, menu narration, mission chatter and unit voices from
 * settingsArray slots 40 to 44. Text either follows the platform language, falling back to the
 * first available UI language, or uses the slot's stored string. A Native narrator choice resolves
 * by the local player's country in multiplayer and by the current campaign otherwise. In some of
 * these cases the in-game narrator defers to the menu narrator. Unit voices become a global voice
 * index, with -1 for Native.
 */
using UnityEngine;

internal static class LanguageSettings {

	internal enum TextLanguageType : int {

		SystemDefault = 0,

		Forced
	}

	internal static TextLanguageType textLanguageType {
		get {
			// Any positive slot value means Forced, so only 0 or a negative value follows the
			// system language.
			return (TextLanguageType)(SettingsUI.settingsArray[40].value > 0f ? 1 : 0);
		}
	}

	/// <summary>
	/// No branch compares against COUNT, so any rounded value other than 0 or 1 falls through to
	/// the slot's string value.
	/// </summary>
	internal enum VoiceOverType {

		Native = 0,

		SameAsText,

		COUNT
	}

	private static string GetTextLanguage(TextLanguageType type) {
		if (type == TextLanguageType.SystemDefault) {
			string language = Platform.GetLanguage();
			int index = LocalizationConfig.instance.GetAvailableUILanguageIndex(language);
			if (index < 0)
			{
				return LocalizationConfig.instance.availableUILanguages[0]; // Unsupported language, fall back to the first available one
			}
			return LocalizationConfig.instance.availableUILanguages[index];
		}
		// Forced mode drops the last "Translated".Length characters of the stored string, so
		// "GermanTranslated" becomes "German".
		string l = SettingsUI.settingsArray[40].stringValue;
		l = l.Substring(0, l.Length - "Translated".Length); 
		return l;
	}

	internal static string textLanguage {
		get {
			return GetTextLanguage(textLanguageType);
		}
	}

	private static string GetNarratorVoiceLanguageMenu() {
		SettingsUI.SettingItem dropdownSetting = SettingsUI.settingsArray[41];
		// Uses rounding rather than a truncating cast, so a stored 0.6 counts as SameAsText.
		int settingEnum = (int)Mathf.RoundToInt(dropdownSetting.value);
		if (settingEnum == (int)VoiceOverType.SameAsText) {
			return textLanguage;
		} else if (settingEnum == (int)VoiceOverType.Native) {
			if (Multiplayer.instance.IsMultiplayerGame) {
				Country localPlayerCountry = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().country;
				// A Finnish player gets the text language instead of a lookup in
				// voiceNativeLanguages indexed by country.
				if (localPlayerCountry == Country.Finland) {
					return textLanguage; // Same as text
				} else {
					return VoiceLibrary.instance.voiceNativeLanguages[(int)localPlayerCountry].ToString();
				}
			} else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.FinlandFinn) {
				return textLanguage; // Same as text
			} else {
				return LocalizationConfig.instance.GetCampaignLanguage(MetaGameSingleton<MetaGame>.instance.currentCampagin);
			}
		}
		return dropdownSetting.stringValue;
	}

	private static string GetNarratorVoiceLanguageGame() {
		SettingsUI.SettingItem dropdownSetting = SettingsUI.settingsArray[42];
		int settingEnum = (int)Mathf.RoundToInt(dropdownSetting.value);
		if (settingEnum == (int)VoiceOverType.SameAsText) {
			return textLanguage;
		} else if (settingEnum == (int)VoiceOverType.Native) {
			if (Multiplayer.instance.IsMultiplayerGame) {
				Country localPlayerCountry = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().country;
				if (localPlayerCountry == Country.Finland) {
					// Unlike the menu narrator, this falls back to the menu narrator's setting,
					// which may itself resolve through its own Native rules.
					return GetNarratorVoiceLanguageMenu(); // Default to what is set in the menu
				} else {
					return VoiceLibrary.instance.voiceNativeLanguages[(int)localPlayerCountry].ToString();
				}
			} else if (MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.FinlandFinn || MetaGameSingleton<MetaGame>.instance.currentCampagin == Campaign.PacificJapan) {
				return GetNarratorVoiceLanguageMenu(); // Default to what is set in the menu
			} else {
				return LocalizationConfig.instance.GetCampaignLanguage(MetaGameSingleton<MetaGame>.instance.currentCampagin);
			}
		}
		return dropdownSetting.stringValue;
	}

	internal static string menuVoiceLanguage {
		get {
			return GetNarratorVoiceLanguageMenu();
		}
	}
	internal static string missionChatterVoiceLanguage {
		get {
			return GetNarratorVoiceLanguageGame();
		}
	}

	private static int GetUnitVoiceLanguage(SettingsUI.SettingItem settingsSource) {
		int settingEnum = (int)Mathf.RoundToInt(settingsSource.value);
		if (settingEnum == (int)VoiceOverType.Native) {
			// -1 marks Native; every other choice becomes a global voice index looked up by
			// language name.
			return -1;
		} else if (settingEnum == (int)VoiceOverType.SameAsText) {
			return LocalizationConfig.instance.GetVoiceGlobalIndex(textLanguage);
		}
		return LocalizationConfig.instance.GetVoiceGlobalIndex(settingsSource.stringValue);
	}

	internal static int allyVoiceType {
		get {
			return GetUnitVoiceLanguage(SettingsUI.settingsArray[43]);
		}
	}

	internal static int enemyVoiceType {
		get {
			return GetUnitVoiceLanguage(SettingsUI.settingsArray[44]);
		}
	}
}
