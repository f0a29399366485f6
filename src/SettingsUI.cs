/*
 * Runs the settings screen and keeps every setting in one static table that maps each SettingType
 * to a SettingItem, which holds the value, the option list, the group and the visibility rules.
 * OnAwake detects monitors, resolutions, languages and video memory and writes them into that
 * table. It then records those values as defaults, loads saved values from PlayerPrefs and pushes
 * the result into Unity screen, quality and shader state. SetActive rebuilds a slider or list-box
 * widget for each item each time the screen opens. OnValueChanged stores a new value and runs the
 * side effect for that setting. Accept saves to PlayerPrefs, while Back reloads them and replays
 * the side effects of the settings that changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using System.Text;

/// <summary>
/// Singleton MonoBehaviour; the settings table and its defaults are static, so they outlive any one
/// instance, while widgets, the mixer reference and panel references belong to the instance.
/// </summary>
public class SettingsUI:MonoBehaviourSingleton<SettingsUI>
{
	/// <summary>
	/// Full menu list for the main menu; its last entry, Debug, is dropped to build
	/// settingsMainMenu, so Debug must stay last for that derivation to hold.
	/// </summary>
	private static MenuType[] settingsMainMenuDevMode = new MenuType[] { MenuType.Game, MenuType.Control, MenuType.ControllerLayout, MenuType.MouseAndKeyboard, MenuType.Graphics, MenuType.Language, MenuType.Sound, MenuType.Debug };
	/// <summary>
	/// Copies every entry of the dev list except the last, giving seven menus: Game, Control,
	/// ControllerLayout, MouseAndKeyboard, Graphics, Language and Sound.
	/// </summary>
	private static MenuType[] settingsMainMenu = settingsMainMenuDevMode.Take(settingsMainMenuDevMode.Length - 1).ToArray();
	private static MenuType[] settingsInGameMenu = new MenuType[] { MenuType.Game, MenuType.Control, MenuType.ControllerLayout, MenuType.MouseAndKeyboard, MenuType.Graphics, MenuType.Sound };
	private static MenuType[] settingsInGameMenuDevMode = new MenuType[] { MenuType.Game, MenuType.Control, MenuType.ControllerLayout, MenuType.MouseAndKeyboard, MenuType.Graphics, MenuType.Sound, MenuType.Debug };

	/// <summary>
	/// Chooses the menu list from the running context: in game when both InGameUI and GameLogic
	/// exist, main menu when MainMenuUI exists, and null when neither holds, so callers must handle
	/// null.
	/// </summary>
	internal static MenuType[] settingMenuTypes 
	{ 
		get 
		{
			if (MetaGameSingleton<InGameUI>.instance && MonoBehaviourSingleton<GameLogic>.instance)
			{
				return settingsInGameMenu;
			}
			else if (MonoBehaviourSingleton<MainMenuUI>.instance)
			{
				return settingsMainMenu;
			}

			return null;
		} 
	}

	/// <summary>
	/// Option labels shared by many list settings; an item's stored value is an index into these
	/// arrays, so Off is 0 and On is 1.
	/// </summary>
	private static class OptionTexts 
	{
		public static readonly string[] offOn = new string[] { "Off", "On" };
		public static readonly string[] lowHigh = new string[] { "Low", "High" };
		public static readonly string[] lowMediumHigh = new string[] { "Low", "Medium", "High" };
	}

	/// <summary>
	/// Keys for every setting. The integer value indexes settingsArray, the name is the PlayerPrefs
	/// key and the localization key for the label, so reordering or renaming changes saved data and
	/// lookups. Every member needs an entry in the settings table, or the static constructor
	/// throws.
	/// </summary>
	internal enum SettingType
	{
		// Gameplay
		TutorialHints,
		ProjectileTrails,
		ObjectiveMarkers,
		ObjectiveMarkersOnMinimap,
		UnitOutlines,
		UnitSilhouettes,
		HealthBars,
		BadgePopups,
		StarBar,
		MissionChatters,
		HearingFeedbacks,
		ObjectivesPanel,
		MinimapNotifications,
		UnitStatusIcons,
		HelpCallingFlares,
		UnitRangeFeedbacks,
		PauseOnFocusLost,
		ResumeOnFocusGained,
		ColorblindMode,

        // Control
        MousePanSensitivity,
		KeyboardPanSensitivity,
		KeyboardLayoutScheme,
		CameraZoomMode,
		CameraMouseInputMode,

		// Graphics
		Monitor,
		Resolution2,
		RenderScale,
		WindowMode,
		VSync,
		TextureQuality,
		OverallQuality,
		AmbientOcclusion,
		Bloom,
		AnisotropicFiltering,
		Antialiasing,
		ShadowDetail,
		WaterDetail,
		VegetationBehaviourDetail,
		EffectLifeTime,
		PhysicsDetail,

		// Language
		TextLanguage,
		MenuVoiceLanguage,
		MissionChatterVoiceLanguage,
		AllyVoiceLanguage,
		EnemyVoiceLanguage,

		// Sound
		MasterVolume,
		VoiceOverVolume,
		SFXVolume,
		MusicVolume,
		UIVolume,
		PlaySoundInBackground,

		// Debug
		FreeControl,
		DamageMode,
		Locations,
		DebugMaps,
		UnitRangeGUI,
		FogOfWar,
		Player,
		ScrollingCombatText,
		AIGroupFeedback,
		SkillMode,
		FreeCamera,
		EasyMode,
		NoVictoryOrDefeat,
		LineFormationsEnabled,
		SimulateColorBlindness,
		ControllerMode,
		EvasionMode
	}

	/// <summary>
	/// Tab a setting belongs to; its integer value indexes the per-group row counters in
	/// CreateButtons, and its name plus "Settings" is the localization key for the panel title.
	/// </summary>
	internal enum SubGroup
	{
		Gameplay,
		Control,
		Graphics,
		Language,
		Sound,
		Debug
	}

	/// <summary>
	/// Picks which prefab CreateButton instantiates and which widget component Init looks up.
	/// </summary>
	internal enum ControlType
	{
		Slider,
		ListBox
	}

	/// <summary>
	/// Where a setting shows: Both in either menu, MainMenu or InGame in only that one, and None
	/// never. OnValueChanged also skips side effects for a setting that belongs to the other
	/// context.
	/// </summary>
	internal enum VisibilityType
	{
		Both,
		MainMenu,
		InGame,
		None
	}

	/// <summary>
	/// Bit flags, so All equals 7, which is PC (1) | PS4 (2) | XboxOne (4); isVisible only tests
	/// the PC bit.
	/// </summary>
	[Flags]
	internal enum PlatformType { PC = 1, PS4 = 2, XboxOne = 4, All = 7 };

	/// <summary>
	/// One setting: its stored value, the options shown by a list box, UI placement rules and the
	/// live widget. The same instances stay in the static table across screen openings, and only
	/// gameObject, slider and listBox are replaced when widgets are rebuilt.
	/// </summary>
	internal class SettingItem
	{

		internal enum Type
		{
			Float,
			String,
		}

		/// <summary>
		/// Value state kept in one struct, so SaveToBytes and InitDefaultSettings can copy it
		/// whole; the value, stringValue and valueType properties read and write through it.
		/// </summary>
		internal SettingValue data;
		internal SubGroup group;
		internal ControlType type;
		internal VisibilityType visibilityType;
		internal PlatformType platformType;
		/// <summary>
		/// Temporary settings are never loaded from or saved to PlayerPrefs or bytes; LoadTemporary
		/// reads them from live game state instead.
		/// </summary>
		internal bool temporary;
		internal GameObject gameObject;
		/// <summary>
		/// Option keys for list boxes, and for String items the set of strings a value must match.
		/// Sliders built with the list-less constructor keep null here.
		/// </summary>
		internal string[] list;
		internal SliderUI slider;
		internal ListBoxUI listBox;
		/// <summary>
		/// When false, the entries are shown upper-cased as they are, without going through
		/// Localization.
		/// </summary>
		internal bool localizeList;
		bool _isGreyedOut;

		/// <summary>
		/// Float item with options: value is the starting index, for example 1.0 selects "On" from
		/// offOn.
		/// </summary>
		internal SettingItem(SubGroup group, ControlType type, string[] list, float value = 0.0f, VisibilityType visibilityType = VisibilityType.Both, PlatformType platformType = PlatformType.All, bool temporary = false, bool localizeList = true)
		{
			this.valueType = SettingItem.Type.Float;
			this.group = group;
			this.type = type;
			this.list = list;
			this.value = value;
			this.visibilityType = visibilityType;
			this.platformType = platformType;
			this.temporary = temporary;
			this.localizeList = localizeList;
		}

		/// <summary>
		/// Slider item with no list; value is the raw starting position, and GetMaxSelectableFloat
		/// treats its range as ending at 1.
		/// </summary>
		internal SettingItem(SubGroup group, ControlType type, float value = 0.0f, VisibilityType visibilityType = VisibilityType.Both, PlatformType platformType = PlatformType.All, bool temporary = false, bool localizeList = true)
		{
			this.valueType = SettingItem.Type.Float;
			this.group = group;
			this.type = type;
			this.value = value;
			this.visibilityType = visibilityType;
			this.platformType = platformType;
			this.temporary = temporary;
			this.localizeList = localizeList;
		}

		/// <summary>
		/// String item: the starting string is matched against the list, and its index is stored as
		/// the float value, so list must be assigned before ApplyStringValue runs.
		/// </summary>
		internal SettingItem(SubGroup group, ControlType type, string[] list, string value, VisibilityType visibilityType = VisibilityType.Both, PlatformType platformType = PlatformType.All, bool temporary = false, bool localizeList = true)
		{
			this.valueType = SettingItem.Type.String;
			this.group = group;
			this.type = type;
			this.list = list;
			ApplyStringValue(value);
			this.visibilityType = visibilityType;
			this.platformType = platformType;
			this.temporary = temporary;
			this.localizeList = localizeList;
		}

		internal SettingItem.Type valueType
		{
			get { return data.type; }
			set { data.type = value; }
		}

		internal float value
		{
			get { return data.floatValue; }
			set { data.floatValue = value; }
		}

		internal string stringValue
		{
			get { return data.stringValue; }
			set { data.stringValue = value; }
		}

		/// <summary>
		/// The flag is kept even when no widget exists yet, and CreateButton reads it when it
		/// builds a new widget, so greying survives a rebuild.
		/// </summary>
		internal bool isGreyedOut
		{
			get
			{
				return _isGreyedOut;
			}
			set
			{
				if (slider)
				{
					slider.SetGreyedOut(value);
				}

				if (listBox)
				{
					listBox.SetGreyedOut(value);
				}

				_isGreyedOut = value;
			}
		}

		/// <summary>
		/// For Float items the value is stored unchanged, with no clamping. For String items it is
		/// rounded to an index: with list {"A","B","C"}, 1.6 becomes index 2 and "C", while 5 or -1
		/// fall back to index 0 and "A", or to an empty string if the list is empty.
		/// </summary>
		internal void ApplyFloatValue(float value)
		{
			this.value = value;

			if (valueType == SettingItem.Type.String)
			{
				int index = Mathf.RoundToInt(value);
				if(index >= 0 && index < list.Length)
				{
					this.value = index;
					this.stringValue = list[index];
				}
				else
				{
					this.value = 0.0f;
					this.stringValue = list.Length > 0 ? list[0] : string.Empty;
				}
			}
		}

		/// <summary>
		/// Matches case-insensitively and stores the caller's string, not the list entry: "a"
		/// against {"A","B"} gives index 0 and stringValue "a". A string that is not found resets
		/// the item to index 0.
		/// </summary>
		internal void ApplyStringValue(string stringValue)
		{
			for(int i = 0, size = list.Length; i < size; ++i)
			{
				if (list[i].Equals(stringValue, StringComparison.OrdinalIgnoreCase))
				{
					this.value = i;
					this.stringValue = stringValue;
					return;
				}
			}

			this.value = 0.0f;
			this.stringValue = list.Length > 0 ? list[0] : string.Empty;
		}

		/// <summary>
		/// Set and push to the widget only; no game side effect runs here, which is why
		/// SetSettingFloatValue and Back call OnValueChanged separately.
		/// </summary>
		internal void SetFloatValue(float value)
		{
			ApplyFloatValue(value);
			RefreshUI();
		}

		internal void SetStringValue(string value)
		{
			ApplyStringValue(value);
			RefreshUI();
		}

		/// <summary>
		/// Highest index a list can select, for example 3 for a four-entry list; items with no list
		/// return 1, the top of a slider.
		/// </summary>
		internal float GetMaxSelectableFloat()
		{
			return list == null ? 1.0f : (float)(list.Length - 1);
		}

		/// <summary>
		/// Only one of slider and listBox is set by Init, so at most one widget is updated; before
		/// widgets exist this does nothing.
		/// </summary>
		internal void RefreshUI()
		{
			if (slider)
			{
				slider.SetValue(value);
			}
			else if (listBox)
			{
				listBox.SetValue(value);
			}
		}

		/// <summary>
		/// Visible when not None and when a main menu is present for a non-InGame setting, or an
		/// in-game menu is present for a non-MainMenu setting. Example: EasyMode, marked Both,
		/// shows in either menu, and KeyboardLayoutScheme, marked None, never shows.
		/// </summary>
		internal bool isVisible
		{
			get
			{
				bool isVisibleCurrently = visibilityType != VisibilityType.None
					&& ((MonoBehaviourSingleton<MainMenuUI>.instance && visibilityType != VisibilityType.InGame)
						|| (MonoBehaviourSingleton<InGameMenuUI>.instance && visibilityType != VisibilityType.MainMenu));

				// Items whose platform flags lack PC, which only happens if a value other than PC
				// or All is passed, stay hidden.
				isVisibleCurrently = isVisibleCurrently && Utils.HasFlag(platformType, PlatformType.PC);

				return isVisibleCurrently;
			}
		}

		/// <summary>
		/// Binds the item to the widget just created on gameObject, which must already be set, and
		/// tells the widget its key. List boxes are given upper-cased raw option text here;
		/// UpdateText later swaps in localized text by index.
		/// </summary>
		internal void Init(SettingType settingType)
		{
			if (this.type == ControlType.ListBox)
			{
				this.listBox = this.gameObject.GetComponent<ListBoxUI>();
				this.listBox.settingType = settingType;

				for (int i = 0, size = this.list.Length; i < size; ++i)
				{
					string str = this.list[i].ToUpper();
					this.listBox.options.Add(str);
				}

				this.listBox.UpdateValue();
			}
			else
			{
				this.slider = this.gameObject.GetComponent<SliderUI>();
				this.slider.settingType = settingType;
			}
		}

		/// <summary>
		/// Writes the localized, upper-cased setting name into the widget's "Name" child. For list
		/// boxes it overwrites options by index, so options must already hold list.Length entries
		/// from Init or UpdateOptionTexts.
		/// </summary>
		internal void UpdateText(SettingType key)
		{
			string name = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(key.ToString()).ToUpper();

			if (type == ControlType.ListBox)
			{
				listBox.transform.Find("Name").gameObject.GetComponent<Text>().text = name;

				for (int i = 0, size = list.Length; i < size; ++i)
				{
					// Reads the flag from the table entry for key, which is this same item when
					// called from UpdateLanguage.
					if (SettingsUI.settings[key].localizeList)
					{
						listBox.options[i] = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(list[i]).ToUpper();
					}
					else
					{
						listBox.options[i] = list[i].ToUpper();
					}

				}

				listBox.UpdateValue();
			}
			else
			{
				slider.transform.Find("Name").gameObject.GetComponent<Text>().text = name;
			}
		}

		/// <summary>
		/// Rebuilds the option list from scratch, so it also works after list has changed length,
		/// as RenderScale does after a resolution change. It returns early before widgets are
		/// created.
		/// </summary>
		internal void UpdateOptionTexts()
		{
			if (type != ControlType.ListBox || !listBox)
			{
				return;
			}

			listBox.options = new List<string>(list);
			for (int i = 0, size = list.Length; i < size; ++i)
			{
				if (localizeList)
				{
					listBox.options[i] = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(list[i]).ToUpper();
				}
				else
				{
					listBox.options[i] = list[i].ToUpper();
				}
			}

			listBox.UpdateValue();
		}

		/// <summary>
		/// Replaces list with a new array of old entries followed by items; {"Native","SameAsText"}
		/// plus {"English"} gives three entries.
		/// </summary>
		internal void AppendItems(string[] items)
		{
			string[] newList = list;
			list = new string[newList.Length + items.Length];
			newList.CopyTo(list, 0);
			items.CopyTo(list, newList.Length);
		}
	}

	/// <summary>
	/// Inspector-wired panel references. Each group object is expected to have a "Scrollbar" child
	/// and a "Panel/Grid" child, which SetActive, InitNextFrame and CreateButton look up by name.
	/// </summary>
	[Serializable]
	public struct SettingsPanel
	{
		public GameObject panel;
		public Button backButton;
		public Button acceptButton;
		public Button backControllerButton;
		public Button acceptControllerButton;
		public GameObject gameplay;
		public GameObject control;
		public GameObject graphics;
		public GameObject language;
		public GameObject sound;
		public GameObject debug;
		public Text title;
		public Text settingName;
		public Text settingDescription;
	}

	/// <summary>
	/// Serializable value of one setting. String items also keep their list index in floatValue,
	/// which lets ResetToDefaults restore them from the float alone.
	/// </summary>
	internal struct SettingValue
	{
		public SettingItem.Type type;
		public float floatValue;
		public string stringValue;
	}

	public SettingsPanel settingsPanel;
	/// <summary>
	/// Mixer whose exposed parameters MasterVolume, VoiceOverVolume, SFXVolume, MusicVolume and
	/// UIVolume are read in Start and written by SetVolumes.
	/// </summary>
	public AudioMixer audioMixer;
	/// <summary>
	/// Prefab instantiated for Slider items; listBox is the prefab for ListBox items.
	/// </summary>
	public GameObject slider;
	public GameObject checkBox;
	public GameObject listBox;

	/// <summary>
	/// Master table of all settings with their starting values; for list items the float is the
	/// starting index, for example 2.0 selects "High" in lowMediumHigh. The Monitor, Resolution2,
	/// RenderScale and language lists are replaced in OnAwake with detected values.
	/// </summary>
	private static Dictionary<SettingType, SettingItem> settings = new Dictionary<SettingType, SettingItem>()
	{
		// Gameplay
		{ SettingType.TutorialHints, 			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.ProjectileTrails,			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.ObjectiveMarkers,			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.ObjectiveMarkersOnMinimap,new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.UnitOutlines,				new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.UnitSilhouettes,			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.HealthBars,				new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.BadgePopups,				new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.StarBar,          		new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.MissionChatters,   		new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.HearingFeedbacks,			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.ObjectivesPanel,			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.MinimapNotifications,		new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.UnitStatusIcons,			new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.HelpCallingFlares,		new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.UnitRangeFeedbacks,       new SettingItem(SubGroup.Gameplay, ControlType.ListBox, Enum.GetNames(typeof(GameplaySettings.UnitRangeFeedbackMode)), 2.0f) },
		{ SettingType.PauseOnFocusLost,         new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 1.0f, platformType: PlatformType.PC) },
		{ SettingType.ResumeOnFocusGained,      new SettingItem(SubGroup.Gameplay, ControlType.ListBox, OptionTexts.offOn, 0.0f, platformType: PlatformType.PC) },
		{ SettingType.ColorblindMode,	        new SettingItem(SubGroup.Gameplay, ControlType.ListBox, Enum.GetNames(typeof(GameplaySettings.ColorBlindMode))) },

        // Control
        { SettingType.MousePanSensitivity, 		new SettingItem(SubGroup.Control, ControlType.Slider, 0.5f) },
		{ SettingType.KeyboardPanSensitivity,	new SettingItem(SubGroup.Control, ControlType.Slider, 0.5f) },
		{ SettingType.KeyboardLayoutScheme,		new SettingItem(SubGroup.Control, ControlType.ListBox, Enum.GetNames(typeof(KeyboardLayoutScheme)), visibilityType: VisibilityType.None, platformType: PlatformType.PC) },
		{ SettingType.CameraZoomMode,			new SettingItem(SubGroup.Control, ControlType.ListBox, Enum.GetNames(typeof(ControlSettings.CameraZoomMode)), platformType: PlatformType.PC) },
		{ SettingType.CameraMouseInputMode,				new SettingItem(SubGroup.Control, ControlType.ListBox, Enum.GetNames(typeof(ControlSettings.CameraMouseInputMode)), platformType: PlatformType.PC) },

		// Graphics
		{ SettingType.Monitor,                  new SettingItem(SubGroup.Graphics, ControlType.ListBox, new string[] { string.Empty }, localizeList: false) },
		{ SettingType.Resolution2,				new SettingItem(SubGroup.Graphics, ControlType.ListBox, new string[] { string.Empty }, string.Empty, localizeList: false) },
		{ SettingType.RenderScale,				new SettingItem(SubGroup.Graphics, ControlType.ListBox, new string[] { string.Empty }, 0.0f, localizeList: false) },
		{ SettingType.WindowMode,				new SettingItem(SubGroup.Graphics, ControlType.ListBox, Enum.GetNames(typeof(GraphicsSettings.WindowMode))) },
		{ SettingType.VSync, 					new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.TextureQuality,			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowHigh, 1.0f) },
		{ SettingType.OverallQuality,			new SettingItem(SubGroup.Graphics, ControlType.ListBox, Enum.GetNames(typeof(GraphicsSettings.OverallQualityLevel)), 2.0f) },
		{ SettingType.AmbientOcclusion,			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.Bloom,					new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.AnisotropicFiltering,		new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn, 1.0f) },
		{ SettingType.Antialiasing,				new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.offOn) },
		{ SettingType.ShadowDetail,				new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2.0f) },
		{ SettingType.WaterDetail,				new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2.0f) },
		{ SettingType.VegetationBehaviourDetail,new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2.0f) },
		{ SettingType.EffectLifeTime,			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2.0f) },
		{ SettingType.PhysicsDetail,			new SettingItem(SubGroup.Graphics, ControlType.ListBox, OptionTexts.lowMediumHigh, 2.0f) },

		// Language
		{ SettingType.TextLanguage,				    new SettingItem(SubGroup.Language, ControlType.ListBox, new string[] { "SystemDefault" }, "SystemDefault", visibilityType: VisibilityType.MainMenu) },
		{ SettingType.MenuVoiceLanguage,			new SettingItem(SubGroup.Language, ControlType.ListBox, new string[] { "Native", "SameAsText" }, "SameAsText", visibilityType: VisibilityType.MainMenu) },
		{ SettingType.MissionChatterVoiceLanguage,  new SettingItem(SubGroup.Language, ControlType.ListBox, new string[] { "Native", "SameAsText" }, "SameAsText", visibilityType: VisibilityType.MainMenu) },
		{ SettingType.AllyVoiceLanguage,			new SettingItem(SubGroup.Language, ControlType.ListBox, new string[] { "Native", "SameAsText" }, "Native", visibilityType: VisibilityType.MainMenu) },
		{ SettingType.EnemyVoiceLanguage,			new SettingItem(SubGroup.Language, ControlType.ListBox, new string[] { "Native", "SameAsText" }, "Native", visibilityType: VisibilityType.MainMenu) },

		// Sound
		{ SettingType.MasterVolume,				new SettingItem(SubGroup.Sound, ControlType.Slider, 1.0f) },
		{ SettingType.VoiceOverVolume,			new SettingItem(SubGroup.Sound, ControlType.Slider, 1.0f) },
		{ SettingType.SFXVolume,				new SettingItem(SubGroup.Sound, ControlType.Slider, 1.0f) },
		{ SettingType.MusicVolume,				new SettingItem(SubGroup.Sound, ControlType.Slider, 1.0f) },
		{ SettingType.UIVolume,					new SettingItem(SubGroup.Sound, ControlType.Slider, 1.0f) },
		{ SettingType.PlaySoundInBackground,    new SettingItem(SubGroup.Sound, ControlType.ListBox, OptionTexts.offOn, 0.0f, platformType: PlatformType.PC) },

		// Debug
		{ SettingType.FreeControl,				new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.InGame) },
		{ SettingType.DamageMode,				new SettingItem(SubGroup.Debug, ControlType.ListBox, Enum.GetNames(typeof(DebugSettings.DamageMode)), visibilityType: VisibilityType.InGame) },
		{ SettingType.Locations,			    new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.InGame) },
		{ SettingType.DebugMaps,				new SettingItem(SubGroup.Debug, ControlType.ListBox, new string[]{ "Off", "SurfaceMap", "BlockMap", "VisibilityMap" }, temporary: true, visibilityType: VisibilityType.InGame) },
		{ SettingType.UnitRangeGUI,				new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.InGame) },
		{ SettingType.FogOfWar,					new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.InGame, temporary: true) },
		{ SettingType.Player,					new SettingItem(SubGroup.Debug, ControlType.ListBox, new string[] {"Player1", "Player2"}, visibilityType: VisibilityType.InGame, temporary: true) },
		{ SettingType.ScrollingCombatText,		new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.InGame) },
		{ SettingType.AIGroupFeedback,			new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.InGame) },
		{ SettingType.SkillMode,				new SettingItem(SubGroup.Debug, ControlType.ListBox, Enum.GetNames(typeof(DebugSettings.SkillMode)), visibilityType: VisibilityType.InGame) },
		{ SettingType.FreeCamera,				new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.InGame) },
		{ SettingType.EasyMode,					new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.Both, temporary: true) },
		{ SettingType.NoVictoryOrDefeat,		new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, visibilityType: VisibilityType.InGame, temporary: true) },
		{ SettingType.LineFormationsEnabled,	new SettingItem(SubGroup.Debug, ControlType.ListBox, OptionTexts.offOn, 1.0f, visibilityType: VisibilityType.InGame, temporary: true) },
		{ SettingType.SimulateColorBlindness,	new SettingItem(SubGroup.Debug, ControlType.ListBox, new string[] {"Off", "Protanopia", "Deuteranopia", "Tritanopia"}, visibilityType: VisibilityType.InGame, temporary: true) },
		{ SettingType.ControllerMode,			new SettingItem(SubGroup.Debug, ControlType.ListBox, new string[] {"Default", "PS4", "XBOX"}, visibilityType: VisibilityType.InGame) },
		{ SettingType.EvasionMode,		new SettingItem(SubGroup.Debug, ControlType.ListBox, Enum.GetNames(typeof(DebugSettings.EvasionMode)), 1.0f, visibilityType: VisibilityType.InGame) }
	};

	/// <summary>
	/// The same SettingItem objects as the dictionary, indexed by (int)SettingType for direct
	/// lookup.
	/// </summary>
	internal static SettingItem[] settingsArray;

	/// <summary>
	/// Static field initializers run before this body, so settings is filled when it is read. Every
	/// SettingType from 0 to Count-1 must have an entry, or the indexer throws
	/// KeyNotFoundException.
	/// </summary>
	static SettingsUI()
	{
		int settingCount = Enum.GetValues(typeof(SettingType)).Length;
		settingsArray = new SettingItem[settingCount];
		for (int i = 0; i < settingCount; ++i)
		{
			settingsArray[i] = settings[(SettingType)i];
		}
	}

	/// <summary>
	/// Snapshot of values taken once per process after hardware detection and before loading, so a
	/// reset restores detected choices such as resolution and texture quality rather than saved
	/// ones.
	/// </summary>
	private static Dictionary<SettingType, SettingValue> defaultSettings = null;

	internal bool isActive = false;
	internal SubGroup selectedSubGroup = SubGroup.Gameplay;
	internal GameObject currentSelected = null;
	/// <summary>
	/// Screen resolutions of at least 1024x720, whose order matches the Resolution2 option list.
	/// </summary>
	internal Resolution[] supportedResolutions = null;

	/// <summary>
	/// Static, so the mixer's authored volumes are captured only once per process even if this
	/// object is created again after a scene load.
	/// </summary>
	private static bool defaultVolumesInitialized = false;
	/// <summary>
	/// Authored mixer level in decibels, used as the 0 dB point for the master slider; the four
	/// fields after it do the same for their channels.
	/// </summary>
	private static float masterVolumeDef;
	private static float voiceOverVolumeDef;
	private static float sfxVolumeDef;
	private static float musicVolumeDef;
	private static float uiVolumeDef;

	/// <summary>
	/// Scrollbar of the panel that held the first selected widget; ClientUpdate adds mouse wheel
	/// input to it, so SetActive must have set it first.
	/// </summary>
	private Scrollbar selectedScrollbar;
	/// <summary>
	/// True for the frame while TargetDisplayHack has forced a temporary resolution, so a
	/// Resolution2 change in that frame does not call UpdateResolution.
	/// </summary>
	private bool willUpdateResolutionNextFrame = false;

	/// <summary>
	/// Detection fills lists and hardware-based values first, InitDefaultSettings snapshots them,
	/// and Load then overwrites them with saved values. The rest pushes the loaded values into
	/// screen and quality state, because SetFloatValue alone applies no side effects.
	/// </summary>
	protected override void OnAwake()
	{
		DetectMonitors();
		DetectResolutions();
		DetectScaleResolutions(Screen.currentResolution, true);
		DetectVGA();
		ConfigureLanguages();
		InitDefaultSettings();
		Load();

		// The Low, Medium and High presets force and grey out the detail settings through
		// SetSettingFloatValue, so this runs before the shadow switch below reads shadowDetail.
		SetOverallGraphicsSettings(GraphicsSettings.overallQualityLevel);

		UpdateResolution();
		Screen.fullScreen = GraphicsSettings.windowMode == GraphicsSettings.WindowMode.Windowed ? false : true;
		QualitySettings.vSyncCount = GraphicsSettings.vSyncEnabled ? 1 : 0;
		// A textureQuality of 0 (Low) sets masterTextureLimit 1, which drops one mip level so
		// textures load at half size; High uses 0, full size.
		QualitySettings.masterTextureLimit = GraphicsSettings.textureQuality == 0 ? 1 : 0;
		QualitySettings.anisotropicFiltering = GraphicsSettings.anisotropicFilteringEnabled ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable;
		// Index 0 gives medium shadow maps, 1 gives high, and 2 gives high plus the
		// KITE_SOFT_SHADOWS keyword; unlike the OnValueChanged path, this one does not touch the
		// sun light.
		switch (GraphicsSettings.shadowDetail)
		{
			case 0:
				QualitySettings.shadowResolution = ShadowResolution.Medium;
				Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
				break;

			case 1:
				QualitySettings.shadowResolution = ShadowResolution.High;
				Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
				break;

			case 2:
				QualitySettings.shadowResolution = ShadowResolution.High;
				Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", true);
				break;

			case 3:
				QualitySettings.shadowResolution = ShadowResolution.Medium;
				Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
				break;
		}

		Water.SetShaderKeywords();
	}

	/// <summary>
	/// Option strings are display indices, so two displays give {"0","1"}, and the stored value is
	/// the chosen index.
	/// </summary>
	private void DetectMonitors()
	{
		string[] monitors = new string[Display.displays.Length];
		for (int i = 0; i < monitors.Length; ++i)
		{
			monitors[i] = i.ToString();
		}

		settings[SettingType.Monitor].list = monitors;
	}

	/// <summary>
	/// Builds the resolution options and picks a default, then selects it with SetStringValue so
	/// InitDefaultSettings records it as the default.
	/// </summary>
	private void DetectResolutions()
	{
		// At least one resolution must pass this filter, because element 0 is read next without a
		// check.
		supportedResolutions = Screen.resolutions.Where(r => r.width >= 1024 && r.height >= 720).ToArray();

		Resolution defaultResolution = supportedResolutions[0];
		// Walks up the filtered list and keeps the last entry within 1920x1080, stopping at the
		// first that exceeds either bound. For {1024x768, 1600x900, 1920x1080, 2560x1440} the
		// default is 1920x1080.
		foreach (Resolution resolution in supportedResolutions)
		{
			if (resolution.width <= 1920 && resolution.height <= 1080)
			{
				defaultResolution = resolution;
			}
			else
			{
				break;
			}
		}

		string[] resolutions = supportedResolutions.Select(r => r.ToString()).ToArray();
		settings[SettingType.Resolution2].list = resolutions;
		// Stored as the resolution's ToString text; LoadFromPlayerPrefs later matches the saved
		// string against these same strings, and an unmatched one falls back to index 0.
		settings[SettingType.Resolution2].SetStringValue(defaultResolution.ToString());
	}

	/// <summary>
	/// Fills the six RenderScale labels with the percentage and the pixel size it gives at the
	/// passed resolution. A scale of 0.75 at 1920x1080 yields "75% (1440 x 810)". The selected
	/// index only changes when setDefaultValue is true.
	/// </summary>
	private void DetectScaleResolutions(Resolution resolution, bool setDefaultValue)
	{
		string[] resolutions = new string[6];
		for (int i = 0; i < resolutions.Length; ++i)
		{
			float scale = GraphicsSettings.GetResolutionScale(i);
			resolutions[i] = string.Concat(new object[] { Mathf.RoundToInt(scale * 100), "% (", Mathf.RoundToInt(resolution.width * scale), " x ", Mathf.RoundToInt(resolution.height * scale), ")" });
		}

		settings[SettingType.RenderScale].list = resolutions;
		if (setDefaultValue)
		{
			// Index 2 is the default chosen at startup; later calls from UpdateResolution pass
			// false so the user's choice is kept.
			settings[SettingType.RenderScale].SetFloatValue(2.0f);
		}
		// Needed because the list was replaced; the widget's option texts are rebuilt only if the
		// widget exists.
		settings[SettingType.RenderScale].UpdateOptionTexts();
	}

	/// <summary>
	/// graphicsMemorySize is reported in megabytes: 2000 or more selects index 1 (High) texture
	/// quality, and less selects index 0 (Low).
	/// </summary>
	private void DetectVGA()
	{
		settings[SettingType.TextureQuality].SetFloatValue((SystemInfo.graphicsMemorySize >= 2000) ? 1.0f : 0.0f);
	}

	/// <summary>
	/// Rebuilds the language lists from LocalizationConfig each time, starting from the fixed
	/// leading entries, so repeated Awake calls do not grow the lists.
	/// </summary>
	private void ConfigureLanguages()
	{
		LocalizationConfig.instance.LoadConfigurations();

		settings[SettingType.TextLanguage].list = new string[] { "SystemDefault" };
		// With at most one UI language there is nothing to choose, so the text language stays at
		// "SystemDefault" and is greyed out.
		if (LocalizationConfig.instance.availableUILanguages.Length <= 1)
		{
			settings[SettingType.TextLanguage].isGreyedOut = true;
		}
		else
		{
			settings[SettingType.TextLanguage].AppendItems(LocalizationConfig.instance.availableUILanguages);
			// Starts at 1 to leave "SystemDefault" alone. UI languages {"English","French"} become
			// {"SystemDefault","EnglishTranslated","FrenchTranslated"}, and these strings are the
			// localization keys shown in the list box.
			for (int i = 1, size = settings[SettingType.TextLanguage].list.Length; i < size; ++i)
			{
				settings[SettingType.TextLanguage].list[i] += "Translated";
			}
		}

		// Voice lists always begin with Native at index 0 and SameAsText at index 1; detected
		// voice languages follow from index 2, which the voice validation code relies on.
		settings[SettingType.MenuVoiceLanguage].list = new string[] {"Native", "SameAsText"};
		settings[SettingType.MenuVoiceLanguage].AppendItems(LocalizationConfig.instance.availableVoiceLanguages);

		settings[SettingType.MissionChatterVoiceLanguage].list = new string[] {"Native", "SameAsText"};
		settings[SettingType.MissionChatterVoiceLanguage].AppendItems(LocalizationConfig.instance.availableVoiceLanguages);

		settings[SettingType.AllyVoiceLanguage].list = new string[] {"Native", "SameAsText"};
		settings[SettingType.AllyVoiceLanguage].AppendItems(LocalizationConfig.instance.availableVoiceLanguages);

		settings[SettingType.EnemyVoiceLanguage].list = new string[] {"Native", "SameAsText"};
		settings[SettingType.EnemyVoiceLanguage].AppendItems(LocalizationConfig.instance.availableVoiceLanguages);
	}

	/// <summary>
	/// Runs once per process, because the static dictionary is only filled while it is null, and it
	/// must run after the detection steps and before Load.
	/// </summary>
	private void InitDefaultSettings()
	{
		if(defaultSettings != null)
		{
			return;
		}

		defaultSettings = new Dictionary<SettingType, SettingValue>();

		foreach (SettingType type in settings.Keys)
		{
			defaultSettings.Add(type, new SettingValue {
				type = settings[type].valueType,
				floatValue = settings[type].value,
				stringValue = settings[type].stringValue }
			);
		}
	}

	/// <summary>
	/// Writes console presets into the items without calling OnValueChanged, so only stored values
	/// and widgets change until something applies them.
	/// </summary>
	private void SetPS4Settings()
	{
		settings[SettingType.OverallQuality].SetFloatValue(3.0f);
		settings[SettingType.VegetationBehaviourDetail].SetFloatValue((float)GraphicsSettings.DetailLevel.Medium);
		settings[SettingType.ShadowDetail].SetFloatValue((float)GraphicsSettings.DetailLevel.Medium);
		settings[SettingType.WaterDetail].SetFloatValue((float)GraphicsSettings.DetailLevel.Medium);
		settings[SettingType.EffectLifeTime].SetFloatValue((float)GraphicsSettings.DetailLevel.Low);
		settings[SettingType.PhysicsDetail].SetFloatValue((float)GraphicsSettings.DetailLevel.Medium);
		
		SetConsoleSettings();
	}

	/// <summary>
	/// Same preset as the PS4 path: OverallQuality index 3, medium detail settings except Low
	/// effect lifetime, plus the shared console options.
	/// </summary>
	private void SetXboxOneSettings()
	{
		settings[SettingType.OverallQuality].SetFloatValue(3.0f);
		settings[SettingType.VegetationBehaviourDetail].SetFloatValue((float)GraphicsSettings.DetailLevel.Medium);
		settings[SettingType.ShadowDetail].SetFloatValue((float)GraphicsSettings.DetailLevel.Medium);
		settings[SettingType.WaterDetail].SetFloatValue((float)GraphicsSettings.DetailLevel.Medium);
		settings[SettingType.EffectLifeTime].SetFloatValue((float)GraphicsSettings.DetailLevel.Low);
		settings[SettingType.PhysicsDetail].SetFloatValue((float)GraphicsSettings.DetailLevel.Medium);

		SetConsoleSettings();
	}

	/// <summary>
	/// Pauses when focus is lost, does not resume on focus and mutes background sound; like the
	/// presets above, it applies no side effects.
	/// </summary>
	private void SetConsoleSettings()
	{
		settings[SettingType.PauseOnFocusLost].SetFloatValue((float)Utils.OnOff.On);
		settings[SettingType.ResumeOnFocusGained].SetFloatValue((float)Utils.OnOff.Off);
		settings[SettingType.PlaySoundInBackground].SetFloatValue((float)Utils.OnOff.Off);
	}

	/// <summary>
	/// For Low, Medium and High it forces each detail setting to match, runs its side effect and
	/// greys it out. Any other level only un-greys them, leaving their current values in place.
	/// Antialiasing is forced Off in all three presets.
	/// </summary>
	private void SetOverallGraphicsSettings(GraphicsSettings.OverallQualityLevel level)
	{
		if (level == GraphicsSettings.OverallQualityLevel.Low)
		{
			SetSettingFloatValue(SettingType.AmbientOcclusion, (float)Utils.OnOff.Off, greyOut: true);
			SetSettingFloatValue(SettingType.Bloom, (float)Utils.OnOff.Off, greyOut: true);
			SetSettingFloatValue(SettingType.AnisotropicFiltering, (float)Utils.OnOff.Off, greyOut: true);
			SetSettingFloatValue(SettingType.Antialiasing, (float)Utils.OnOff.Off, greyOut: true);
			SetSettingFloatValue(SettingType.ShadowDetail, (float)GraphicsSettings.DetailLevel.Low, greyOut: true);
			SetSettingFloatValue(SettingType.WaterDetail, (float)GraphicsSettings.DetailLevel.Low, greyOut: true);
			SetSettingFloatValue(SettingType.VegetationBehaviourDetail, (float)GraphicsSettings.DetailLevel.Low, greyOut: true);
			SetSettingFloatValue(SettingType.EffectLifeTime, (float)GraphicsSettings.DetailLevel.Low, greyOut: true);
			SetSettingFloatValue(SettingType.PhysicsDetail, (float)GraphicsSettings.DetailLevel.Low, greyOut: true);
		}
		else if (level == GraphicsSettings.OverallQualityLevel.Medium)
		{
			SetSettingFloatValue(SettingType.AmbientOcclusion, (float)Utils.OnOff.On, greyOut: true);
			SetSettingFloatValue(SettingType.Bloom, (float)Utils.OnOff.On, greyOut: true);
			SetSettingFloatValue(SettingType.AnisotropicFiltering, (float)Utils.OnOff.On, greyOut: true);
			SetSettingFloatValue(SettingType.Antialiasing, (float)Utils.OnOff.Off, greyOut: true);
			SetSettingFloatValue(SettingType.ShadowDetail, (float)GraphicsSettings.DetailLevel.Medium, greyOut: true);
			SetSettingFloatValue(SettingType.WaterDetail, (float)GraphicsSettings.DetailLevel.Medium, greyOut: true);
			SetSettingFloatValue(SettingType.VegetationBehaviourDetail, (float)GraphicsSettings.DetailLevel.Medium, greyOut: true);
			SetSettingFloatValue(SettingType.EffectLifeTime, (float)GraphicsSettings.DetailLevel.Medium, greyOut: true);
			SetSettingFloatValue(SettingType.PhysicsDetail, (float)GraphicsSettings.DetailLevel.Medium, greyOut: true);
		}
		else if (level == GraphicsSettings.OverallQualityLevel.High)
		{
			SetSettingFloatValue(SettingType.AmbientOcclusion, (float)Utils.OnOff.On, greyOut: true);
			SetSettingFloatValue(SettingType.Bloom, (float)Utils.OnOff.On, greyOut: true);
			SetSettingFloatValue(SettingType.AnisotropicFiltering, (float)Utils.OnOff.On, greyOut: true);
			SetSettingFloatValue(SettingType.Antialiasing, (float)Utils.OnOff.Off, greyOut: true);
			SetSettingFloatValue(SettingType.ShadowDetail, (float)GraphicsSettings.DetailLevel.High, greyOut: true);
			SetSettingFloatValue(SettingType.WaterDetail, (float)GraphicsSettings.DetailLevel.High, greyOut: true);
			SetSettingFloatValue(SettingType.VegetationBehaviourDetail, (float)GraphicsSettings.DetailLevel.High, greyOut: true);
			SetSettingFloatValue(SettingType.EffectLifeTime, (float)GraphicsSettings.DetailLevel.High, greyOut: true);
			SetSettingFloatValue(SettingType.PhysicsDetail, (float)GraphicsSettings.DetailLevel.High, greyOut: true);
		}
		else
		{
			// Un-greying is needed because SetSettingFloatValue can only set the flag to true.
			settings[SettingType.AmbientOcclusion].isGreyedOut = false;
			settings[SettingType.Bloom].isGreyedOut = false;
			settings[SettingType.AnisotropicFiltering].isGreyedOut = false;
			settings[SettingType.Antialiasing].isGreyedOut = false;
			settings[SettingType.ShadowDetail].isGreyedOut = false;
			settings[SettingType.WaterDetail].isGreyedOut = false;
			settings[SettingType.VegetationBehaviourDetail].isGreyedOut = false;
			settings[SettingType.EffectLifeTime].isGreyedOut = false;
			settings[SettingType.PhysicsDetail].isGreyedOut = false;
		}
	}

	/// <summary>
	/// Stores the value first and then runs OnValueChanged with the same value, so OnValueChanged
	/// sees no change and computes a direction of 0.
	/// </summary>
	private void SetSettingFloatValue(SettingType type, float value, bool greyOut = false)
	{
		settings[type].SetFloatValue(value);
		OnValueChanged(type, value);

		if (greyOut)
		{
			settings[type].isGreyedOut = true;
		}
	}

	/// <summary>
	/// On the first Start in the process, reads the mixer's authored levels as the reference points
	/// and then applies the loaded slider values on top of them.
	/// </summary>
	private void Start()
	{
		if (!defaultVolumesInitialized)
		{
			// Each out value becomes the 0 dB point for its slider; a slider at 1.0 gives exactly
			// this level.
			audioMixer.GetFloat("MasterVolume", out masterVolumeDef);
			audioMixer.GetFloat("VoiceOverVolume", out voiceOverVolumeDef);
			audioMixer.GetFloat("SFXVolume", out sfxVolumeDef);
			audioMixer.GetFloat("MusicVolume", out musicVolumeDef);
			audioMixer.GetFloat("UIVolume", out uiVolumeDef);

			// this is required because if the volumes were changed after producing the mixer, we need to fix it with the default settings
			SetVolumes();
			defaultVolumesInitialized = true;
		}
	}

	/// <summary>
	/// Repeated calls with the same state do nothing. Opening rebuilds all widgets, localizes them,
	/// applies visibility, selects the first active widget and schedules scrollbar resets; closing
	/// only clears the common panel and fades out.
	/// </summary>
	internal void SetActive(bool state)
	{
		if(isActive == state)
		{
			return;
		}

		isActive = state;

		// Only the selected group's panel is active while the screen is open, and all six are
		// hidden when it closes.
		settingsPanel.gameplay.SetActive(isActive && selectedSubGroup == SubGroup.Gameplay);
		settingsPanel.control.SetActive(isActive && selectedSubGroup == SubGroup.Control);
		settingsPanel.graphics.SetActive(isActive && selectedSubGroup == SubGroup.Graphics);
		settingsPanel.language.SetActive(isActive && selectedSubGroup == SubGroup.Language);
		settingsPanel.sound.SetActive(isActive && selectedSubGroup == SubGroup.Sound);
		settingsPanel.debug.SetActive(isActive && selectedSubGroup == SubGroup.Debug);

		if (isActive)
		{
			// set the texts of the back and accept buttons based on the locale chosen
			settingsPanel.backButton.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Back");
			settingsPanel.acceptButton.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Accept");
			settingsPanel.backControllerButton.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Back");
			settingsPanel.acceptControllerButton.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("Accept");

			// Widgets are rebuilt on every opening, so the visibility rules are re-evaluated for
			// whichever menu is present now.
			CreateAllButton();
			if (MonoBehaviourSingleton<GameLogic>.instance)
			{
				// Copies the live easy-mode flag into DebugSettings before the widgets refresh, so
				// the EasyMode option matches the running game.
				DebugSettings.isEasyMode = MonoBehaviourSingleton<GameLogic>.instance.isEasyMode;
			}
			UpdateLanguage();
			UpdateSettingVisibility();

			MetaGameSingleton<CommonUI>.instance.currentPanel = settingsPanel.panel;
			GetComponent<Animator>().Play("FadeIn");
			// Title key is the group name plus "Settings", for example "GraphicsSettings".
			settingsPanel.title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(selectedSubGroup + "Settings");

			// Selects the first widget in dictionary order that is active in the hierarchy, which
			// means it belongs to the open panel and is visible.
			foreach (KeyValuePair<SettingType, SettingItem> kp in settings)
			{
				if (kp.Value.gameObject.activeInHierarchy)
				{
					kp.Value.gameObject.GetComponent<Toggle>().Select();
					// Item parent is Grid, its parent is Panel, and its parent is the group
					// object, whose "Scrollbar" child is stored for mouse wheel scrolling.
					selectedScrollbar = kp.Value.gameObject.transform.parent.parent.parent.Find("Scrollbar").gameObject.GetComponent<Scrollbar>();
					break;
				}
			}

			StartCoroutine(InitNextFrame());
		}
		else
		{
			MetaGameSingleton<CommonUI>.instance.currentPanel = null;
			GetComponent<Animator>().Play("FadeOut");
		}
	}

	/// <summary>
	/// Waits two frames before setting each group's scrollbar to 1.0, the value used as the
	/// starting position for every group.
	/// </summary>
	private IEnumerator InitNextFrame()
	{
		// wait 2 frames to set the UI navigation of all buttons
		yield return 0;
		yield return 0;

		// set the correct maximal positions for all the scrollbars
		settingsPanel.gameplay.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1.0f;
		settingsPanel.control.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1.0f;
		settingsPanel.graphics.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1.0f;
		settingsPanel.language.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1.0f;
		settingsPanel.sound.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1.0f;
		settingsPanel.debug.transform.Find("Scrollbar").GetComponent<Scrollbar>().value = 1.0f;
	}

	/// <summary>
	/// Old widgets are destroyed first; the two CreateButtons passes then build items with
	/// isVisible false and, after them, items with isVisible true.
	/// </summary>
	private void CreateAllButton()
	{
		DeleteButtons();
		CreateButtons(true);
		CreateButtons(false);
	}

	/// <summary>
	/// Immediate destruction removes the old widgets from their Grid before new ones are parented
	/// there in the same frame.
	/// </summary>
	private void DeleteButtons()
	{
		foreach (KeyValuePair<SettingType, SettingItem> kp in settings)
		{
			DestroyImmediate(kp.Value.gameObject);
		}
	}

	/// <summary>
	/// Builds a widget for each item whose isVisible differs from the argument, so passing true
	/// builds the hidden items. Row offsets and the navigation chain restart on each call.
	/// </summary>
	private void CreateButtons(bool visible)
	{
		int[] groupCounts = new int[Enum.GetValues(typeof(SubGroup)).Length];
		Toggle previousToggle = null;

		foreach (KeyValuePair<SettingType, SettingItem> kp in settings)
		{
			// Skips items whose visibility equals the argument.
			if(visible == kp.Value.isVisible)
			{
				continue;
			}

			kp.Value.gameObject = CreateButton(kp.Key, kp.Value.type, kp.Value.group);
			// Rows stack downward 70 units apart within each group: the first three Sound items in
			// a pass sit at y = 0, -70 and -140.
			kp.Value.gameObject.transform.localPosition = new Vector3(0.0f, groupCounts[(int)kp.Value.group], 0.0f);
			kp.Value.Init(kp.Key);
			kp.Value.RefreshUI();

			Toggle toggle = kp.Value.gameObject.GetComponent<Toggle>();
			// Links each toggle to the previous one built in the same pass, across groups, so
			// controller navigation follows dictionary order.
			MenuButtonUI.SetNavigation(previousToggle, toggle);
			previousToggle = toggle;

			groupCounts[(int)kp.Value.group] -= 70;
		}
	}

	/// <summary>
	/// Instantiates the prefab for the control type, copies the item's grey-out state into it,
	/// parents it under the group's Panel/Grid and names it after the setting.
	/// </summary>
	private GameObject CreateButton(SettingType settingType, ControlType controlType, SubGroup group)
	{
		GameObject go = null;

		if(controlType == ControlType.Slider)
		{
			go = Instantiate(slider);
			go.GetComponent<SliderUI>().SetGreyedOut(settings[settingType].isGreyedOut);
		}
		else
		{
			go = Instantiate(listBox);
			go.GetComponent<ListBoxUI>().SetGreyedOut(settings[settingType].isGreyedOut);
		}

		// A group without a case here would leave the widget unparented; every SubGroup value
		// currently has one.
		switch(group)
		{
			case SubGroup.Gameplay:
				go.transform.SetParent(settingsPanel.gameplay.transform.Find("Panel").transform.Find("Grid").transform);
				break;

			case SubGroup.Control:
				go.transform.SetParent(settingsPanel.control.transform.Find("Panel").transform.Find("Grid").transform);
				break;

			case SubGroup.Graphics:
				go.transform.SetParent(settingsPanel.graphics.transform.Find("Panel").transform.Find("Grid").transform);
				break;

			case SubGroup.Language:
				go.transform.SetParent(settingsPanel.language.transform.Find("Panel").transform.Find("Grid").transform);
				break;

			case SubGroup.Sound:
				go.transform.SetParent(settingsPanel.sound.transform.Find("Panel").transform.Find("Grid").transform);
				break;

			case SubGroup.Debug:
				go.transform.SetParent(settingsPanel.debug.transform.Find("Panel").transform.Find("Grid").transform);
				break;
        }

        // Resetting scale in case transform was in a non-default scale due to scroll view
        go.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
		// The GameObject is named after the SettingType.
		go.name = settingType.ToString();

		return go;
	}

	/// <summary>
	/// Relabels every widget from current localization; all widgets must exist, so it runs after
	/// CreateAllButton.
	/// </summary>
	private void UpdateLanguage()
	{
		foreach (KeyValuePair<SettingType, SettingItem> kp in settings)
		{
			kp.Value.UpdateText(kp.Key);
		}
	}

	/// <summary>
	/// Hides widgets that do not belong to the current menu; gameObject must already be created.
	/// </summary>
	internal void UpdateSettingVisibility()
	{
		foreach (SettingItem op in settings.Values)
		{
			op.gameObject.SetActive(op.isVisible);
		}
	}


	/// <summary>
	/// Changes the font asset bundle for the new text language, destroys the CommonUI and InGameUI
	/// objects and loads the "TitleMenuNoVideos" scene, marking the reload through
	/// CommonUI.afterReloadFontsAndMetaGame.
	/// </summary>
	private static IEnumerator ReloadFontsAndMetaGame()
	{
		if(MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.mainMenuPanel.panel.SetActive(false);
		}
		AssetBundleManager.ChangeFontsAssetBundleVariant(LanguageSettings.textLanguage);
		// Both destroys read the singletons without null checks, so both instances must exist when
		// this coroutine starts.
		Destroy(MetaGameSingleton<CommonUI>.instance.gameObject);
		Destroy(MetaGameSingleton<InGameUI>.instance.gameObject);
		CommonUI.afterReloadFontsAndMetaGame = true;
		SceneManager.LoadScene("TitleMenuNoVideos");
		yield return 0;
	}

	/// <summary>
	/// Starts a reload only when the Language tab was the one edited, or the caller passes
	/// fromMetaGameStart, and the loaded font variant differs from the one the text language needs.
	/// Returns whether a reload started.
	/// </summary>
	internal bool ReloadFontsAndMetaGameIfNeeded(bool fromMetaGameStart = false)
	{
		CommonUI.fromMetaGameStart = fromMetaGameStart;
		bool reloadFonts = (selectedSubGroup == SubGroup.Language || fromMetaGameStart) && AssetBundleManager.fontsAssetBundleVariant != AssetBundleManager.GetFontAssetVariantForLanguage(LanguageSettings.textLanguage);
		if (reloadFonts)
		{
			StartCoroutine(ReloadFontsAndMetaGame());
		}

		return reloadFonts;
	}

	/// <summary>
	/// Closes the screen, applies any text language change, returns to the menu that opened it,
	/// persists the values and then reloads fonts if the language needs a different font bundle.
	/// </summary>
	public void Accept()
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();

		SetActive(false);
		// Runs after SetActive(false), so the menus refreshed by ChangeUILanguageSelection are the
		// ones shown next.
		ChangeUILanguageSelection();

		if (MonoBehaviourSingleton<InGameMenuUI>.instance && MonoBehaviourSingleton<GameLogic>.instance)
		{
			MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
		}
		else if (MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.AcceptSettings();
		}

		// Saves before the reload check, so the values are already stored when the scene is
		// replaced.
		Save();
		ReloadFontsAndMetaGameIfNeeded();
	}

	/// <summary>
	/// Discards edits: it snapshots the open group's values, reloads everything from PlayerPrefs
	/// and runs OnValueChanged only for open-group settings whose value or string changed, so their
	/// side effects revert. Other groups get stored values back without side effects.
	/// </summary>
	public void Back()
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();

		SetActive(false);

		// Both dictionaries hold only the open group, which is also the only group read in the
		// comparison loop, so the lookups below find their keys.
		Dictionary<SettingType, float> startSettings = new Dictionary<SettingType, float>();
		Dictionary<SettingType, string> startStringSettings = new Dictionary<SettingType, string>();

		foreach(SettingType type in settings.Keys)
		{
			if(selectedSubGroup == settingsArray[(int)type].group)
			{
				startSettings.Add(type, settings[type].value);
				startStringSettings.Add(type, settings[type].stringValue);
			}
		}

		// Load also runs AfterLoad, which validates the voice languages and saves again.
		Load();

		foreach (SettingType type in settings.Keys)
		{
			if (selectedSubGroup == settingsArray[(int)type].group)
			{
				// The item already holds the reloaded value, so OnValueChanged compares it with
				// itself and gets a direction of 0.
				if (settings[type].value != startSettings[type] || settings[type].stringValue != startStringSettings[type])
				{
					OnValueChanged(type, settings[type].value);
				}
			}
		}

		// Volumes are reapplied regardless of which group was open.
		SetVolumes();
		if (MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainSubMenu();
		}
		else if (MonoBehaviourSingleton<InGameMenuUI>.instance)
		{
			MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
		}
		// Tells CommonUI to skip its next update, so the key press that triggered Back is not
		// handled a second time.
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	/// <summary>
	/// Applies the stored resolution and window mode, then recomputes the RenderScale pixel labels
	/// for that size without changing the selected scale.
	/// </summary>
	internal void UpdateResolution()
	{
		Resolution resolution = GraphicsSettings.resolution;
		bool fullScreen = GraphicsSettings.windowMode == GraphicsSettings.WindowMode.Windowed ? false : true;
		Screen.SetResolution(resolution.width, resolution.height, fullScreen, resolution.refreshRate);
		DetectScaleResolutions(resolution, false);
	}

	/// <summary>
	/// Reapplies all five channels from their sliders, relative to the levels captured in Start.
	/// </summary>
	internal void SetVolumes()
	{
		SetAudioMixerVolume("MasterVolume", masterVolumeDef, settings[SettingType.MasterVolume].value);
		SetAudioMixerVolume("VoiceOverVolume", voiceOverVolumeDef, settings[SettingType.VoiceOverVolume].value);
		SetAudioMixerVolume("SFXVolume", sfxVolumeDef, settings[SettingType.SFXVolume].value);
		SetAudioMixerVolume("MusicVolume", musicVolumeDef, settings[SettingType.MusicVolume].value);
		SetAudioMixerVolume("UIVolume", uiVolumeDef, settings[SettingType.UIVolume].value);
	}

	/// <summary>
	/// Adds the slider's decibel offset to the authored level and clamps to -80..20 dB. With an
	/// authored -5 dB and a slider at 0.5, the offset is 20 * log10(0.5), about -6.02, giving about
	/// -11.02 dB.
	/// </summary>
	private void SetAudioMixerVolume(string name, float defaultVolume, float normalizedVolume)
	{
		float decibelVolume = Mathf.Clamp(defaultVolume + LinearToDecibel(Mathf.Clamp01(normalizedVolume)), -80.0f, 20.0f);
		audioMixer.SetFloat(name, decibelVolume);
	}

	/// <summary>
	/// Converts a 0..1 gain to decibels: 1 gives 0 dB and 0.1 gives -20 dB.
	/// </summary>
	private static float LinearToDecibel(float l)
	{
		// Clamping to Epsilon avoids log10 of zero: a slider at 0 gives about -897 dB, which
		// SetAudioMixerVolume then clamps to -80.
		l = Mathf.Clamp(l, Mathf.Epsilon, 1.0f);
		return 20.0f * Mathf.Log10(l);
	}

	/// <summary>
	/// Stores the display index under the "UnitySelectMonitor" PlayerPrefs key, switches to 800x600
	/// for one frame and then applies the stored resolution.
	/// </summary>
	private IEnumerator TargetDisplayHack(int targetDisplay)
	{
		PlayerPrefs.SetInt("UnitySelectMonitor", targetDisplay);

		//As Unity does not work properly with scaled resolutions, we have to force a resolution change
		//to query for a correct width/height value of the current monitor; thus the next two lines
		Screen.SetResolution(800, 600, Screen.fullScreen);
		// Set before yielding so a Resolution2 change during the temporary frame is stored without
		// being applied.
		willUpdateResolutionNextFrame = true;
		yield return null;

		// Let the player apply its changes
		UpdateResolution();
		willUpdateResolutionNextFrame = false;
	}

	/// <summary>
	/// Entry point for a changed value. It works out the direction of change, stores the value and,
	/// unless the setting belongs to the other menu context, runs its side effect. The value is
	/// stored before the context checks, so an early return still keeps it.
	/// </summary>
	internal void OnValueChanged(SettingType type, float value)
	{
		float oldValue = settings[type].value;
		// 1 when the value went up, -1 when it went down and 0 when it is unchanged.
		int direction = value.CompareTo(oldValue);

		// Wrapping from the last option to the first counts as moving forward: in a four-entry
		// list, going from 3 to 0 gives -1 from CompareTo, which is overridden to 1.
		if(value == 0 && oldValue == settings[type].GetMaxSelectableFloat())
		{
			direction = 1;
		}

		// Stored before the switch, so cases that read the current setting, through
		// GraphicsSettings or DebugSettings, see the new value.
		settings[type].ApplyFloatValue(value);

		// In game only MainMenu settings are skipped, and in the main menu only InGame settings
		// are; with neither context present, every side effect runs.
		if (MetaGameSingleton<InGameUI>.instance && MonoBehaviourSingleton<GameLogic>.instance)
		{
			if (settings[type].visibilityType == VisibilityType.MainMenu)
			{
				// don't do in-game updates if the setting is only for main menu
				return;
			}
		}
		else if(MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			if (settings[type].visibilityType == VisibilityType.InGame)
			{
				// don't do main menu updates if the setting is only for in-game
				return;
			}
		}

		// Settings without a case are only stored here.
		switch (type)
		{
			case SettingType.ColorblindMode:
			{
				UnitFeedbackBase.needOutlineAndSilhouetteColorUpdate = true;

				break;
			}
			
			case SettingType.CameraZoomMode:
			{
				if(MonoBehaviourSingleton<CameraControl>.instance)
				{
					MonoBehaviourSingleton<CameraControl>.instance.UpdateZoomMode();
				}

				break;
			}

			// The monitor change finishes on the next frame inside the coroutine.
			case SettingType.Monitor:
			{
				StartCoroutine(TargetDisplayHack(GraphicsSettings.monitor));

				break;
			}

			// While TargetDisplayHack's temporary frame is pending, the new value is only stored;
			// its own UpdateResolution applies it.
			case SettingType.Resolution2:
			{
				if(!willUpdateResolutionNextFrame)
				{
					UpdateResolution();
				}

				break;
			}

			case SettingType.WindowMode:
			{
				Screen.fullScreen = GraphicsSettings.windowMode == GraphicsSettings.WindowMode.Windowed ? false : true;

				break;
			}

			// May force and grey out the detail settings, each of which runs back through this
			// method.
			case SettingType.OverallQuality:
			{
				SetOverallGraphicsSettings(GraphicsSettings.overallQualityLevel);

				break;
			}

			case SettingType.VSync:
			{
				QualitySettings.vSyncCount = GraphicsSettings.vSyncEnabled ? 1 : 0;
				break;
			}

			case SettingType.TextureQuality:
			{
				// A textureQuality of 0 (Low) halves texture size through masterTextureLimit 1.
				QualitySettings.masterTextureLimit = (GraphicsSettings.textureQuality == 0) ? 1 : 0;
				break;
			}

			case SettingType.AnisotropicFiltering:
			{
				QualitySettings.anisotropicFiltering = GraphicsSettings.anisotropicFilteringEnabled ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable;
				break;
			}

			case SettingType.ShadowDetail:
			{
				// Index 0 uses medium shadow maps and hard sun shadows; 1 uses high maps and soft
				// shadows; 2 also enables the KITE_SOFT_SHADOWS keyword. The sun is touched only
				// when a Sunlight instance exists.
				switch (GraphicsSettings.shadowDetail)
				{
					case 0:
						QualitySettings.shadowResolution = ShadowResolution.Medium;

						if(MonoBehaviourSingletonEditMode<Sunlight>.Instance)
						{
							MonoBehaviourSingletonEditMode<Sunlight>.Instance.light.shadows = LightShadows.Hard;
						}

						Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
						break;

					case 1:
						QualitySettings.shadowResolution = ShadowResolution.High;

						if (MonoBehaviourSingletonEditMode<Sunlight>.Instance)
						{
							MonoBehaviourSingletonEditMode<Sunlight>.Instance.light.shadows = LightShadows.Soft;
						}

						Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);
						break;

					case 2:
						QualitySettings.shadowResolution = ShadowResolution.High;

						if (MonoBehaviourSingletonEditMode<Sunlight>.Instance)
						{
							MonoBehaviourSingletonEditMode<Sunlight>.Instance.light.shadows = LightShadows.Soft;
						}

						Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", true);

						break;

					case 3:
						QualitySettings.shadowResolution = ShadowResolution.Medium;

						if (MonoBehaviourSingletonEditMode<Sunlight>.Instance)
						{
							MonoBehaviourSingletonEditMode<Sunlight>.Instance.light.shadows = LightShadows.Soft;
						}

						Utils.SetShaderKeyword("KITE_SOFT_SHADOWS", false);

						break;
				}

				if(MonoBehaviourSingletonEditMode<Sunlight>.Instance)
				{
					ShadowMapGetter sunShadowMapGetter = MonoBehaviourSingletonEditMode<Sunlight>.Instance.GetComponent<ShadowMapGetter>();

					if(sunShadowMapGetter != null)
					{
						// CommandBuffer is set inside OnPreRender, so call it before setting to refresh
						sunShadowMapGetter.enabled = false;
						sunShadowMapGetter.enabled = true;
					}
				}

				// Every Effect object in the scene is told to refresh its own shadow detail.
				var effects = UnityEngine.Object.FindObjectsOfType<Effect>();
				foreach(Effect effect in effects)
				{
					effect.SetShadowDetail();
				}

				break;
			}

			case SettingType.WaterDetail:
			{
				// Shader keywords are updated first; a waterDetail of 0 then swaps every water
				// material to the no-refraction shader, and any higher value uses the normal water
				// shader.
				Water.SetShaderKeywords();

				var waters = UnityEngine.Object.FindObjectsOfType<Water>();
				foreach(var water in waters)
				{
					water.material.shader = (GraphicsSettings.waterDetail > 0) ? MonoBehaviourSingletonEditMode<TerrainManager>.Instance.waterShader :
																		 MonoBehaviourSingletonEditMode<TerrainManager>.Instance.waterShaderNoRefractions;
				}

				break;
			}

			// Changing the text language can change what SameAsText means, so the menu voice is
			// rechecked in the direction of the change. The three in-game voices are then
			// rechecked with direction 0, which moves any non-Native choice to the menu voice
			// value.
			case SettingType.TextLanguage:
			{
				ValidateMenuVoiceLanguage(direction);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.MissionChatterVoiceLanguage], 0, 0.0f);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.AllyVoiceLanguage], 0, 0.0f);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.EnemyVoiceLanguage], 0, 0.0f);
				break;
			}

			case SettingType.MenuVoiceLanguage:
			{
				ValidateMenuVoiceLanguage(direction);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.MissionChatterVoiceLanguage], 0, 0.0f);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.AllyVoiceLanguage], 0, 0.0f);
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.EnemyVoiceLanguage], 0, 0.0f);
				break;
			}

			// Passes the real direction and old index so that moving off the mirrored menu voice
			// value lands on Native.
			case SettingType.MissionChatterVoiceLanguage:
			{
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.MissionChatterVoiceLanguage], direction, oldValue);
				break;
			}

			case SettingType.AllyVoiceLanguage:
			{
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.AllyVoiceLanguage], direction, oldValue);
				break;
			}

			case SettingType.EnemyVoiceLanguage:
			{
				ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.EnemyVoiceLanguage], direction, oldValue);
				break;
			}

			// All five sliders share one handler that reapplies every channel.
			case SettingType.MasterVolume:
			case SettingType.VoiceOverVolume:
			case SettingType.SFXVolume:
			case SettingType.MusicVolume:
			case SettingType.UIVolume:
			{
				SetVolumes();
				break;
			}

			// Only locations whose GameObject is active are refreshed.
			case SettingType.Locations:
			{
				if(MonoBehaviourSingleton<GameLogic>.instance)
				{
					foreach (Location l in MonoBehaviourSingleton<GameLogic>.instance.locations.Values)
					{
						if (l.gameObject.activeSelf)
						{
							l.ShowLocation(false);
						}
					}
				}

				break;
			}

			case SettingType.UnitRangeGUI:
			{
				if(MonoBehaviourSingleton<GameLogic>.instance)
				{
					foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
					{
						unit.SetRangeGUI(false);
					}
				}

				break;
			}

			case SettingType.ScrollingCombatText:
			{
				if(MonoBehaviourSingleton<GameLogic>.instance)
				{
					foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
					{
						unit.SetCombatDebugGUI(false);

						// Crew members are looked up by unit id, and only those found in
						// clientUnitByIndex are refreshed.
						for(int i = 0, count = unit.state.crewState.Length; i < count; ++i)
						{
							Unit crewn;
							if(MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.state.crewState[i].unit, out crewn))
							{
								crewn.SetCombatDebugGUI(false);
							}					
						}
					}
				}

				break;
			}

			case SettingType.SkillMode:
			{
				if (MetaGameSingleton<PlayerProfile>.instance)
				{
					MetaGameSingleton<PlayerProfile>.instance.skillsModeDebug = DebugSettings.SkillMode.Campaign;
				}
				break;
			}

			case SettingType.FreeCamera:
			{
				if (MonoBehaviourSingletonEditMode<LevelLimits>.Instance)
				{
					MonoBehaviourSingletonEditMode<LevelLimits>.Instance.UpdateShaderVariables();
				}
				break;
			}

			case SettingType.EasyMode:
			{
				if (MonoBehaviourSingleton<GameLogic>.instance)
				{
					MonoBehaviourSingleton<GameLogic>.instance.isEasyMode = DebugSettings.isEasyMode;
				}
				break;
			}

			case SettingType.ControllerMode:
			{
				if (MonoBehaviourSingleton<Controller>.instance && MonoBehaviourSingleton<Controller>.instance.isControllerMode)
				{
					// using true to ensure setting is called
					MonoBehaviourSingleton<Controller>.instance.SetControllerState(true);
				}
				break;
			}

			case SettingType.DebugMaps:
			{
				if(MonoBehaviourSingletonEditMode<TerrainManager>.Instance)
				{
					// The option index maps in list order: 0 None, 1 Surface, 2 Block, 3 VisMap.
					switch((int)value)
					{
						case 0:
							MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug = TerrainManager.TerrainDebugMode.None;
						break;

						case 1:
                            MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug = TerrainManager.TerrainDebugMode.Surface;
                        break;

						case 2:
                            MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug = TerrainManager.TerrainDebugMode.Block;
                        break;

						case 3:
                            MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug = TerrainManager.TerrainDebugMode.VisMap;
                        break;
                    }
                }

                break;
            }

			// Copies the render scale to the first MainCamera found, if any.
			case SettingType.RenderScale:
			{
				MainCamera mainCamera = GameObject.FindObjectOfType<MainCamera>();
				if(mainCamera)
				{
					mainCamera.renderScale = GraphicsSettings.renderScale;
				}
				
				break;
			}

			case SettingType.Player:
			{
				if(MonoBehaviourSingleton<GameLogic>.instance)
				{
					// Switching the local player only happens outside a multiplayer game: 0
					// selects Player1 and 1 selects Player2.
					if(!Multiplayer.instance || !Multiplayer.instance.IsMultiplayerGame)
					{
						if(value == 0)
						{
							MonoBehaviourSingleton<GameLogic>.instance.localPlayer = PlayerId.Player1;
						}

						else if(value == 1)
						{
							MonoBehaviourSingleton<GameLogic>.instance.localPlayer = PlayerId.Player2;
						}
					}
				}

				break;
			}

			case SettingType.SimulateColorBlindness:
			{
				if(MonoBehaviourSingleton<CameraControl>.instance && MetaGameSingleton<InGameUI>.instance)
				{
					var simulateColorBlindness = MonoBehaviourSingleton<CameraControl>.instance.GetComponentInChildren<SimulateColorBlindness>(true);
					if(simulateColorBlindness)
					{
						simulateColorBlindness.colorBlindnessType = DebugSettings.simulateColorBlindnessType;
						// Any type other than normal vision enables the filter and renders the
						// in-game canvas through CameraControl.mainUI in camera space; normal
						// vision disables it and returns the canvas to overlay.
						if(DebugSettings.simulateColorBlindnessType != SimulateColorBlindness.ColorBlindnessType.NormalVision)
						{
							simulateColorBlindness.enabled = true;
							MetaGameSingleton<InGameUI>.instance.canvas.renderMode = RenderMode.ScreenSpaceCamera;
							MetaGameSingleton<InGameUI>.instance.canvas.worldCamera = CameraControl.mainUI;
						}
						else
						{
							simulateColorBlindness.enabled = false;
							MetaGameSingleton<InGameUI>.instance.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
						}
					}
				}

				break;
			}
		}
	}

	/// <summary>
	/// Loading reads from PlayerPrefs.
	/// </summary>
	private void Load()
	{
		LoadFromPlayerPrefs();
	}

    /// <summary>
    /// Settings file path under Application.persistentDataPath, inside a "Settings" folder.
    /// </summary>
    private static string settingsFilePath
    {
        get
        {
            return Application.persistentDataPath + "/Settings/settings.dat";
        }
    }

    /// <summary>
    /// Each non-temporary setting reads its PlayerPrefs key, the SettingType name, using its
    /// current value as the fallback, so a missing key keeps the current value. AfterLoad then
    /// validates the voice languages and saves.
    /// </summary>
    private void LoadFromPlayerPrefs()
	{
		foreach (KeyValuePair<SettingType, SettingItem> kp in settings)
		{
			// Temporary settings keep their in-memory values.
			if(kp.Value.temporary)
			{
				continue;
			}

			if(kp.Value.valueType == SettingItem.Type.Float)
			{
				kp.Value.SetFloatValue(PlayerPrefs.GetFloat(kp.Key.ToString(), kp.Value.value));
			}
			else if(kp.Value.valueType == SettingItem.Type.String)
			{
				// A saved string missing from the current list, such as a resolution that is no
				// longer offered, falls back to index 0 in ApplyStringValue.
				kp.Value.SetStringValue(PlayerPrefs.GetString(kp.Key.ToString(), kp.Value.stringValue));
			}
		}

		AfterLoad();
	}

	/// <summary>
	/// Restores values from a serialized dictionary as produced by SaveToBytes. Null or empty input
	/// resets to defaults without side effects or saving. Either way AfterLoad runs and writes the
	/// result to PlayerPrefs.
	/// </summary>
	private void LoadFromBytes(byte[] bytes)
	{
		// Every key in the deserialized data must exist in settings, since the indexer is used
		// without a check.
		if(bytes != null && bytes.Length > 0)
		{
			Dictionary<SettingType, SettingValue> data = (Dictionary<SettingType, SettingValue>)SaveGameSerializer.DeserializeObject(bytes);

			foreach(SettingType type in data.Keys)
			{
				if(data[type].type == SettingItem.Type.Float)
				{
					settings[type].SetFloatValue(data[type].floatValue);
				}
				else if(data[type].type == SettingItem.Type.String)
				{
					settings[type].SetStringValue(data[type].stringValue);
				}
			}
		}
		else
		{
			// install is corrupted, load defaults
			ResetToDefaults(false, false);
		}

        AfterLoad();
    }

    /// <summary>
    /// Runs the voice checks with direction 0, so values that were loaded unchecked end up valid,
    /// and then saves the corrected values to PlayerPrefs.
    /// </summary>
    private void AfterLoad()
    {
        ValidateMenuVoiceLanguage(0);
        ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.MissionChatterVoiceLanguage], 0, 0.0f);
        ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.AllyVoiceLanguage], 0, 0.0f);
        ValidateInGameVoiceLanguage(settingsArray[(int)SettingType.EnemyVoiceLanguage], 0, 0.0f);

        Save();
    }

    /// <summary>
    /// Resets Localization and relabels CommonUI, plus InGameUI and MainMenuUI when they exist,
    /// only when the text language setting differs from the loaded language, compared
    /// case-insensitively.
    /// </summary>
    internal void ChangeUILanguageSelection()
	{
		// if language is same, don't change anything
		if(MonoBehaviourSingleton<Localization>.instance.LoadedLanguage.Equals(LanguageSettings.textLanguage, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		MonoBehaviourSingleton<Localization>.instance.ResetLanguage();
		MetaGameSingleton<CommonUI>.instance.UpdateLanguage();

		if (MetaGameSingleton<InGameUI>.instance)
		{
			MetaGameSingleton<InGameUI>.instance.UpdateLanguage();
		}

		if (MonoBehaviourSingleton<MainMenuUI>.instance)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.UpdateLanguage();
		}
	}

	/// <summary>
	/// Keeps the menu voice off Native: index 0 moves to SameAsText, or to the last entry when
	/// moving backward. The choice is then checked against the available voice languages, using the
	/// text language when SameAsText is chosen.
	/// </summary>
	internal void ValidateMenuVoiceLanguage(int direction)
	{
		string textLanguage = LanguageSettings.textLanguage;
		SettingItem voiceSetting = settingsArray[(int)SettingType.MenuVoiceLanguage];

		// Example with {"Native","SameAsText","A","B"}: stepping down from 1 to 0 gives direction
		// -1, so index becomes 3 and "B" is selected.
		int index = Mathf.RoundToInt(voiceSetting.value);
		if(index == 0)
		{
			if(direction < 0)
			{
				index = Mathf.RoundToInt(voiceSetting.GetMaxSelectableFloat());
			}
			else
			{
				index = 1;
			}

			voiceSetting.SetFloatValue(index);
		}
		
		// if the text language doesn't support the selected voice language, select the next alphabetically supported language
		bool invalid = false;
		// Index 1 is SameAsText, so the check uses the text language; any other index is checked
		// by its own string.
		if(index == 1)
		{
			invalid = LocalizationConfig.instance.GetAvailableVoiceLanguageIndex(textLanguage) < 0;
		}
		else
		{
			invalid = LocalizationConfig.instance.GetAvailableVoiceLanguageIndex(voiceSetting.stringValue) < 0;
		}

		// An invalid choice jumps to the last entry when moving backward and to index 2, the first
		// detected voice language, otherwise.
		if(invalid)
		{
			if(direction < 0)
			{
				voiceSetting.SetFloatValue(voiceSetting.GetMaxSelectableFloat());
			}
			else
			{
				voiceSetting.SetFloatValue(2.0f);
			}
		}
	}

	/// <summary>
	/// Makes an in-game voice either Native (index 0) or the same index as the menu voice. With
	/// direction 0, or when the old index differed from the menu voice, a non-Native value is set
	/// to the menu voice index; stepping away from the menu voice index selects Native.
	/// </summary>
	internal void ValidateInGameVoiceLanguage(SettingItem voiceSetting, int direction, float oldValue)
	{
		SettingItem menuVoiceSetting = settingsArray[(int)SettingType.MenuVoiceLanguage];
		float menuVoiceSettingValue = menuVoiceSetting.value;

		int index = Mathf.RoundToInt(voiceSetting.value);
		// Native is always accepted as it is.
		if(index != 0)
		{
			// With the menu voice at 2, moving ally voice from 0 to 1 has an old value of 0, not
			// 2, so it becomes 2; then moving from 2 to 3 has an old value equal to 2, so it
			// becomes 0.
			if(direction == 0 || oldValue != menuVoiceSettingValue)
			{
				voiceSetting.SetFloatValue(menuVoiceSettingValue);
			}
			else if(oldValue == menuVoiceSettingValue)
			{
				voiceSetting.SetFloatValue(0);
			}
		}
	}

	/// <summary>
	/// Fills temporary settings from live game state instead of storage. DebugMaps needs a
	/// TerrainManager instance, and Player and EasyMode need a GameLogic instance, as none is
	/// null-checked. Other temporary settings keep their current value.
	/// </summary>
	internal void LoadTemporary()
	{
		foreach(KeyValuePair<SettingType, SettingItem> kp in settings)
		{
			if(!kp.Value.temporary)
			{
				continue;
			}
			
			// Inverse of the DebugMaps mapping in OnValueChanged: None 0, Surface 1, Block 2,
			// VisMap 3.
			if(kp.Key == SettingType.DebugMaps)
			{
				switch(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.DisplayDebug)
				{
					case TerrainManager.TerrainDebugMode.None:
					kp.Value.SetFloatValue(0);
					break;

					case TerrainManager.TerrainDebugMode.Surface:
					kp.Value.SetFloatValue(1);
					break;

					case TerrainManager.TerrainDebugMode.Block:
					kp.Value.SetFloatValue(2);
					break;

					case TerrainManager.TerrainDebugMode.VisMap:
					kp.Value.SetFloatValue(3);
					break;
				}
			}
			else if(kp.Key == SettingType.FogOfWar)
			{
				// Fog of war is always shown as On (index 1) when reloaded.
				kp.Value.SetFloatValue(1);
			}
			else if(kp.Key == SettingType.Player)
			{
				// In a multiplayer game the Player option is left unchanged.
				if(!Multiplayer.instance || !Multiplayer.instance.IsMultiplayerGame)
				{
					if(MonoBehaviourSingleton<GameLogic>.instance.localPlayer == PlayerId.Player1)
					{
						kp.Value.SetFloatValue(0);
					}

					else if(MonoBehaviourSingleton<GameLogic>.instance.localPlayer == PlayerId.Player2)
					{
						kp.Value.SetFloatValue(1);
					}
				}
			}
			else if(kp.Key == SettingType.EasyMode )
			{
				kp.Value.SetFloatValue( MonoBehaviourSingleton<GameLogic>.instance.isEasyMode ? 1.0f : 0.0f);
			}
		}
	}

	/// <summary>
	/// Saving writes to PlayerPrefs.
	/// </summary>
	internal void Save()
	{
		SaveToPlayerPrefs();
	}

	/// <summary>
	/// Writes each non-temporary setting under its SettingType name, using the float or string
	/// setter that matches its type, then flushes PlayerPrefs to disk.
	/// </summary>
	internal void SaveToPlayerPrefs()
	{
		foreach (KeyValuePair<SettingType, SettingItem> kp in settings)
		{
			if(kp.Value.temporary)
			{
				continue;
			}

			if(kp.Value.valueType == SettingItem.Type.Float)
			{
				PlayerPrefs.SetFloat(kp.Key.ToString(), kp.Value.value);
			}
			else if(kp.Value.valueType == SettingItem.Type.String)
			{
				PlayerPrefs.SetString(kp.Key.ToString(), kp.Value.stringValue);
			}
		}

		PlayerPrefs.Save();
	}

	/// <summary>
	/// Copies the value struct of each non-temporary setting into a dictionary and serializes it;
	/// LoadFromBytes reads this format.
	/// </summary>
	internal byte[] SaveToBytes()
	{
		Dictionary<SettingType, SettingValue> dataToSave = new Dictionary<SettingType, SettingValue>();
		foreach(SettingType type in settings.Keys)
		{
			if(!settings[type].temporary)
			{
				dataToSave[type] = settings[type].data;
			}
		}

		return SaveGameSerializer.SerializeObject(dataToSave);
	}

	/// <summary>
	/// Restores every setting from the float of its default snapshot; for String items that float
	/// is the list index, which ApplyFloatValue maps back to the entry. InitDefaultSettings must
	/// have run first.
	/// </summary>
	internal void ResetToDefaults(bool needOnValueChanged = true, bool needSave = true)
	{
		foreach (SettingType settingType in settings.Keys)
		{
			// The item is set first, so the OnValueChanged below sees no change (direction 0) and
			// just reapplies the side effect.
			settings[settingType].SetFloatValue(defaultSettings[settingType].floatValue);

			if(needOnValueChanged)
			{
				OnValueChanged(settingType, defaultSettings[settingType].floatValue);
			}
		}

		if(needSave)
		{
			Save();
		}
	}

	/// <summary>
	/// Per-frame input while the screen is open: Escape acts as Back, Return acts as Accept, and
	/// otherwise each widget gets its own update and the mouse wheel scrolls the stored scrollbar.
	/// </summary>
	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}
		else if (Input.GetKeyDown(KeyCode.Return))
		{
			Accept();
		}
		else
		{
			// Each item updates only the one widget Init bound to it.
			foreach (SettingItem setting in settings.Values)
			{
				if (setting.slider)
				{
					setting.slider.ClientUpdate();
				}
				else if (setting.listBox)
				{
					setting.listBox.ClientUpdate();
				}
			}

			// selectedScrollbar must have been set by SetActive; wheel input is added straight to
			// its 0..1 value.
			selectedScrollbar.value += Input.GetAxis("Mouse ScrollWheel");
		}
	}
}
