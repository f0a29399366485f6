/*
 * Builds the local player's factory command panel and works out rescue-tow and tow flags from a
 * unit's state. GetSelectedFactory returns the first selected unit on the player's team that has a
 * factory type and capture state 1. UpdateFactoryButtons resets every button, shows one slot per
 * cached factory item with a shared cooldown fill, adds cancel and confirm while an order is
 * pending, and then calls ApplyNewStates. The two Check methods only ever set their ref flags to
 * true, so callers can gather results over several units.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
	private static void CheckRescueTowingOptions(Unit unit, ref bool foundRescueTowingOption, ref bool foundRescueTowRequestOption, ref bool foundRescueTowingActive)
	{
		// Units without a valid driver state leave every flag unchanged.
		if (!unit.state.currentDriverState.IsValid())
			return;
		if (unit.CanRescueTow())
			foundRescueTowingOption = true;
		else
		{
			if (unit.CanBeRescueTowed())
				foundRescueTowRequestOption = true;
		}
		bool masterUnitRescueTowedVar = unit.HasSlaveUnit() && unit.state.slaveUnit.IsBeingRescueTowed();
		// foundRescueTowingOption may already be true from an earlier unit, because the flags
		// build up across calls.
		bool towingUnitVar = foundRescueTowingOption && unit.HasSlaveUnit() && unit.state.slaveUnit.IsBeingTowed();
		bool rescueTowedVar = unit.IsBeingRescueTowed();
		bool masterUnitWantsTowingVar = unit.HasMasterUnit() && unit.state.masterUnit.CanRescueTow() && unit.serverUnit.IsBeingTowed();
		// A master that can rescue-tow this unit while it is being towed marks both active and
		// request.
		if (masterUnitWantsTowingVar)
		{
			foundRescueTowingActive = true;
			foundRescueTowRequestOption = true;
		}
		else
		{
			if (rescueTowedVar || masterUnitRescueTowedVar || towingUnitVar || unit.state.currentCommandType == UnitCommandType.RequestRescueTow)
				foundRescueTowingActive = true;
		}
	}
	private static void CheckTowingOptions(Unit unit, bool rescueTowingActive, ref bool foundTowingOption, ref bool foundTowRequestOption, ref bool foundTowingActive)
	{
		if (!unit.state.currentDriverState.IsValid())
			return;
		if (unit.gettingTowedPotential == GettingTowedPotential.Towing)
			foundTowRequestOption = true;
		else
		{
			if (unit.CanTow())
				foundTowingOption = true;
		}
		// Tow activity is suppressed while rescue towing is active, so the rescue check must run
		// first.
		if (!rescueTowingActive && (unit.HasMasterUnit() || unit.HasSlaveUnit() || unit.state.currentCommandType == UnitCommandType.RequestTow))
			foundTowingActive = true;
	}
	private Unit GetSelectedFactory()
	{
		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (unit.team != player.team)
				continue;
			if (unit.prototype.factoryType != FactoryType.None && unit.state.captureState == 1)
				return unit;
		}
		return null;
	}
	private void UpdateFactoryButtons(Unit unit)
	{
		// Everything is hidden and unstuck first so that slots left over from a previous factory
		// do not stay visible.
		foundRepair = false;
		foreach (InGameUI.CommandButton button in this.buttons)
		{
			button.visible = false;
			button.stuck = false;
		}
		for (int i = 0, n = buttonsStucked.Length; i < n; i++)
			buttonsStucked[i] = false;
			
		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
		List<MultiplayerPrototype.FactoryItem> factoryItems = MultiplayerPrototype.instance.generals[player.safeGeneralIndex].GetCachedFactory();
		float fillAmount = 0f;
		// Fill is current over full cooldown, for example 3 of 12 gives 0.25. A full time of zero
		// leaves 0 and avoids dividing by zero.
		if (unit.state.factoryCooldownFullTimeByPlayer[(int)player.ident] > 0f)
			fillAmount = unit.state.factoryCooldownCurrentTimeByPlayer[(int)player.ident] / unit.state.factoryCooldownFullTimeByPlayer[(int)player.ident];
		int unitCount = GameLogic.GetPreparedItemsUnitCount(unit.state, player.ident);
		// Factory items map onto consecutive button types from FactoryButton01, so item count must
		// not exceed the available factory slots.
		for (int i = 0, n = factoryItems.Count; i < n; i++)
			ShowButton((CommandButtonType)CommandButtonType.FactoryButton01 + i, factoryItems[i].prototype, unitCount, factoryItems[i].crewPrototypes.Length, factoryItems[i].price, fillAmount);
		ServerUnit.BuyingOrder buyingOrder = unit.state.preparedOrderByPlayer[(int)player.ident];
		// Cancel and confirm appear only for an unprocessed order that holds at least one item.
		if (!buyingOrder.isProcessed && buyingOrder.items != null && buyingOrder.items.Count > 0)
		{
			ShowButton(CommandButtonType.FactoryCancelButton, null, 0, 0, -1, fillAmount);
			ShowButton(CommandButtonType.FactoryConfirmButton, null, 0, 0, -1, fillAmount);
		}
		ApplyNewStates();
	}
}
