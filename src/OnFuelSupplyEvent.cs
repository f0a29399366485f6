internal class OnFuelSupplyEvent : ServerUnitEvent
{
	private readonly int weaponIdx;
	private readonly ServerUnit targetUnit;

	internal OnFuelSupplyEvent(int weaponIdx, ServerUnit targetUnit)
	{
		this.weaponIdx = weaponIdx;
		this.targetUnit = targetUnit;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			((ClientFuelSupplykit)unit.clientUnit.GetWeapon(weaponIdx)).OnCreateEffects(targetUnit == null ? null : targetUnit.clientUnit);
	}
}
