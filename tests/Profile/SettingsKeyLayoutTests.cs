using UnityEngine;
using Xunit;
using K = KeyboardCommand;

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
			KeyboardLayoutSchemes.StoreOriginalSettings();

			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.CommandPanel02, KeyCode.S);
			Assert.Equal(KeyCode.S, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel02));
			Assert.Equal(KeyCode.None, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel01));
			Assert.Equal(K.CommandPanel02, KeyboardLayoutSchemes.GetCommandByKeyCode(KeyCode.S));
			Assert.False(KeyboardLayoutSchemes.IsCurrentBindingsTheDefault());
			Assert.True(KeyboardLayoutSchemes.IsKeyboardSettingsChanged());

			// Switching the scheme selects the other profile's bindings (the second column).
			ControlSettings.keyboardLayoutScheme = KeyboardLayoutScheme.SuddenStrike;
			Assert.Equal(KeyCode.Q, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel01));
			Assert.True(KeyboardLayoutSchemes.IsCurrentBindingsTheDefault());

			KeyboardLayoutSchemes.ResetOriginalSettings();
			Assert.Equal(KeyboardLayoutScheme.Classic, ControlSettings.keyboardLayoutScheme);
			Assert.Equal(KeyCode.S, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel01));
			Assert.Equal(KeyCode.M, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel02));
			Assert.False(KeyboardLayoutSchemes.IsKeyboardSettingsChanged());

			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.CommandPanel02, KeyCode.J);
			KeyboardLayoutSchemes.SetToDefault();
			Assert.True(KeyboardLayoutSchemes.IsCurrentBindingsTheDefault());
		}

		[Fact]
		public void FactoryKeysCannotBeReboundAndKeepTheirSharedKeys()
		{
			Start();
			KeyCode factoryKey = KeyboardLayoutSchemes.GetHotKey(K.Factory01);
			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.Factory01, KeyCode.J);
			Assert.Equal(factoryKey, KeyboardLayoutSchemes.GetHotKey(K.Factory01));
			Assert.Equal(KeyCode.None, KeyboardLayoutSchemes.GetKeyCodeByCommand(K.Factory01));

			// Q serves CommandPanel11 and Factory01; taking it for another command leaves the factory key.
			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.CommandPanel02, KeyCode.Q);
			Assert.Equal(KeyCode.None, KeyboardLayoutSchemes.GetHotKey(K.CommandPanel11));
			Assert.Equal(KeyCode.Q, KeyboardLayoutSchemes.GetHotKey(K.Factory01));
		}
	}
}
