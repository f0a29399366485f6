/// <summary>
/// Stops the ammo-supply effects of weapon weaponIdx when the unit has a client unit.
/// </summary>
internal class OnAmmoSupplyStopEvent : ServerUnitEvent
{
	private readonly int weaponIdx;

	internal OnAmmoSupplyStopEvent(int weaponIdx)
	{
		this.weaponIdx = weaponIdx;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			((ClientAmmoSupplykit)unit.clientUnit.GetWeapon(weaponIdx)).OnStopEffects();
	}
}
