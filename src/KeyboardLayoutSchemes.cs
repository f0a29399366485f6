/*
 * Holds the built-in key tables for game commands and the helpers that read and edit the player's
 * active bindings on the PlayerProfile singleton. Defaults come from the schemes table, one column
 * per KeyboardLayoutScheme value: SetToDefault copies a column into the profile, and
 * IsCurrentBindingsTheDefault compares the profile against one. Lookups run both ways, from
 * command or button type to key and from key back to command. Factory commands (values 20 to 34)
 * are left out of reverse lookup and rebinding, so they can share keys with command-panel slots.
 * StoreOriginalSettings must run before IsKeyboardSettingsChanged, ResetOriginalSettings or
 * ResetOneKeyboardLayoutScheme, because those read the snapshot it takes. The static constructor
 * turns every key code that has no localisation entry into an unbindable key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class KeyboardLayoutSchemes
{
	/// <summary>
	/// Boundary used by GetCommandNameByKeyboardCommand: command-panel values below 15 are numbered
	/// from 1 as ordinary slots, and values from 15 up are numbered from 1 again, so value 15 reads
	/// as 1 and value 19 as 5.
	/// </summary>
	public const int tabsIndex = 15;
	/// <summary>
	/// Also the first integer value that IsFactoryButton and GetKeyBindingsWithoutFactory treat as
	/// a factory command; both take the range from this value up to 34 inclusive.
	/// </summary>
	public const int commandPositionCount = 20;

	/// <summary>
	/// Filled once by the static constructor. It is sized by the number of
	/// InGameUI.CommandButtonType values but indexed by casting each index to KeyboardCommand, and
	/// TryGetValue leaves the slot null for a command absent from schemes.
	/// </summary>
	private static KeyCode[][] schemesArray;
	/// <summary>
	/// Snapshot of the two binding profiles, slot 0 and slot 1, taken by StoreOriginalSettings;
	/// both slots stay null until that call, so IsKeyboardSettingsChanged and the reset methods
	/// throw if they run first.
	/// </summary>
	private static Dictionary<KeyboardCommand, KeyCode>[] originalKeyBindings = new Dictionary<KeyboardCommand, KeyCode>[2];
	/// <summary>
	/// Layout scheme captured together with the snapshot and restored only by
	/// ResetOriginalSettings.
	/// </summary>
	private static KeyboardLayoutScheme originalKeyboardLayoutScheme;

	/// <summary>
	/// Default keys per command: array element 0 and element 1 are the keys for the layout scheme
	/// whose integer value is 0 or 1, read by GetScheme. In column 1 the factory keys Q, W, E, R,
	/// T, A, S, D, F, G, Z, X, C, V and B repeat the keys of CommandPanel01 to CommandPanel15, and
	/// in column 0 CommandPanel12 and SignalAttack both use H. Commands missing here, such as None,
	/// get no default binding.
	/// </summary>
	internal static Dictionary<KeyboardCommand, KeyCode[]> schemes = new Dictionary<KeyboardCommand, KeyCode[]>
	{
		{
			KeyboardCommand.CommandPanel01,
			new KeyCode[]
			{
				KeyCode.S,
				KeyCode.Q
			}
		},

		{
			KeyboardCommand.CommandPanel02,
			new KeyCode[]
			{
				KeyCode.M,
				KeyCode.W
			}
		},

		{
			KeyboardCommand.CommandPanel03,
			new KeyCode[]
			{
				KeyCode.R,
				KeyCode.E
			}
		},

		{
			KeyboardCommand.CommandPanel04,
			new KeyCode[]
			{
				KeyCode.G,
				KeyCode.R
			}
		},

		{
			KeyboardCommand.CommandPanel05,
			new KeyCode[]
			{
				KeyCode.A,
				KeyCode.T
			}
		},

		{
			KeyboardCommand.CommandPanel06,
			new KeyCode[]
			{
				KeyCode.W,
				KeyCode.A
			}
		},

		{
			KeyboardCommand.CommandPanel07,
			new KeyCode[]
			{
				KeyCode.E,
				KeyCode.S
			}
		},

		{
			KeyboardCommand.CommandPanel08,
			new KeyCode[]
			{
				KeyCode.C,
				KeyCode.D
			}
		},

		{
			KeyboardCommand.CommandPanel09,
			new KeyCode[]
			{
				KeyCode.D,
				KeyCode.F
			}
		},

		{
			KeyboardCommand.CommandPanel10,
			new KeyCode[]
			{
				KeyCode.F,
				KeyCode.G
			}
		},

		{
			KeyboardCommand.CommandPanel11,
			new KeyCode[]
			{
				KeyCode.Q,
				KeyCode.Z
			}
		},

		{
			KeyboardCommand.CommandPanel12,
			new KeyCode[]
			{
				KeyCode.H,
				KeyCode.X
			}
		},

		{
			KeyboardCommand.CommandPanel13,
			new KeyCode[]
			{
				KeyCode.X,
				KeyCode.C
			}
		},
		
		{
			KeyboardCommand.CommandPanel14,
			new KeyCode[]
			{
				KeyCode.V,
				KeyCode.V
			}
		},
		
		{
			KeyboardCommand.CommandPanel15,
			new KeyCode[]
			{
				KeyCode.Y,
				KeyCode.B
			}
		},

		{
			KeyboardCommand.CommandPanel16,
			new KeyCode[]
			{
				KeyCode.F1,
				KeyCode.F1
			}
		},

		{
			KeyboardCommand.CommandPanel17,
			new KeyCode[]
			{
				KeyCode.F2,
				KeyCode.F2
			}
		},

		{
			KeyboardCommand.CommandPanel18,
			new KeyCode[]
			{
				KeyCode.F3,
				KeyCode.F3
			}
		},

		{
			KeyboardCommand.CommandPanel19,
			new KeyCode[]
			{
				KeyCode.F4,
				KeyCode.F4
			}
		},

		{
			KeyboardCommand.CommandPanel20,
			new KeyCode[]
			{
				KeyCode.F5,
				KeyCode.F5
			}
		},

		{
			KeyboardCommand.Factory01,
			new KeyCode[]
			{
				KeyCode.Q,
				KeyCode.Q
			}
		},

		{
			KeyboardCommand.Factory02,
			new KeyCode[]
			{
				KeyCode.W,
				KeyCode.W
			}
		},

		{
			KeyboardCommand.Factory03,
			new KeyCode[]
			{
				KeyCode.E,
				KeyCode.E
			}
		},

		{
			KeyboardCommand.Factory04,
			new KeyCode[]
			{
				KeyCode.R,
				KeyCode.R
			}
		},

		{
			KeyboardCommand.Factory05,
			new KeyCode[]
			{
				KeyCode.T,
				KeyCode.T
			}
		},

		{
			KeyboardCommand.Factory06,
			new KeyCode[]
			{
				KeyCode.A,
				KeyCode.A
			}
		},

		{
			KeyboardCommand.Factory07,
			new KeyCode[]
			{
				KeyCode.S,
				KeyCode.S
			}
		},

		{
			KeyboardCommand.Factory08,
			new KeyCode[]
			{
				KeyCode.D,
				KeyCode.D
			}
		},

		{
			KeyboardCommand.Factory09,
			new KeyCode[]
			{
				KeyCode.F,
				KeyCode.F
			}
		},

		{
			KeyboardCommand.Factory10,
			new KeyCode[]
			{
				KeyCode.G,
				KeyCode.G
			}
		},

		{
			KeyboardCommand.Factory11,
			new KeyCode[]
			{
				KeyCode.Z,
				KeyCode.Z
			}
		},

		{
			KeyboardCommand.Factory12,
			new KeyCode[]
			{
				KeyCode.X,
				KeyCode.X
			}
		},

		{
			KeyboardCommand.Factory13,
			new KeyCode[]
			{
				KeyCode.C,
				KeyCode.C
			}
		},

		{
			KeyboardCommand.FactoryCancel,
			new KeyCode[]
			{
				KeyCode.V,
				KeyCode.V
			}
		},
		{
			KeyboardCommand.FactoryConfirm,
			new KeyCode[]
			{
				KeyCode.B,
				KeyCode.B
			}
		},

		{
			KeyboardCommand.ScrollUp,
			new KeyCode[]
			{
				KeyCode.UpArrow,
				KeyCode.UpArrow
			}
		},

		{
			KeyboardCommand.ScrollDown,
			new KeyCode[]
			{
				KeyCode.DownArrow,
				KeyCode.DownArrow
			}
		},

		{
			KeyboardCommand.ScrollLeft,
			new KeyCode[]
			{
				KeyCode.LeftArrow,
				KeyCode.LeftArrow
			}
		},

		{
			KeyboardCommand.ScrollRight,
			new KeyCode[]
			{
				KeyCode.RightArrow,
				KeyCode.RightArrow
			}
		},

		{
			KeyboardCommand.RotateLeft,
			new KeyCode[]
			{
				KeyCode.I,
				KeyCode.I
			}
		},

		{
			KeyboardCommand.RotateRight,
			new KeyCode[]
			{
				KeyCode.O,
				KeyCode.O
			}
		},

		{
			KeyboardCommand.ResetCamera,
			new KeyCode[]
			{
				KeyCode.K,
				KeyCode.K
			}
		},

		{
			KeyboardCommand.PauseMode,
			new KeyCode[]
			{
				KeyCode.Space,
				KeyCode.Space
			}
		},

		{
			KeyboardCommand.QuickSave,
			new KeyCode[]
			{
				KeyCode.F7,
				KeyCode.F7
			}
		},

		{
			KeyboardCommand.QuickLoad,
			new KeyCode[]
			{
				KeyCode.F9,
				KeyCode.F9
			}
		},

		{
			KeyboardCommand.Signal,
			new KeyCode[]
			{
				KeyCode.L,
				KeyCode.L
			}
		},

		{
			KeyboardCommand.SignalAttack,
			new KeyCode[]
			{
				KeyCode.H,
				KeyCode.H
			}
		},

		{
			KeyboardCommand.SignalDefense,
			new KeyCode[]
			{
				KeyCode.J,
				KeyCode.J
			}
		},

		{
			KeyboardCommand.SubselectGeneral,
			new KeyCode[]
			{
				KeyCode.Tab,
				KeyCode.Tab
			}
		},

		{
			KeyboardCommand.MinorRequest,
			new KeyCode[]
			{
				KeyCode.F10,
				KeyCode.F10
			}
		},
		{
			KeyboardCommand.MajorRequest,
			new KeyCode[]
			{
				KeyCode.F11,
				KeyCode.F11
			}
		}
	};

	/// <summary>
	/// Maps each command to the button types its key can trigger; a panel slot lists every button
	/// type that may appear in that position, so CommandPanel05 covers both AttackButton and
	/// FocusTargetButton. GetHotkey searches these arrays in reverse, so a button type listed under
	/// two commands resolves to whichever entry is met first.
	/// </summary>
	internal static Dictionary<KeyboardCommand, InGameUI.CommandButtonType[]> KeyboardCommandToButtonType = new Dictionary<KeyboardCommand, InGameUI.CommandButtonType[]>
	{
		{
			KeyboardCommand.None,
			new InGameUI.CommandButtonType[] { }
		},
		{
			KeyboardCommand.CommandPanel01,
			new[] { InGameUI.CommandButtonType.StopButton }
		},
		{
			KeyboardCommand.CommandPanel02,
			new[] { InGameUI.CommandButtonType.MoveButton }
		},
		{
			KeyboardCommand.CommandPanel03,
			new[] { InGameUI.CommandButtonType.RotateButton }
		},
		{
			KeyboardCommand.CommandPanel04,
			new[] { InGameUI.CommandButtonType.AttackGroundButton }
		},
		{
			KeyboardCommand.CommandPanel05,
			new[]
			{
				InGameUI.CommandButtonType.AttackButton,
				InGameUI.CommandButtonType.FocusTargetButton
			}
		},
		{
			KeyboardCommand.CommandPanel06,
			new[]
			{
				InGameUI.CommandButtonType.LayButton,
				InGameUI.CommandButtonType.StandButton,
				InGameUI.CommandButtonType.BackMoveButton
			}
		},
		{
			KeyboardCommand.CommandPanel07,
			new[]
			{
				InGameUI.CommandButtonType.UnloadPassengersButton,
				InGameUI.CommandButtonType.UnloadAllButton,
				InGameUI.CommandButtonType.LoadButton,
				InGameUI.CommandButtonType.UnloadToPointButton,
				InGameUI.CommandButtonType.FlakBarrageButton
			}
		},
		{
			KeyboardCommand.CommandPanel08,
			new[]
			{
				InGameUI.CommandButtonType.SatchelChargeButton,
				InGameUI.CommandButtonType.OpenHatchButton,
				InGameUI.CommandButtonType.CloseHatchButton,
				InGameUI.CommandButtonType.DetonateTNTButton,
				InGameUI.CommandButtonType.DisarmMineButton,
				InGameUI.CommandButtonType.SeaMineButton
			}
		},
		{
			KeyboardCommand.CommandPanel09,
			new[]
			{
				InGameUI.CommandButtonType.DeployHeavyGunButton,
				InGameUI.CommandButtonType.UndeployHeavyGunButton,
				InGameUI.CommandButtonType.RAMButton,
				InGameUI.CommandButtonType.LaunchTorpedoButton
			}
		},
		{
			KeyboardCommand.CommandPanel10,
			new[]
			{
				InGameUI.CommandButtonType.FortifiedButton,
				InGameUI.CommandButtonType.DigInButton,
				InGameUI.CommandButtonType.ScatterButton
			}
		},
		{
			KeyboardCommand.CommandPanel11,
			new[]
			{
				InGameUI.CommandButtonType.OffensiveButton
			}
		},
		{
			KeyboardCommand.CommandPanel12,
			new[]
			{
				InGameUI.CommandButtonType.SmokeGrenadeTank,
				InGameUI.CommandButtonType.SmokeGrenadeSoldier,
				InGameUI.CommandButtonType.AmmoResupplyButton,
				InGameUI.CommandButtonType.HealingButton,
				InGameUI.CommandButtonType.MedicineHealButton,
				InGameUI.CommandButtonType.RepairButton,
				InGameUI.CommandButtonType.DeployFighterButton
			}
		},
		{
			KeyboardCommand.CommandPanel13,
			new[]
			{
				InGameUI.CommandButtonType.PanzerfaustButton,
				InGameUI.CommandButtonType.GrenadeATButton,
				InGameUI.CommandButtonType.LayTNTButton,
				InGameUI.CommandButtonType.LayMineButton,
				InGameUI.CommandButtonType.LayMine2Button,
				InGameUI.CommandButtonType.DemolishButton,
				InGameUI.CommandButtonType.RequestTowButton,
				InGameUI.CommandButtonType.TowButton,
				InGameUI.CommandButtonType.RescueTowButton,
				InGameUI.CommandButtonType.RequestRescueTowButton,
				InGameUI.CommandButtonType.FuelResupplyButton,
				InGameUI.CommandButtonType.BridgeDeployButton,
				InGameUI.CommandButtonType.DeployBomberButton,
				InGameUI.CommandButtonType.BanzaiChargeButton
			}
		},
		{
			KeyboardCommand.CommandPanel14,
			new[]
			{
				InGameUI.CommandButtonType.AttackWithAPCRButton,
				InGameUI.CommandButtonType.AttackWithImprovedHEButton,
				InGameUI.CommandButtonType.AttackWithFirepower2Button,
				InGameUI.CommandButtonType.GrenadeButton,
				InGameUI.CommandButtonType.DeployTorpedoBomberButton,
				InGameUI.CommandButtonType.FragGrenadesButton,
				InGameUI.CommandButtonType.ReinforceButton
			}
		},
		{
			KeyboardCommand.CommandPanel15,
			new[]
			{
				InGameUI.CommandButtonType.MedkitButton,
				InGameUI.CommandButtonType.RepairkitButton,
				InGameUI.CommandButtonType.TransferSupplyButton
			}
		},
		{
			KeyboardCommand.CommandPanel16,
			new[]
			{
				InGameUI.CommandButtonType.ArtilleryButton,
			    InGameUI.CommandButtonType.ArtilleryBarrageButton
			}
		},
		{
			KeyboardCommand.CommandPanel17,
			new[]
			{
				InGameUI.CommandButtonType.TacBomberButton
			}
		},
		{
			KeyboardCommand.CommandPanel18,
			new[]
			{
				InGameUI.CommandButtonType.ReconButton
			}
		},
		{
			KeyboardCommand.CommandPanel19,
			new[]
			{
				InGameUI.CommandButtonType.HeavyBomberButton
			}
		},
		{
			KeyboardCommand.CommandPanel20,
			new[]
			{
				InGameUI.CommandButtonType.ParatrooperPlaneButton
			}
		},

		// building panel
		{
			KeyboardCommand.Factory01,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton01
			}
		},
		{
			KeyboardCommand.Factory02,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton02
			}
		},
		{
			KeyboardCommand.Factory03,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton03
			}
		},
		{
			KeyboardCommand.Factory04,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton04
			}
		},
		{
			KeyboardCommand.Factory05,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton05
			}
		},
		{
			KeyboardCommand.Factory06,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton06
			}
		},
		{
			KeyboardCommand.Factory07,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton07
			}
		},
		{
			KeyboardCommand.Factory08,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton08
			}
		},
		{
			KeyboardCommand.Factory09,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton09
			}
		},
		{
			KeyboardCommand.Factory10,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton10
			}
		},
		{
			KeyboardCommand.Factory11,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton11
			}
		},
		{
			KeyboardCommand.Factory12,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton12
			}
		},
		{
			KeyboardCommand.Factory13,
			new[]
			{
				InGameUI.CommandButtonType.FactoryButton13
			}
		},
		{
			KeyboardCommand.FactoryCancel,
			new[]
			{
				InGameUI.CommandButtonType.FactoryCancelButton
			}
		},
		{
			KeyboardCommand.FactoryConfirm,
			new[]
			{
				InGameUI.CommandButtonType.FactoryConfirmButton
			}
		}
	};

	/// <summary>
	/// Localisation keys for key names. The key set also decides which keys can be bound, because
	/// the static constructor adds every KeyCode missing here to unbindableKeys. Every key used in
	/// either default column has an entry, and the None entry keeps GetLocalizationForKeyCommand
	/// from throwing when GetHotKey falls back to None.
	/// </summary>
	internal static Dictionary<KeyCode, string> keyCodesAndLocalisationKeys = new Dictionary<KeyCode, string>
	{
		{KeyCode.None, String.Empty},
		{
			KeyCode.Backspace,
			"KeyboardBackspace"
		},
		{
			KeyCode.Delete,
			"KeyboardDelete"
		},
		{
			KeyCode.Tab,
			"KeyboardTab"
		},
		{
			KeyCode.Clear,
			"KeyboardClear"
		},
		{
			KeyCode.Pause,
			"KeyboardPause"
		},
		{
			KeyCode.Escape,
			"KeyboardEscape"
		},
		{
			KeyCode.Space,
			"KeyboardSpace"
		},
		{
			KeyCode.Keypad0,
			"KeyboardNumpad0"
		},
		{
			KeyCode.Keypad1,
			"KeyboardNumpad1"
		},
		{
			KeyCode.Keypad2,
			"KeyboardNumpad2"
		},
		{
			KeyCode.Keypad3,
			"KeyboardNumpad3"
		},
		{
			KeyCode.Keypad4,
			"KeyboardNumpad4"
		},
		{
			KeyCode.Keypad5,
			"KeyboardNumpad5"
		},
		{
			KeyCode.Keypad6,
			"KeyboardNumpad6"
		},
		{
			KeyCode.Keypad7,
			"KeyboardNumpad7"
		},
		{
			KeyCode.Keypad8,
			"KeyboardNumpad8"
		},
		{
			KeyCode.Keypad9,
			"KeyboardNumpad9"
		},
		{
			KeyCode.KeypadPeriod,
			"KeypadPeriod"
		},
		{
			KeyCode.KeypadDivide,
			"KeypadDivide"
		},
		{
			KeyCode.KeypadMultiply,
			"KeypadMultiply"
		},
		{
			KeyCode.KeypadMinus,
			"KeypadMinus"
		},
		{
			KeyCode.KeypadPlus,
			"KeypadPlus"
		},
		{
			KeyCode.KeypadEnter,
			"KeyboardNumpadEnter"
		},
		{
			KeyCode.KeypadEquals,
			"KeypadEquals"
		},
		{
			KeyCode.UpArrow,
			"KeyboardUpArrow"
		},
		{
			KeyCode.DownArrow,
			"KeyboardDownArrow"
		},
		{
			KeyCode.RightArrow,
			"KeyboardRightArrow"
		},
		{
			KeyCode.LeftArrow,
			"KeyboardLeftArrow"
		},
		{
			KeyCode.Insert,
			"KeyboardInsert"
		},
		{
			KeyCode.Home,
			"KeyboardHome"
		},
		{
			KeyCode.End,
			"KeyboardEnd"
		},
		{
			KeyCode.PageUp,
			"KeyboardPageUp"
		},
		{
			KeyCode.PageDown,
			"KeyboardPageDown"
		},
		{
			KeyCode.F1,
			"F1"
		},
		{
			KeyCode.F2,
			"F2"
		},
		{
			KeyCode.F3,
			"F3"
		},
		{
			KeyCode.F4,
			"F4"
		},
		{
			KeyCode.F5,
			"F5"
		},
		{
			KeyCode.F6,
			"F6"
		},
		{
			KeyCode.F7,
			"F7"
		},
		{
			KeyCode.F8,
			"F8"
		},
		{
			KeyCode.F9,
			"F9"
		},
		{
			KeyCode.F10,
			"F10"
		},
		{
			KeyCode.F11,
			"F11"
		},
		{
			KeyCode.F12,
			"F12"
		},
		{
			KeyCode.F13,
			"F13"
		},
		{
			KeyCode.F14,
			"F14"
		},
		{
			KeyCode.F15,
			"F15"
		},
		{
			KeyCode.Exclaim,
			"Exclaim"
		},
		{
			KeyCode.DoubleQuote,
			"DoubleQuote"
		},
		{
			KeyCode.Hash,
			"Hash"
		},
		{
			KeyCode.Dollar,
			"Dollar"
		},
		{
			KeyCode.Ampersand,
			"Ampersand"
		},
		{
			KeyCode.Quote,
			"Quote"
		},
		{
			KeyCode.LeftParen,
			"LeftParen"
		},
		{
			KeyCode.RightParen,
			"RightParen"
		},
		{
			KeyCode.Asterisk,
			"Asterisk"
		},
		{
			KeyCode.Plus,
			"Plus"
		},
		{
			KeyCode.Comma,
			"Comma"
		},
		{
			KeyCode.Minus,
			"Minus"
		},
		{
			KeyCode.Period,
			"Period"
		},
		{
			KeyCode.Slash,
			"Slash"
		},
		{
			KeyCode.Colon,
			"Colon"
		},
		{
			KeyCode.Semicolon,
			"Semicolon"
		},
		{
			KeyCode.Less,
			"Less"
		},
		{
			KeyCode.Equals,
			"Equals"
		},
		{
			KeyCode.Greater,
			"Greater"
		},
		{
			KeyCode.Question,
			"Question"
		},
		{
			KeyCode.At,
			"At"
		},
		{
			KeyCode.LeftBracket,
			"LeftBracket"
		},
		{
			KeyCode.Backslash,
			"Backslash"
		},
		{
			KeyCode.RightBracket,
			"RightBracket"
		},
		{
			KeyCode.Caret,
			"Caret"
		},
		{
			KeyCode.Underscore,
			"Underscore"
		},
		{
			KeyCode.BackQuote,
			"BackQuote"
		},
		{
			KeyCode.A,
			"KeyA"
		},
		{
			KeyCode.B,
			"KeyB"
		},
		{
			KeyCode.C,
			"KeyC"
		},
		{
			KeyCode.D,
			"KeyD"
		},
		{
			KeyCode.E,
			"KeyE"
		},
		{
			KeyCode.F,
			"KeyF"
		},
		{
			KeyCode.G,
			"KeyG"
		},
		{
			KeyCode.H,
			"KeyH"
		},
		{
			KeyCode.I,
			"KeyI"
		},
		{
			KeyCode.J,
			"KeyJ"
		},
		{
			KeyCode.K,
			"KeyK"
		},
		{
			KeyCode.L,
			"KeyL"
		},
		{
			KeyCode.M,
			"KeyM"
		},
		{
			KeyCode.N,
			"KeyN"
		},
		{
			KeyCode.O,
			"KeyO"
		},
		{
			KeyCode.P,
			"KeyP"
		},
		{
			KeyCode.Q,
			"KeyQ"
		},
		{
			KeyCode.R,
			"KeyR"
		},
		{
			KeyCode.S,
			"KeyS"
		},
		{
			KeyCode.T,
			"KeyT"
		},
		{
			KeyCode.U,
			"KeyU"
		},
		{
			KeyCode.V,
			"KeyV"
		},
		{
			KeyCode.W,
			"KeyW"
		},
		{
			KeyCode.X,
			"KeyX"
		},
		{
			KeyCode.Y,
			"KeyY"
		},
		{
			KeyCode.Z,
			"KeyZ"
		},
		{
			KeyCode.Numlock,
			"KeyboardNumlock"
		},
		{
			KeyCode.CapsLock,
			"KeyboardCapsLock"
		},
		{
			KeyCode.ScrollLock,
			"KeyboardScrollLock"
		},
		{
			KeyCode.Help,
			"KeyboardHelp"
		},
		{
			KeyCode.Print,
			"KeyboardPrint"
		},
		{
			KeyCode.SysReq,
			"KeyboardSysReq"
		},
		{
			KeyCode.Break,
			"KeyboardBreak"
		},
		{
			KeyCode.Menu,
			"KeyboardMenu"
		},
		{
			KeyCode.Mouse3,
			"KeyboardMouse3"
		},
		{
			KeyCode.Mouse4,
			"KeyboardMouse4"
		},
		{
			KeyCode.Mouse5,
			"KeyboardMouse5"
		},
		{
			KeyCode.Mouse6,
			"KeyboardMouse6"
		}
	};

	/// <summary>
	/// Keys that IsBannedKeyDown reports. Modifier keys, Escape and the first three mouse buttons
	/// are listed here directly, and the static constructor appends every other unmapped KeyCode
	/// value. Duplicates do no harm because the check stops at the first pressed key.
	/// </summary>
	internal static List<KeyCode> unbindableKeys = new List<KeyCode>
	{
		KeyCode.RightShift,
		KeyCode.LeftShift,
		KeyCode.RightControl,
		KeyCode.LeftControl,
		KeyCode.RightAlt,
		KeyCode.LeftAlt,
		KeyCode.LeftCommand,
		KeyCode.LeftCommand,
		KeyCode.LeftWindows,
		KeyCode.RightCommand,
		KeyCode.RightCommand,
		KeyCode.RightWindows,
		KeyCode.AltGr,
		KeyCode.Escape,
		KeyCode.Mouse0,
		KeyCode.Mouse1,
		KeyCode.Mouse2,
		KeyCode.LeftShift,
		KeyCode.RightShift,
		KeyCode.LeftAlt,
		KeyCode.RightAlt,
		KeyCode.LeftControl,
		KeyCode.RightControl
	};

	/// <summary>
	/// Localisation keys for command labels. Panel slots 01 to 15 share one key and slots 16 to 20
	/// share another; GetCommandNameByKeyboardCommand appends the slot number. Factory commands and
	/// the request commands have no entry, so their label is empty.
	/// </summary>
	internal static Dictionary<KeyboardCommand, string> commandNames = new Dictionary<KeyboardCommand, string>
	{
		{KeyboardCommand.CommandPanel01, "CommandButton"},
		{KeyboardCommand.CommandPanel02, "CommandButton"},
		{KeyboardCommand.CommandPanel03, "CommandButton"},
		{KeyboardCommand.CommandPanel04, "CommandButton"},
		{KeyboardCommand.CommandPanel05, "CommandButton"},
		{KeyboardCommand.CommandPanel06, "CommandButton"},
		{KeyboardCommand.CommandPanel07, "CommandButton"},
		{KeyboardCommand.CommandPanel08, "CommandButton"},
		{KeyboardCommand.CommandPanel09, "CommandButton"},
		{KeyboardCommand.CommandPanel10, "CommandButton"},
		{KeyboardCommand.CommandPanel11, "CommandButton"},
		{KeyboardCommand.CommandPanel12, "CommandButton"},
		{KeyboardCommand.CommandPanel13, "CommandButton"},
		{KeyboardCommand.CommandPanel14, "CommandButton"},
		{KeyboardCommand.CommandPanel15, "CommandButton"},
		{KeyboardCommand.CommandPanel16, "TabBtn"},
		{KeyboardCommand.CommandPanel17, "TabBtn"},
		{KeyboardCommand.CommandPanel18, "TabBtn"},
		{KeyboardCommand.CommandPanel19, "TabBtn"},
		{KeyboardCommand.CommandPanel20, "TabBtn"},
		{KeyboardCommand.ScrollUp, "ScrollUp"},
		{KeyboardCommand.ScrollDown, "ScrollDown"},
		{KeyboardCommand.ScrollLeft, "ScrollLeft"},
		{KeyboardCommand.ScrollRight, "ScrollRight"},
		{KeyboardCommand.RotateLeft, "RotateLeft"},
		{KeyboardCommand.RotateRight, "RotateRight"},
		{KeyboardCommand.ResetCamera, "InGameMenu"},
		{KeyboardCommand.PauseMode, "PauseMode"},
		{KeyboardCommand.QuickSave, "QuickSave"},
		{KeyboardCommand.QuickLoad, "QuickLoad"},
		{KeyboardCommand.Signal, "Signal"},
		{KeyboardCommand.SignalAttack, "SignalAttack"},
		{KeyboardCommand.SignalDefense, "SignalDefense"},
		{KeyboardCommand.SubselectGeneral, "SubselectGeneral"}
	};

	/// <summary>
	/// Runs once before the class is first used and after the field initialisers above, so schemes
	/// and keyCodesAndLocalisationKeys are already filled when it reads them.
	/// </summary>
	static KeyboardLayoutSchemes()
	{
		var length = Enum.GetValues(typeof(InGameUI.CommandButtonType)).Length;
		schemesArray = new KeyCode[length][];
		for (int i = 0; i < length; i++)
		{
			// TryGetValue writes the array reference into the slot, or null when the cast value is
			// not a key of schemes.
			schemes.TryGetValue((KeyboardCommand)i, out schemesArray[i]);
		}

		// Escape has a localisation entry, so this loop does not add it; it is unbindable only
		// because the list above already names it.
		foreach (KeyCode kc in Enum.GetValues(typeof(KeyCode)))
		{
			if (keyCodesAndLocalisationKeys.ContainsKey(kc)) continue;
			unbindableKeys.Add(kc);
		}
    }

    internal static void SetToDefault()
    {
		// Builds a new dictionary from the column for the current layout scheme, so later edits to
		// the profile do not change schemes.
		MetaGameSingleton<PlayerProfile>.instance.KeyBindings = GetScheme(ControlSettings.keyboardLayoutScheme);
    }
	
    /// <summary>
    /// Forward lookup for one command in the active bindings. A missing command is logged as an
    /// error and yields KeyCode.None instead of throwing, unlike GetKey and GetKeyDown.
    /// </summary>
    internal static KeyCode GetHotKey(KeyboardCommand kc)
	{
		KeyCode code;
		try
		{
			code = MetaGameSingleton<PlayerProfile>.instance.KeyBindings[kc];
		}
		catch (KeyNotFoundException)
		{
			Debug.LogError("KeyboardLayoutSchemes: Button: " + kc + " has no hotkey assigned!");
			return KeyCode.None;
		}

		return code;
	}

	/// <summary>
	/// Works from a button type rather than a command: it finds the command whose
	/// KeyboardCommandToButtonType array contains the button, then reads that command's active key.
	/// A missing key yields KeyCode.None without logging.
	/// </summary>
	internal static KeyCode GetHotkey(InGameUI.CommandButtonType button)
	{
		KeyCode code;
		try
		{
			// If no array contains the button, FirstOrDefault returns a default pair whose Key is
			// the zero value of KeyboardCommand, and the next line looks up that value.
			var kc = KeyboardCommandToButtonType.FirstOrDefault(entry => entry.Value.Contains(button)).Key;
			code = MetaGameSingleton<PlayerProfile>.instance.KeyBindings[kc];
		}
		catch (KeyNotFoundException)
		{
			return KeyCode.None;
		}
		return code;
	}

	/// <summary>
	/// True only when a visible UI button of this type sits in a slot from Button00 through
	/// Button19S and its hotkey went down this frame. Hidden buttons never fire, so a key shared by
	/// several button types acts only for the ones shown.
	/// </summary>
	internal static bool GetHotkeyDown(InGameUI.CommandButtonType button)
	{
		for (int i = (int) InGameUI.DefaultCommandButtonType.Button00; i <= (int) InGameUI.DefaultCommandButtonType.Button19S; i++)
		{
			if (!MetaGameSingleton<InGameUI>.instance.buttons[i].visible) continue; 
			if (MetaGameSingleton<InGameUI>.instance.buttons[i].type == button)
			{
				// The first visible match decides the result; later slots holding the same type
				// are not checked.
				return Input.GetKeyDown(GetHotkey(button));
			}
		}
		return false;
	}

	/// <summary>
	/// Direct indexer: throws KeyNotFoundException when the command has no entry in the active
	/// bindings.
	/// </summary>
	internal static bool GetKey(KeyboardCommand command)
	{
		return Input.GetKey(MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command]);
	}

	/// <summary>
	/// Same lookup as GetKey, but true only in the frame the key goes down.
	/// </summary>
	internal static bool GetKeyDown(KeyboardCommand command)
	{
		return Input.GetKeyDown(MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command]);
	}

	/// <summary>
	/// Builds a command-to-key dictionary from one column of schemes. The scheme's integer value is
	/// used as the array index, so only the values 0 and 1 work and any other value throws
	/// IndexOutOfRangeException. For example, value 1 gives CommandPanel01 = Q and Factory01 = Q.
	/// </summary>
	internal static Dictionary<KeyboardCommand, KeyCode> GetScheme(KeyboardLayoutScheme schemeType)
	{
		var result = new Dictionary<KeyboardCommand, KeyCode>();
		var schemeIndex = (int) schemeType;

		foreach (var pair in schemes)
		{
			var command = pair.Key;
			var keyCode = pair.Value[schemeIndex];
			result.Add(command, keyCode);
		}

		return result;
	}

    /// <summary>
    /// Casts the position straight to KeyboardCommand, so position n means the command whose
    /// integer value is n; a position with no entry in KeyboardCommandToButtonType throws
    /// KeyNotFoundException.
    /// </summary>
    internal static InGameUI.CommandButtonType[] GetButtonTypesByCommandPanelPosition(int position)
    {
        return KeyboardCommandToButtonType[(KeyboardCommand) position];
    }

	/// <summary>
	/// Returns KeyCode.None for factory commands and for unbound commands, otherwise the active
	/// key. Each call copies the whole binding table just to test membership.
	/// </summary>
	internal static KeyCode GetKeyCodeByCommand(KeyboardCommand command)
	{
	    var keyBindings = GetKeyBindingsWithoutFactory();

        if (keyBindings.ContainsKey(command) == false)
	    {
	        return KeyCode.None;
	    }
	    return MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command];
	}

	/// <summary>
	/// Reverse lookup over the non-factory bindings only, so a factory key shared with a panel slot
	/// resolves to the panel command. When several non-factory commands share the key, the first in
	/// enumeration order wins. Passing KeyCode.None finds a command whose binding was cleared.
	/// </summary>
	internal static KeyboardCommand GetCommandByKeyCode(KeyCode keyCode)
	{
        var keyBindings = GetKeyBindingsWithoutFactory();

        if (keyBindings.ContainsValue(keyCode))
	    {
	        return keyBindings
	            .Where(s => s.Value == keyCode)
	            .FirstOrDefault()
	            .Key;
	    }
	    return KeyboardCommand.None;
	}

    /// <summary>
    /// True for integer values 20 through 34 inclusive. The upper bound is a literal here and in
    /// GetKeyBindingsWithoutFactory, so the two must change together if factory commands are added.
    /// </summary>
    private static bool IsFactoryButton(KeyboardCommand command)
    {
        if (commandPositionCount <= (int)command && (int)command <= 34)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rebinds one non-factory command and clears the previous non-factory holder of the key to
    /// KeyCode.None. For example, under column 1, binding Signal to Q clears CommandPanel01, which
    /// held Q, while Factory01 keeps Q. Calls for factory commands change nothing.
    /// </summary>
    public static void SetKeyBindOverrideExisting(KeyboardCommand command, KeyCode keyCode)
    {
        if (IsFactoryButton(command))
        {
            return;
        }

        // If the command already holds keyCode it finds itself here, is cleared and is then set
        // back, so nothing changes. Only one holder is cleared, so where two commands share the
        // key, as CommandPanel12 and SignalAttack do with H under column 0, the other keeps it.
        KeyboardCommand kc = GetCommandByKeyCode(keyCode);

	    if (kc != KeyboardCommand.None)
	    {
	        MetaGameSingleton<PlayerProfile>.instance.KeyBindings[kc] = KeyCode.None;
	    }
        
        MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command] = keyCode;
	}

	/// <summary>
	/// Compares the active bindings against a fresh default for the current layout scheme, one
	/// command at a time. Commands that exist only in the active bindings are not checked, and a
	/// default command missing from them throws KeyNotFoundException.
	/// </summary>
	public static bool IsCurrentBindingsTheDefault()
	{
		var defaultBindings = GetScheme(ControlSettings.keyboardLayoutScheme);

		foreach (var pair in defaultBindings)
		{
			var hotkey = pair.Key;
			var hotkeyPair = defaultBindings[hotkey];
			if (hotkeyPair != MetaGameSingleton<PlayerProfile>.instance.KeyBindings[hotkey])
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares both profiles against the snapshot from StoreOriginalSettings and returns true at
	/// the first differing key. Only commands in the current profiles are visited, a command absent
	/// from the snapshot throws KeyNotFoundException, and the layout-scheme choice is not compared.
	/// </summary>
	public static bool IsKeyboardSettingsChanged()
	{
		foreach (var pair in MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[0])
		{
			var hotkey = pair.Key;
			if (MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[0][hotkey] != originalKeyBindings[0][hotkey])
			{
				return true;
			}
		}
		foreach (var pair in MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[1])
		{
			var hotkey = pair.Key;
			if (MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[1][hotkey] != originalKeyBindings[1][hotkey])
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Searches every active binding, factory commands included, so a key held only by a factory
	/// command still counts as bound.
	/// </summary>
	public static bool IsKeyBound(KeyCode keyCode)
	{
        var isKeyBound = MetaGameSingleton<PlayerProfile>.instance.KeyBindings.ContainsValue(keyCode);
        return isKeyBound;
	}

	internal static void SetFullKeyBindingsScheme(Dictionary<KeyboardCommand, KeyCode> keyBindings)
	{
		MetaGameSingleton<PlayerProfile>.instance.KeyBindings = keyBindings;
	}

	/// <summary>
	/// Polls every entry of unbindableKeys on each call and returns true as soon as one went down
	/// this frame.
	/// </summary>
	internal static bool IsBannedKeyDown()
    {
        foreach (KeyCode kc in unbindableKeys)
        {
            if (Input.GetKeyDown(kc))
            {
                return true;
            }
        }
	    return false;
	}

	/// <summary>
	/// The copy constructors build independent dictionaries, so later edits to the profiles leave
	/// the snapshot untouched.
	/// </summary>
	internal static void StoreOriginalSettings()
	{
	    originalKeyBindings[0] = new Dictionary<KeyboardCommand, KeyCode>(MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[0]);
	    originalKeyBindings[1] = new Dictionary<KeyboardCommand, KeyCode>(MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[1]);
	    originalKeyboardLayoutScheme = ControlSettings.keyboardLayoutScheme;
	}

	/// <summary>
	/// Copies again rather than assigning the snapshot, so edits after a reset cannot alter the
	/// snapshot and the reset can be repeated.
	/// </summary>
	internal static void ResetOriginalSettings()
	{
	    MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[0] = new Dictionary<KeyboardCommand, KeyCode>(originalKeyBindings[0]);
	    MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[1] = new Dictionary<KeyboardCommand, KeyCode>(originalKeyBindings[1]);
	    ControlSettings.keyboardLayoutScheme = originalKeyboardLayoutScheme;
	}

	/// <summary>
	/// Restores one profile from the snapshot, indexed by the scheme's integer value; unlike
	/// ResetOriginalSettings it leaves ControlSettings.keyboardLayoutScheme unchanged.
	/// </summary>
	internal static void ResetOneKeyboardLayoutScheme(KeyboardLayoutScheme scheme)
	{
		var index = (int) scheme;
		MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[index] = new Dictionary<KeyboardCommand, KeyCode>(originalKeyBindings[index]);
    }

	/// <summary>
	/// Builds a label from the localised command name and appends a 1-based slot number for
	/// command-panel commands. For example, a command with integer value 3 gets the CommandButton
	/// text plus " 4", and one with value 17 gets the TabBtn text plus " 3".
	/// </summary>
	internal static string GetCommandNameByKeyboardCommand(KeyboardCommand keyboardCommand)
	{
		var result = String.Empty;

		// Commands without a commandNames entry, such as factory commands, return early with an
		// empty string.
		if (!commandNames.ContainsKey(keyboardCommand)) return String.Empty;

		result = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(commandNames[keyboardCommand]);

		if ((int)KeyboardCommand.CommandPanel01 <= (int)keyboardCommand && (int) keyboardCommand <= (int)KeyboardCommand.CommandPanel20)
		{
			result += " ";
			var localCommand = (int) keyboardCommand;
			if (localCommand < tabsIndex)
			{
				result += (localCommand + 1);
			}
			else
			{
				result += (localCommand - tabsIndex + 1);
			}
		}

		return result;
    }

    /// <summary>
    /// Returns a copy of the active bindings with factory commands removed; because it is a copy,
    /// callers can use it without touching the profile.
    /// </summary>
    internal static Dictionary<KeyboardCommand, KeyCode> GetKeyBindingsWithoutFactory()
    {
        var keyBindings = new Dictionary<KeyboardCommand, KeyCode>(MetaGameSingleton<PlayerProfile>.instance.KeyBindings);

        // Strips factory commands from the copy: with commandPositionCount 20 this removes values
        // 20 through 34, the same range IsFactoryButton treats as factory commands.
        for (int command = commandPositionCount; command <= 34; command++)
        {
            keyBindings.Remove((KeyboardCommand)command);
        }

        return keyBindings;
    }

    /// <summary>
    /// Resolves the command's active key through GetHotKey, then the key's localisation key, then
    /// the localised text.
    /// </summary>
    internal static string GetLocalizationForKeyCommand(KeyboardCommand kc)
	{
		string localized;
		var key = GetHotKey(kc);
		// Throws KeyNotFoundException when the bound key has no entry in
		// keyCodesAndLocalisationKeys; every key in both default columns has one.
		var hotkey = keyCodesAndLocalisationKeys[key];
	    localized = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(hotkey);
		
		return localized;
	}

}
