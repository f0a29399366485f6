/// <summary>
/// Starts ammo-supply effects on a unit's weapon at weaponIdx, cast to ClientAmmoSupplykit; skipped
/// without a client unit, and a missing target passes null.
/// </summary>
internal class OnAmmoSupplyEvent : ServerUnitEvent
{
	private readonly int weaponIdx;
	private readonly ServerUnit targetUnit;

	internal OnAmmoSupplyEvent(int weaponIdx, ServerUnit targetUnit)
	{
		this.weaponIdx = weaponIdx;
		this.targetUnit = targetUnit;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			((ClientAmmoSupplykit)unit.clientUnit.GetWeapon(weaponIdx)).OnCreateEffects(targetUnit == null ? null : targetUnit.clientUnit);
	}
}
