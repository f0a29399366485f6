/*
 * Drives the in-game command panel and the minimap buttons next to it. It shows their hover
 * tooltips, tests whether the mouse is over any HUD element, turns command toggle clicks into unit
 * orders, and sets up how each button slot looks. Orders go out in one of two ways.
 * CommandQueue.IssueCommand sends an order at once, and GameInput.SetCommand arms an order that
 * then waits for a target. State is shared through the buttons array, which is indexed by slot;
 * buttonsStucked, which is indexed by command type value; and the cooldowns frame list. GetButton
 * finds only slots that ShowButton has marked visible, so a button must be shown before click
 * handling can look it up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
	/// <summary>
	/// Fills and shows the shared tooltip panel for a hovered command toggle. The text starts as
	/// the toggle's own label. Air support buttons get an "unavailable" text when the weather setup
	/// turns air support off. Other non-factory buttons get the localized name of their type.
	/// Factory buttons keep their label. A " (hotkey)" suffix is added unless air support was
	/// unavailable.
	/// </summary>
	public void CommandPanelPointerEnter(Toggle toggle)
	{
		// While the intro UI is active nothing is shown, and selectedTooltip keeps its previous
		// value.
		if (MonoBehaviourSingleton<IngameIntroUI>.instance && MonoBehaviourSingleton<IngameIntroUI>.instance.isActive)
		{
			return;
		}
		this.tooltipPanel.gameObject.SetActive(true);
		// Passing true lets this find a Text on an inactive child as well.
		string key = toggle.GetComponentInChildren<Text>(true).text;
		bool appendHotkey = true;
		// The toggle's GameObject name must exactly match a DefaultCommandButtonType member, or
		// Enum.Parse throws. The parsed value is a slot index, and the type that slot holds now is
		// read from buttons.
		InGameUI.DefaultCommandButtonType defaultCommandButtonType = (InGameUI.DefaultCommandButtonType)((int)Enum.Parse(typeof(InGameUI.DefaultCommandButtonType), toggle.gameObject.name));
		InGameUI.CommandButtonType type = this.buttons[(int)defaultCommandButtonType].type;
		// Each link of the chain is checked, so a missing WeatherControl or weather setup falls
		// through to the normal tooltip.
		if (this.IsAirSupportButton(type) && MonoBehaviourSingletonEditMode<WeatherControl>.Instance && MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup != null && MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.airSupportDisabled)
		{
			key = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("AirSupportUnavailable");
			appendHotkey = false;
		}
		else if (!this.IsFactoryButton(type))
		{
			key = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(type.ToString());
		}
		if (appendHotkey)
		{
			key += " (" + KeyboardLayoutSchemes.GetHotkey(type).ToString() + ")";
		}
		this.tooltipPanel.GetComponentInChildren<Text>().text = key;
		// Remembers which toggle owns the open tooltip; CommandPanelPointerExit clears it.
		this.selectedTooltip = toggle;
	}

	public void CommandPanelPointerExit(Toggle toggle)
	{
		this.tooltipPanel.gameObject.SetActive(false);
		this.selectedTooltip = null;
	}

	/// <summary>
	/// Minimap tooltips are per button, in a child named "TooltipPanel". The label may still carry
	/// the hotkey suffix from an earlier hover, so it is cut off and then added again. For example,
	/// "Ping (G)" is cut to "Ping" and then gets the current suffix.
	/// </summary>
	public void MinimapButtonPointerEnter(Button button)
	{
		if (MonoBehaviourSingleton<IngameIntroUI>.instance && MonoBehaviourSingleton<IngameIntroUI>.instance.isActive)
		{
			return;
		}
		GameObject tooltip = button.transform.Find("TooltipPanel").gameObject;
		string tooltipText = tooltip.GetComponentInChildren<Text>().text;
		if (tooltipText.Contains("("))
		{
			// The minus one also drops the space in front of the parenthesis.
			tooltipText = tooltipText.Substring(0, tooltipText.IndexOf("(") - 1);
		}
		tooltipText += this.GetMinimapBtnTooltip(button);
		tooltip.GetComponentInChildren<Text>().text = tooltipText;
		tooltip.SetActive(true);
	}

	/// <summary>
	/// Builds a " (key)" suffix from the button name. The first name check that matches wins.
	/// Buttons with unknown names, and commands whose key localization is empty, get an empty
	/// string, which leaves the label bare.
	/// </summary>
	private string GetMinimapBtnTooltip(Button button)
	{
		string tooltipSuffix = string.Empty;
		KeyboardCommand keyboardCommand = KeyboardCommand.None;
		if (button.name.Contains("PingButton"))
		{
			keyboardCommand = KeyboardCommand.Signal;
		}
		else if (button.name.Contains("PingAttackButton"))
		{
			keyboardCommand = KeyboardCommand.SignalAttack;
		}
		else if (button.name.Contains("PingDefenseButton"))
		{
			keyboardCommand = KeyboardCommand.SignalDefense;
		}
		else if (button.name.Contains("CameraReset"))
		{
			keyboardCommand = KeyboardCommand.ResetCamera;
		}
		if (keyboardCommand == KeyboardCommand.None)
		{
			return string.Empty;
		}
		string localizationForKeyCommand = KeyboardLayoutSchemes.GetLocalizationForKeyCommand(keyboardCommand);
		if (localizationForKeyCommand != string.Empty)
		{
			tooltipSuffix = tooltipSuffix + " (" + localizationForKeyCommand + ")";
		}
		return tooltipSuffix;
	}

	public void MinimapButtonPointerExit(Button button)
	{
		GameObject tooltip = button.transform.Find("TooltipPanel").gameObject;
		tooltip.SetActive(false);
	}

	/// <summary>
	/// True when the mouse is over any of the color mode buttons, checked in array order with the
	/// first hit returning.
	/// </summary>
	internal bool ColorModeButtonHit()
	{
		GameObject[] colorButtons = this.colorModeButtons;
		for (int i = 0; i < colorButtons.Length; i++)
		{
			GameObject obj = colorButtons[i];
			if (this.CheckHit(obj))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// In controller mode there is no mouse pointer to test, so the minimap never counts as hit.
	/// </summary>
	internal bool CheckMinimapHit()
	{
		return !MonoBehaviourSingleton<Controller>.instance.isControllerMode && this.CheckHit(this.minimapPanel);
	}

	/// <summary>
	/// Screen-space point-in-rect test against the current mouse position. Corners 0 and 2 from
	/// GetWorldCorners are bottom-left and top-right. The left and bottom edges count as inside,
	/// and the right and top edges do not. For a rect from (100,50) to (200,80), the mouse at x=100
	/// hits and x=200 misses.
	/// </summary>
	internal bool CheckHit(GameObject obj)
	{
		Vector3[] corners = new Vector3[4];
		obj.GetComponent<RectTransform>().GetWorldCorners(corners);
		// In overlay mode the world corners are already screen pixels. Other canvas modes need
		// projecting through the canvas camera.
		if (this.canvas.renderMode != RenderMode.ScreenSpaceOverlay)
		{
			for (int i = 0; i < 4; i++)
			{
				corners[i] = this.canvas.worldCamera.WorldToScreenPoint(corners[i]);
			}
		}
		Vector2 mousePosition = Input.mousePosition;
		return mousePosition.x >= corners[0].x && mousePosition.x < corners[2].x && mousePosition.y >= corners[0].y && mousePosition.y < corners[2].y;
	}

	/// <summary>
	/// Reports whether the mouse is over any HUD element. It returns true at the first hit, so the
	/// check order only affects cost. Controller mode, and a selection drag in progress, always
	/// give false whatever the pointer position.
	/// </summary>
	internal bool CheckUIHit()
	{
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			return false;
		}
		if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Select)
		{
			return false;
		}
		foreach (InGameUI.CommandButton commandButton in this.buttons)
		{
			// Hidden command slots keep their rects, so only visible ones are tested.
			if (commandButton.visible && this.CheckHit(commandButton.button.gameObject))
			{
				return true;
			}
		}
		if (this.CheckHit(this.commandPanel))
		{
			return true;
		}
		if (this.CheckHit(MonoBehaviourSingleton<ObjectiveUI>.instance.button))
		{
			return true;
		}
		if (this.CheckHit(this.playButton))
		{
			return true;
		}
		if (this.CheckHit(this.menuButton))
		{
			return true;
		}
		// The info panel counts only while it is active, even when the pointer is inside its rect.
		if (this.CheckHit(MonoBehaviourSingleton<InfoPanelUI>.instance.panel) && MonoBehaviourSingleton<InfoPanelUI>.instance.isActive)
		{
			return true;
		}
		// Inactive tab highlights and control group buttons are skipped.
		foreach (Image image in MonoBehaviourSingleton<InfoPanelUI>.instance.tabButtonsSelections)
		{
			if (image.gameObject.activeSelf && this.CheckHit(image.gameObject))
			{
				return true;
			}
		}
		foreach (GameObject gameObject in MonoBehaviourSingleton<ControlGroupUI>.instance.buttons)
		{
			if (gameObject.gameObject.activeSelf && this.CheckHit(gameObject.gameObject))
			{
				return true;
			}
		}
		if (this.CheckHit(this.pingButton))
		{
			return true;
		}
		if (this.CheckHit(this.pingAttackButton))
		{
			return true;
		}
		if (this.CheckHit(this.pingDefenseButton))
		{
			return true;
		}
		if (this.CheckHit(this.resetCameraButton))
		{
			return true;
		}
		if (this.CheckHit(this.colorModeRoot))
		{
			return true;
		}
		if (this.CheckHit(MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.minorRequestButton.button.gameObject))
		{
			return true;
		}
		if (this.CheckHit(MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.majorRequestButton.button.gameObject))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same name-to-slot mapping as CommandPanelPointerEnter. It returns the type the slot holds
	/// now, not a fixed type.
	/// </summary>
	public InGameUI.CommandButtonType GetCommandButtonTypeByToggle(Toggle toggle)
	{
		InGameUI.DefaultCommandButtonType defaultCommandButtonType = (InGameUI.DefaultCommandButtonType)((int)Enum.Parse(typeof(InGameUI.DefaultCommandButtonType), toggle.gameObject.name));
		return this.buttons[(int)defaultCommandButtonType].type;
	}

	/// <summary>
	/// Click handler for command toggles. Clicks are ignored under a tutorial input lock, outside
	/// gameplay, on an inactive toggle, or on the frame the right mouse button is released.
	/// Otherwise any pending targeted command is cleared first, and then the button's type picks
	/// the action. Instant orders go to CommandQueue with the Shift flag. Targeted ones are armed
	/// on GameInput.
	/// </summary>
	public void CommandButtonEvent(Toggle toggle)
	{
		if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isGameInputLocked)
		{
			return;
		}
		if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.GamePlay)
		{
			return;
		}
		if (!toggle.gameObject.activeSelf)
		{
			return;
		}
		if (Input.GetMouseButtonUp(1))
		{
			return;
		}
		MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);
		bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4);
		// Holding Shift, or joystick button 4, sets EnqueueBack on instant orders. Targeted
		// orders set through SetCommand don't carry it here.
		CommandFlags commandFlags = (!shiftHeld) ? CommandFlags.None : CommandFlags.EnqueueBack;
		// The lookup goes by the slot's current type, so one toggle can issue different orders
		// depending on what ShowButton last put in it.
		InGameUI.CommandButtonType commandButtonTypeByToggle = this.GetCommandButtonTypeByToggle(toggle);
		switch (commandButtonTypeByToggle)
		{
		case InGameUI.CommandButtonType.OffensiveButton:
			// A set stuck flag at this type index turns the button into its opposite order. The
			// fortify and heavy gun cases below work the same way with their own indices.
			if (this.buttonsStucked[1])
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetDefensive, commandFlags);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetOffensive, commandFlags);
			}
			MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.FireAtWillHardcore, true);
			break;
		case InGameUI.CommandButtonType.StopButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Stop, commandFlags);
			break;
		case InGameUI.CommandButtonType.AttackButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackMoveToPoint);
			break;
		case InGameUI.CommandButtonType.FocusTargetButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnit);
			break;
		case InGameUI.CommandButtonType.AttackWithAPCRButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithAPCR);
			break;
		case InGameUI.CommandButtonType.AttackWithImprovedHEButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithImprovedHE);
			break;
		case InGameUI.CommandButtonType.AttackWithFirepower2Button:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithFirepower2);
			break;
		case InGameUI.CommandButtonType.FortifiedButton:
			if (this.buttonsStucked[39])
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.ClearFortified, commandFlags);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetFortified, commandFlags);
			}
			break;
		case InGameUI.CommandButtonType.DigInButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.DigIn);
			break;
		case InGameUI.CommandButtonType.ScatterButton:
			// Issued without flags, so Shift has no effect on scatter.
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Scatter);
			break;
		case InGameUI.CommandButtonType.GrenadeButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithGrenade);
			break;
		case InGameUI.CommandButtonType.DeployTorpedoBomberButton:
			// An enabled cooldown overlay means the button is still recharging, and the click is
			// dropped. The same check guards the other deploy, launch, barrage, paratrooper and
			// factory cases.
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled)
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.DeployTorpedoBomber);
			}
			break;
		case InGameUI.CommandButtonType.SatchelChargeButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithSatchelCharge);
			break;
		case InGameUI.CommandButtonType.PanzerfaustButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithPanzersfaust);
			break;
		case InGameUI.CommandButtonType.GrenadeATButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithGrenadeAT);
			break;
		case InGameUI.CommandButtonType.AttackWithDirButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackMoveToPointWithDir);
			break;
		case InGameUI.CommandButtonType.AttackGroundButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackGround);
			break;
		case InGameUI.CommandButtonType.MoveButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.MoveToPoint);
			break;
		case InGameUI.CommandButtonType.BackMoveButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.BackMoveToPoint);
			break;
		case InGameUI.CommandButtonType.RotateButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.TurnToDir);
			break;
		case InGameUI.CommandButtonType.LoadButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.LoadUnit);
			break;
		case InGameUI.CommandButtonType.UnloadAllButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadAllUnit, commandFlags);
			break;
		case InGameUI.CommandButtonType.UnloadPassengersButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadPassengers, commandFlags);
			break;
		case InGameUI.CommandButtonType.UnloadToPointButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.UnloadToPoint);
			break;
		case InGameUI.CommandButtonType.OpenHatchButton:
			MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.TipSkillHardcore, true);
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.OpenHatch, commandFlags);
			break;
		case InGameUI.CommandButtonType.CloseHatchButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.CloseHatch, commandFlags);
			break;
		case InGameUI.CommandButtonType.LayButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetBaseLay, commandFlags);
			break;
		case InGameUI.CommandButtonType.StandButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetBaseStand, commandFlags);
			break;
		case InGameUI.CommandButtonType.HealingButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.Heal);
			break;
		case InGameUI.CommandButtonType.MedicineHealButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.MedicineHeal);
			break;
		case InGameUI.CommandButtonType.RepairButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.Repair);
			break;
		case InGameUI.CommandButtonType.DeployFighterButton:
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled)
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.DeployFighter);
			}
			break;
		case InGameUI.CommandButtonType.LaunchTorpedoButton:
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled)
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.LaunchTorpedoes);
			}
			break;
		case InGameUI.CommandButtonType.FlakBarrageButton:
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.StartFlakBarrage, commandFlags);
			}
			break;
		case InGameUI.CommandButtonType.BridgeDeployButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.DeployBridge);
			break;
		case InGameUI.CommandButtonType.DeployBomberButton:
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled)
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.DeployBomber);
			}
			break;
		case InGameUI.CommandButtonType.DemolishButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.Demolish);
			break;
		case InGameUI.CommandButtonType.DeployHeavyGunButton:
			if (this.buttonsStucked[18])
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Stop, commandFlags);
			}
			else
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.DeployHeavyGun);
			}
			break;
		case InGameUI.CommandButtonType.UndeployHeavyGunButton:
			// Also issued without flags, so Shift is ignored here.
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UndeployHeavyGun);
			break;
		case InGameUI.CommandButtonType.LayTNTButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.LayTNT);
			break;
		case InGameUI.CommandButtonType.DetonateTNTButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DetonateTNT, commandFlags);
			break;
		case InGameUI.CommandButtonType.LayMineButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.LayMine);
			break;
		case InGameUI.CommandButtonType.DisarmMineButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.DisarmMine);
			break;
		case InGameUI.CommandButtonType.AmmoResupplyButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AmmoResupply);
			break;
		case InGameUI.CommandButtonType.FuelResupplyButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.FuelResupply);
			break;
		case InGameUI.CommandButtonType.TransferSupplyButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.TransferSupply);
			break;
		case InGameUI.CommandButtonType.FighterButton:
			// Air support and artillery orders are armed only when the local player can currently
			// call them.
			if (MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.Fighter, false))
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.CallFighter);
			}
			break;
		case InGameUI.CommandButtonType.TacBomberButton:
			if (MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.TacBomber, false))
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.CallTacBomber);
			}
			break;
		case InGameUI.CommandButtonType.ReconButton:
			if (MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.Recon, false))
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.CallRecon);
			}
			break;
		case InGameUI.CommandButtonType.HeavyBomberButton:
			if (MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.HeavyBomber, false))
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.CallHeavyBomber);
			}
			break;
		case InGameUI.CommandButtonType.ParatrooperPlaneButton:
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled && MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.ParatrooperPlane, false))
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.CallParatroopers);
			}
			break;
		case InGameUI.CommandButtonType.ArtilleryButton:
			if (MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallArtilleryStrike())
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.CallArtilleryStrike);
			}
			break;
		case InGameUI.CommandButtonType.ArtilleryBarrageButton:
			if (MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallArtilleryBarrage())
			{
				// Arms the same command as the artillery strike button, but behind the barrage
				// availability check.
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.CallArtilleryStrike);
			}
			break;
		case InGameUI.CommandButtonType.EmergencySuppliesButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseEmergencySupplies, commandFlags);
			break;
		case InGameUI.CommandButtonType.MedkitButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseMedkit, commandFlags);
			break;
		case InGameUI.CommandButtonType.RepairkitButton:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseRepairkit, commandFlags);
			break;
		case InGameUI.CommandButtonType.TowButton:
		case InGameUI.CommandButtonType.RequestTowButton:
			// These tow cases use the slot's own stuck field, not buttonsStucked. A stuck button
			// releases the tow at once, and otherwise a tow target is armed.
			if (this.GetButton(commandButtonTypeByToggle).stuck)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnTow, commandFlags);
			}
			else
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.RequestTow);
			}
			break;
		case InGameUI.CommandButtonType.RequestRescueTowButton:
		case InGameUI.CommandButtonType.RescueTowButton:
			if (this.GetButton(commandButtonTypeByToggle).stuck)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.RescueUnTow, commandFlags);
			}
			else
			{
				MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.RequestRescueTow);
			}
			break;
		case InGameUI.CommandButtonType.SmokeGrenadeTank:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseSmokeGrenade, commandFlags);
			break;
		case InGameUI.CommandButtonType.SmokeGrenadeSoldier:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
			break;
		case InGameUI.CommandButtonType.RAMButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithRAM);
			break;
		case InGameUI.CommandButtonType.BanzaiChargeButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithBanzaiCharge);
			break;
		case InGameUI.CommandButtonType.FragGrenadesButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.AttackUnitWithGrenade);
			break;
		case InGameUI.CommandButtonType.ReinforceButton:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.ReinforceUnit);
			break;
		case InGameUI.CommandButtonType.LayMine2Button:
			MonoBehaviourSingleton<GameInput>.instance.SetCommand(UnitCommandType.LayMine);
			break;
		case InGameUI.CommandButtonType.SeaMineButton:
			// Placed at once at GameInput's currentTerrainPos instead of waiting for a target
			// click.
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LayMine, MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, commandFlags, false);
			break;
		case InGameUI.CommandButtonType.FactoryCancelButton:
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled)
			{
				// Factory confirm and cancel pass the local player id as the order argument.
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.CancelBuying, (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
			}
			break;
		case InGameUI.CommandButtonType.FactoryConfirmButton:
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.ConfirmBuying, (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
			}
			break;
		// Every type without its own case is treated as a unit purchase.
		default:
		{
			if (!this.GetButton(commandButtonTypeByToggle).cooldown.enabled)
			{
				// The purchase index is the type value less 68, the start of the IsFactoryButton
				// range. A type value of 68 buys index 0, and 72 buys index 4.
				int arg = (int)commandButtonTypeByToggle - 68;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.BuyUnit, (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer, arg);
			}
			break;
		}
		}
		// A slot on cooldown has been made non-interactable by ShowButton, so a click dropped for
		// cooldown also makes no sound.
		if (toggle.interactable)
		{
			MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		}
	}

	/// <summary>
	/// Scans slots Button00 through Button19S in enum order and returns the first visible one
	/// holding the given type. It returns null if there is none. Hidden slots that still hold an
	/// old type are skipped.
	/// </summary>
	internal InGameUI.CommandButton GetButton(InGameUI.CommandButtonType button)
	{
		for (InGameUI.DefaultCommandButtonType defaultCommandButtonType = InGameUI.DefaultCommandButtonType.Button00; defaultCommandButtonType <= InGameUI.DefaultCommandButtonType.Button19S; defaultCommandButtonType++)
		{
			if (this.buttons[(int)defaultCommandButtonType].visible && this.buttons[(int)defaultCommandButtonType].type == button)
			{
				return this.buttons[(int)defaultCommandButtonType];
			}
		}
		return null;
	}

	/// <summary>
	/// Inclusive range from 68 to 80, so 13 type values count as factory buttons.
	/// </summary>
	private bool IsFactoryButton(InGameUI.CommandButtonType button)
	{
		return (int)button >= 68 && (int)button <= 80;
	}

	/// <summary>
	/// Inclusive range from 46 to 50, the five type values that the weather air-support check
	/// applies to.
	/// </summary>
	private bool IsAirSupportButton(InGameUI.CommandButtonType button)
	{
		return (int)button >= 46 && (int)button <= 50;
	}

	/// <summary>
	/// Controller mode uses its own type-to-slot layout. A type missing from the active map has no
	/// slot and can't be shown.
	/// </summary>
	internal Dictionary<InGameUI.CommandButtonType, int> GetUIPositions()
	{
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			return GameParams.UIParams.commandUIPS4Positions;
		}
		return GameParams.UIParams.commandUIPositions;
	}

	/// <summary>
	/// Puts a command type into its mapped slot and marks the slot visible. Types without a slot
	/// are ignored. Icons, badges and state are reset only when the slot's type changes or the slot
	/// was never set up, so repeated calls each frame stay cheap. The cooldown overlay is updated
	/// on every call.
	/// </summary>
	private void ShowButton(InGameUI.CommandButtonType button, float cooldown = 0f)
	{
		if (!this.GetUIPositions().ContainsKey(button))
		{
			return;
		}
		int index = this.GetUIPositions()[button];
		if (!this.IsFactoryButton(button))
		{
			// Non-factory types clear any unit prototype left from a factory button that used this
			// slot.
			this.buttons[index].prototype = null;
		}
		if (this.buttons[index].type != button || !this.buttons[index].initialized)
		{
			this.buttons[index].type = button;
			// Only the base icon key is checked; the "_pushed" and "_hl" entries are then read
			// directly.
			if (this.commandIcons.ContainsKey(button.ToString()))
			{
				this.buttons[index].imageDefault.sprite = this.commandIcons[button.ToString()];
				this.buttons[index].imagePressed.sprite = this.commandIcons[button.ToString() + "_pushed"];
				SpriteState spriteState = default(SpriteState);
				spriteState.highlightedSprite = this.commandIcons[button.ToString() + "_hl"];
				spriteState.pressedSprite = this.commandIcons[button.ToString() + "_pushed"];
				this.buttons[index].button.spriteState = spriteState;
			}
			else
			{
				this.buttons[index].imageDefault.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.missingIcon;
			}
			this.buttons[index].numBack.SetActive(false);
			// Setting num to -1 makes the next numbered ShowButton redraw its badge instead of
			// skipping it as unchanged.
			this.buttons[index].num = -1;
			this.buttons[index].priceBack.SetActive(false);
			if (this.buttons[index].capBack)
			{
				this.buttons[index].capBack.SetActive(false);
			}
			this.buttons[index].button.interactable = true;
			this.buttons[index].cooldown.enabled = false;
			this.buttons[index].stuck = false;
			this.buttons[index].initialized = true;
		}
		if (cooldown > 0f)
		{
			this.buttons[index].button.interactable = false;
			this.buttons[index].cooldown.enabled = true;
			int lastFrame = this.cooldowns.Length - 1;
			// Cooldown maps linearly onto the frame list from last to first. With 11 frames, lastFrame
			// is 10, so cooldown 1 picks frame 0, 0.5 picks frame 5, and near 0 picks frame 9. A
			// cooldown above 1 gives a negative index and throws.
			int frame = (int)(lastFrame - cooldown * lastFrame);
			this.buttons[index].cooldown.sprite = this.cooldowns[frame];
		}
		else
		{
			this.buttons[index].button.interactable = true;
			this.buttons[index].cooldown.enabled = false;
		}
		this.buttons[index].visible = true;
	}

	/// <summary>
	/// Sets the stuck flag for a command type. The flag is indexed by type value, not by slot, and
	/// click handling reads it to choose toggle-off orders.
	/// </summary>
	private void StuckButton(InGameUI.CommandButtonType button)
	{
		this.buttonsStucked[(int)button] = true;
	}

	/// <summary>
	/// Same as the flag-only overload, but also draws the cooldown frame. The slot is looked up
	/// without a ContainsKey check, so the type must be in the active layout. The cooldown branch
	/// doesn't change interactable, unlike ShowButton.
	/// </summary>
	private void StuckButton(InGameUI.CommandButtonType button, float cooldown)
	{
		int index = this.GetUIPositions()[button];
		if (cooldown > 0f)
		{
			int lastFrame = this.cooldowns.Length - 1;
			int frame = (int)(lastFrame - cooldown * lastFrame);
			this.buttons[index].cooldown.enabled = true;
			this.buttons[index].cooldown.sprite = this.cooldowns[frame];
		}
		else
		{
			this.buttons[index].button.interactable = true;
			this.buttons[index].cooldown.enabled = false;
		}
		this.buttonsStucked[(int)button] = true;
	}

	/// <summary>
	/// Shows the button and then its count badge, skipping the badge when the count hasn't changed.
	/// Counts above 19 show "+" and -1 hides the badge. For example, 25 shows "+", 7 shows "7", and
	/// 0 shows "0" because the badge is active for any count above -1.
	/// </summary>
	private void ShowButton(InGameUI.CommandButtonType button, int num, float cooldown = 0f)
	{
		this.ShowButton(button, cooldown);
		if (!this.GetUIPositions().ContainsKey(button))
		{
			return;
		}
		int index = this.GetUIPositions()[button];
		if (this.buttons[index].num == num)
		{
			return;
		}
		string s = num.ToString();
		if (num > 19)
		{
			s = "+";
		}
		else if (num == -1)
		{
			s = string.Empty;
		}
		if (this.buttons[index].numBack)
		{
			this.buttons[index].numBack.SetActive(num > -1);
		}
		if (this.buttons[index].numText)
		{
			this.buttons[index].numText.text = s;
		}
		this.buttons[index].num = num;
	}

	/// <summary>
	/// When a price is given (anything but -1) the count badge is hidden, so price and count never
	/// show together. The numbered call gets a zero cooldown, and the real cooldown goes only to
	/// the overload taking the prototype, counts and price.
	/// </summary>
	private void ShowButton(InGameUI.CommandButtonType button, UnitPrototype prototype, int queueCount, int passengerCount, int price, float cooldown, int num)
	{
		if (price != -1)
		{
			num = -1;
		}
		this.ShowButton(button, num, 0f);
		this.ShowButton(button, prototype, queueCount, passengerCount, price, cooldown);
	}
}
