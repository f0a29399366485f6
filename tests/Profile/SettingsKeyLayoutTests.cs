/*
 * Exercises KeyboardLayoutSchemes rebinding in the Classic scheme, both through its static calls
 * and through the main menu's key layout screen. Binding a key to a command takes that key from
 * the command that held it, and StoreOriginalSettings and ResetOriginalSettings bracket a session
 * of changes. Factory commands keep their keys and are hidden from the lookups. The screen tests
 * start the whole program twice on one data folder, so the second start reads what the first one
 * accepted.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using K = KeyboardCommand;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	public class SettingsKeyLayoutTests
	{
		static PlayerProfile Start()
		{
			ProfileKit.FreshWorld();
			ControlSettings.keyboardLayoutScheme = KeyboardLayoutScheme.Classic;
			return ProfileKit.StartProfile();
		}

		[Fact]
		public void RebindingTakesTheKeyFromItsOldCommandAndBackRestoresTheOpeningBindings()
		{
			var profile = Start();
			Assert.Equal(KeyCode.S, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel01));
			Assert.Equal(KeyCode.M, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel02));
			// Snapshots the current bindings and scheme, which ResetOriginalSettings later
			// restores.
			KeyboardLayoutSchemes.StoreOriginalSettings();

			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.CommandPanel02, KeyCode.S);
			Assert.Equal(KeyCode.S, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel02));
			// Taking S for CommandPanel02 leaves CommandPanel01, its previous holder, with no key.
			Assert.Equal(KeyCode.None, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel01));
			Assert.Equal(K.CommandPanel02, KeyboardLayoutSchemes.GetCommandByKeyCode(KeyCode.S));
			Assert.False(KeyboardLayoutSchemes.IsCurrentBindingsTheDefault());
			Assert.True(KeyboardLayoutSchemes.IsKeyboardSettingsChanged());

			// Switching the scheme selects the other profile's bindings (the second column).
			ControlSettings.keyboardLayoutScheme = KeyboardLayoutScheme.SuddenStrike;
			Assert.Equal(KeyCode.Q, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel01));
			// The SuddenStrike bindings were not touched, so they still equal their defaults.
			Assert.True(KeyboardLayoutSchemes.IsCurrentBindingsTheDefault());

			KeyboardLayoutSchemes.ResetOriginalSettings();
			// Resetting restores the stored scheme as well as the stored bindings.
			Assert.Equal(KeyboardLayoutScheme.Classic, ControlSettings.keyboardLayoutScheme);
			Assert.Equal(KeyCode.S, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel01));
			Assert.Equal(KeyCode.M, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel02));
			Assert.False(KeyboardLayoutSchemes.IsKeyboardSettingsChanged());

			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.CommandPanel02, KeyCode.J);
			// Returns the bindings to the scheme's defaults, which undoes J.
			KeyboardLayoutSchemes.SetToDefault();
			Assert.True(KeyboardLayoutSchemes.IsCurrentBindingsTheDefault());
		}

		// The main menu's key layout screen as the host builds it, opened from its settings entry.
		static LayoutsUI OpenLayouts(MainMenuUI menu)
		{
			// Opens the settings menu first and then its mouse and keyboard entry, as a user
			// would.
			menu.OnClick((int)MenuType.Settings);
			menu.OnClick((int)MenuType.MouseAndKeyboard);
			return MonoBehaviourSingleton<LayoutsUI>.instance;
		}
		/// <summary>
		/// Reads the key label shown under one button of the screen's command grid.
		/// </summary>
		static Text KeyOf(LayoutsUI layouts, string button) => layouts.commandPanelGrid.transform.Find(button + "/Key").GetComponent<Text>();

		[Fact]
		public void AKeyReboundOnTheLayoutScreenIsKeptByTheNextStart()
		{
			// A new folder of its own, so the second start below reads only what the first start
			// saved.
			string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "layout-restart-" + System.Guid.NewGuid().ToString("N"));
			ControlSettings.keyboardLayoutScheme = KeyboardLayoutScheme.Classic;
			var layouts = OpenLayouts(ProfileKit.StartMainMenu(data));
			// KeyS marks Button0 as CommandPanel01's button, which Classic binds to S.
			Assert.Equal("KeyS", KeyOf(layouts, "Button0").text);

			// A click on the first command button, then a key: J leaves the command that held it (SignalDefense) unbound.
			var click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
			// The click puts the screen into its waiting-for-a-key state, which pressAKey shows.
			layouts.commandPanelGrid.transform.Find("Button0").GetComponent<LayoutKeybindingButton>().OnPointerClick(click);
			Assert.True(layouts.pressAKey.activeSelf);
			Engine.PressKey(KeyCode.J);
			// A single frame with J held is enough for the screen to take it.
			Engine.Step(1f / 60f);
			Engine.ReleaseKey(KeyCode.J);
			Assert.Equal("KeyJ", KeyOf(layouts, "Button0").text);
			Assert.Equal(KeyCode.None, KeyboardLayoutSchemes.GetHotKey(K.SignalDefense));
			Assert.True(layouts.warningTxt.activeSelf);
			layouts.acceptButton.GetComponent<Button>().onClick.Invoke();

			// Starting again on the same data folder is the program's next start.
			layouts = OpenLayouts(ProfileKit.StartMainMenu(data));
			Assert.Equal("KeyJ", KeyOf(layouts, "Button0").text);
			Assert.Equal(KeyCode.J, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel01));
			// The class has no Dispose, so the test clears the engine itself.
			Engine.Reset();
		}

		// Two keys that go down in the same frame while the screen waits for one: the first (J) is bound, the other (K)
		// keeps its command (ResetCamera).
		[Fact]
		public void OfTwoKeysPressedTogetherOnlyTheFirstIsBound()
		{
			string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "layout-twokeys-" + System.Guid.NewGuid().ToString("N"));
			ControlSettings.keyboardLayoutScheme = KeyboardLayoutScheme.Classic;
			var layouts = OpenLayouts(ProfileKit.StartMainMenu(data));
			Assert.Equal(KeyCode.K, KeyboardLayoutSchemes.GetHotKey(K.ResetCamera));

			var click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
			layouts.commandPanelGrid.transform.Find("Button0").GetComponent<LayoutKeybindingButton>().OnPointerClick(click);
			// Both keys go down before one frame is stepped.
			Engine.PressKey(KeyCode.J);
			Engine.PressKey(KeyCode.K);
			Engine.Step(1f / 60f);
			Engine.ReleaseKey(KeyCode.J);
			Engine.ReleaseKey(KeyCode.K);
			Assert.Equal("KeyJ", KeyOf(layouts, "Button0").text);
			// K was never bound, so ResetCamera keeps it in both lookups.
			Assert.Equal(KeyCode.K, KeyboardLayoutSchemes.GetHotKey(K.ResetCamera));
			Assert.Equal(K.ResetCamera, KeyboardLayoutSchemes.GetCommandByKeyCode(KeyCode.K));
			Engine.Reset();
		}

		[Fact]
		public void FactoryKeysCannotBeReboundAndKeepTheirSharedKeys()
		{
			Start();
			KeyCode factoryKey = KeyboardLayoutSchemes.GetHotKey(K.Factory01);
			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.Factory01, KeyCode.J);
			Assert.Equal(factoryKey, KeyboardLayoutSchemes.GetHotKey(K.Factory01));
			// Factory commands are hidden from this lookup, so it answers None even though the
			// command has a key.
			Assert.Equal(KeyCode.None, KeyboardLayoutSchemes.GetKeyCodeByCommand(K.Factory01));

			// Q serves CommandPanel11 and Factory01; taking it for another command leaves the factory key.
			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.CommandPanel02, KeyCode.Q);
			Assert.Equal(KeyCode.None, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel11));
			// Q is taken from CommandPanel11 only, and Factory01 keeps it.
			Assert.Equal(KeyCode.Q, KeyboardLayoutSchemes.GetHotKey(K.Factory01));
		}
	}
}
