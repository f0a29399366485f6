using UnityEngine;
using Xunit;
using K = KeyboardCommand;

namespace Tests
{
	public class SettingsFactoryConfirmKeyTests
	{
		// FactoryConfirm (value 34) is a factory command like Factory01..FactoryCancel: it is hidden
		// from the rebinding lookups, and taking its key (B in the Classic layout) leaves it bound.
		[Fact]
		public void FactoryConfirmIsHiddenFromRebindingAndKeepsItsKey()
		{
			ProfileKit.FreshWorld();
			ControlSettings.keyboardLayoutScheme = KeyboardLayoutScheme.Classic;
			ProfileKit.StartProfile();
			Assert.Equal(KeyCode.B, KeyboardLayoutSchemes.GetHotKey(K.FactoryConfirm));
			Assert.Equal(KeyCode.None, KeyboardLayoutSchemes.GetKeyCodeByCommand(K.FactoryConfirm));
			Assert.Equal(K.None, KeyboardLayoutSchemes.GetCommandByKeyCode(KeyCode.B));

			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(K.PauseMode, KeyCode.B);
			Assert.Equal(KeyCode.B, KeyboardLayoutSchemes.GetHotKey(K.PauseMode));
			Assert.Equal(KeyCode.B, KeyboardLayoutSchemes.GetHotKey(K.FactoryConfirm));
		}
	}
}
