internal class OnFuelSupplyStopEvent : ServerUnitEvent
{
	private readonly int weaponIdx;

	internal OnFuelSupplyStopEvent(int weaponIdx)
	{
		this.weaponIdx = weaponIdx;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			((ClientFuelSupplykit)unit.clientUnit.GetWeapon(weaponIdx)).OnStopEffects();
	}
}
