using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Xunit;
using S = SettingsUI.SettingType;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	public class SettingsTests
	{
		static SettingsUI.SettingItem Item(S type) => SettingsUI.settingsArray[(int)type];

		static SettingsUI NewSettingsUI() => ProfileKit.Spawn<SettingsUI>("SettingsUI", ui => ui.audioMixer = new AudioMixer());

		// The main menu's settings screen as the host builds it, opened at a page as its menu entry opens it.
		static SettingsUI OpenPage(MainMenuUI menu, MenuType page)
		{
			menu.OnClick((int)MenuType.Settings);
			menu.OnClick((int)page);
			return MonoBehaviourSingleton<SettingsUI>.instance;
		}
		static GameObject Row(S type) => Item(type).gameObject;

		[Fact]
		public void ChangedSettingsAreSavedAndLoadedBackByTheNextStart()
		{
			string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "settings-restart-" + System.Guid.NewGuid().ToString("N"));
			var menu = ProfileKit.StartMainMenu(data);
			var ui = OpenPage(menu, MenuType.Sound);
			ui.ResetToDefaults(false, false); // as a new process has them (the settings live in static memory)
			Row(S.MasterVolume).GetComponentInChildren<Slider>().value = 0.4f;
			ui.settingsPanel.acceptButton.onClick.Invoke();
			ui = OpenPage(menu, MenuType.Graphics);
			Row(S.OverallQuality).transform.Find("Left").GetComponent<Button>().onClick.Invoke();
			Assert.Equal(1, GraphicsSettings.shadowDetail);
			ui.settingsPanel.acceptButton.onClick.Invoke();
			// A change left with Back is put back as it was.
			ui = OpenPage(menu, MenuType.Sound);
			Row(S.MusicVolume).GetComponentInChildren<Slider>().value = 0.1f;
			ui.settingsPanel.backButton.onClick.Invoke();
			Assert.Equal(1f, Item(S.MusicVolume).value);
			Assert.True(File.Exists(System.IO.Path.Combine(data, "PlayerPrefs.txt")));

			// The next start: the values in memory begin at their defaults, the accepted ones are read from the file.
			ui.ResetToDefaults(false, false);
			menu = ProfileKit.StartMainMenu(data);
			OpenPage(menu, MenuType.Sound);
			Assert.Equal(0.4f, Row(S.MasterVolume).GetComponentInChildren<Slider>().value, 3);
			ui = OpenPage(menu, MenuType.Graphics);
			Assert.Equal("MEDIUM", Row(S.OverallQuality).transform.Find("Text").GetComponent<Text>().text);
			Assert.Equal(GraphicsSettings.OverallQualityLevel.Medium, GraphicsSettings.overallQualityLevel);
			Assert.True(Item(S.ShadowDetail).isGreyedOut);
			ui.ResetToDefaults(false, false);
			Engine.Reset();
		}

		[Fact]
		public void OverallQualityLocksTheDetailsAndCustomUnlocksThem()
		{
			ProfileKit.FreshWorld();
			var ui = NewSettingsUI();
			ui.ResetToDefaults(false, false);

			ui.OnValueChanged(S.OverallQuality, (float)GraphicsSettings.OverallQualityLevel.Medium);
			Assert.Equal(1, GraphicsSettings.shadowDetail);
			Assert.True(GraphicsSettings.bloomEnabled);
			Assert.False(GraphicsSettings.antialiasingEnabled);
			Assert.True(Item(S.WaterDetail).isGreyedOut);

			ui.OnValueChanged(S.OverallQuality, (float)GraphicsSettings.OverallQualityLevel.Custom);
			Assert.False(Item(S.WaterDetail).isGreyedOut);
			Assert.Equal(1, GraphicsSettings.waterDetail);

			// Low textures drop the top mip level; High keeps full resolution.
			ui.OnValueChanged(S.TextureQuality, 0f);
			Assert.Equal(1, QualitySettings.masterTextureLimit);
			ui.OnValueChanged(S.TextureQuality, 1f);
			Assert.Equal(0, QualitySettings.masterTextureLimit);
		}

		[Fact]
		public void ListValuesRoundToAnOptionAndFallBackToTheFirst()
		{
			ProfileKit.FreshWorld();
			NewSettingsUI();
			var res = Item(S.Resolution2);
			string[] list = res.list;

			res.SetFloatValue(2.6f);
			Assert.Equal(3f, res.value);
			Assert.Equal(list[3], res.stringValue);
			res.SetFloatValue(99f);
			Assert.Equal(0f, res.value);
			Assert.Equal(list[0], res.stringValue);

			// Matching ignores case and keeps the spelling given.
			res.SetStringValue(list[2].ToLowerInvariant());
			Assert.Equal(2f, res.value);
			Assert.Equal(list[2].ToLowerInvariant(), res.stringValue);
			res.SetStringValue("no such mode");
			Assert.Equal(0f, res.value);
		}

		[Fact]
		public void StoredValuesMapToSensitivityScaleAndVolume()
		{
			ProfileKit.FreshWorld();
			var ui = NewSettingsUI();

			Assert.Equal(2f / 3f, GraphicsSettings.GetResolutionScale(0f), 4);
			Assert.Equal(1f, GraphicsSettings.GetResolutionScale(2f), 4);
			Assert.Equal(5f / 3f, GraphicsSettings.GetResolutionScale(4.7f), 4);
			Assert.Equal(2f, GraphicsSettings.GetResolutionScale(5f), 4);
			Assert.Equal(1f, GraphicsSettings.GetResolutionScale(-1f), 4);
			Assert.Equal(1f, GraphicsSettings.GetResolutionScale(6f), 4);

			ui.OnValueChanged(S.KeyboardPanSensitivity, 0f);
			Assert.Equal(0.2f, ControlSettings.keyboardPanSensitivity, 4);
			ui.OnValueChanged(S.KeyboardPanSensitivity, 1f);
			Assert.Equal(1.8f, ControlSettings.keyboardPanSensitivity, 4);

			// 0.5 is about -6.02 dB below the mixer's start; 0 is clamped to -80 dB.
			ui.OnValueChanged(S.MasterVolume, 1f);
			ui.audioMixer.GetFloat("MasterVolume", out float start);
			ui.OnValueChanged(S.MasterVolume, 0.5f);
			ui.audioMixer.GetFloat("MasterVolume", out float half);
			Assert.Equal(-6.02f, half - start, 2);
			ui.OnValueChanged(S.MasterVolume, 0f);
			ui.audioMixer.GetFloat("MasterVolume", out float off);
			Assert.Equal(-80f, off, 3);
		}

		[Fact]
		public void MenuVoiceNeverStaysNativeAndInGameVoicesFollowIt()
		{
			ProfileKit.FreshWorld();
			var ui = NewSettingsUI();
			var menu = Item(S.MenuVoiceLanguage);
			Assert.Equal(new[] { "Native", "SameAsText", "English", "German" }, menu.list);

			// Wrapping forward from the last option to Native lands on SameAsText; stepping back onto
			// Native lands on the last language.
			menu.SetFloatValue(3f);
			ui.OnValueChanged(S.MenuVoiceLanguage, 0f);
			Assert.Equal(1f, menu.value);
			ui.OnValueChanged(S.MenuVoiceLanguage, 0f);
			Assert.Equal(3f, menu.value);

			// An in-game voice that matched the menu voice drops to Native on a step; one that did
			// not match is synced to the menu voice.
			ui.OnValueChanged(S.MenuVoiceLanguage, 2f);
			var ally = Item(S.AllyVoiceLanguage);
			ally.SetFloatValue(2f);
			ui.OnValueChanged(S.AllyVoiceLanguage, 3f);
			Assert.Equal(0f, ally.value);
			ui.OnValueChanged(S.AllyVoiceLanguage, 1f);
			Assert.Equal(2f, ally.value);
			Assert.Equal(LocalizationConfig.instance.GetVoiceGlobalIndex("English"), LanguageSettings.allyVoiceType);
			ui.OnValueChanged(S.AllyVoiceLanguage, 0f);
			Assert.Equal(-1, LanguageSettings.allyVoiceType);
		}

		[Fact]
		public void LocalizationConfigLooksLanguagesUpIgnoringCase()
		{
			ProfileKit.FreshWorld();
			var cfg = LocalizationConfig.instance;
			Assert.Equal(2, cfg.GetLanguageGlobalIndex("russian"));
			Assert.Equal(cfg.uiLanguages.Length, cfg.GetLanguageGlobalIndexEx("Chinese"));
			Assert.Equal(1, cfg.GetLanguageGlobalIndexEx("German"));
			Assert.Equal(-1, cfg.GetAvailableUILanguageIndex("Klingon"));
			Assert.Equal("German", cfg.GetCampaignLanguage(Campaign.German));
			Assert.Equal("English", cfg.GetCampaignLanguage((Campaign)99));
			Assert.Equal(AssetBundleManager.FontsAssetBundleVariant.Cyrillic, AssetBundleManager.GetFontAssetVariantForLanguage("Russian"));
			Assert.Equal(AssetBundleManager.FontsAssetBundleVariant.Latin, AssetBundleManager.GetFontAssetVariantForLanguage(null));
		}
	}
}
