internal class OnWeaponPrepareShootEvent : ServerUnitEvent
{
	internal OnWeaponPrepareShootEvent()
	{
	}

	internal override void Dispatch()
	{
		// Dropped when the unit has no client counterpart at dispatch.
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnWeaponPrepareShoot();
	}
}
