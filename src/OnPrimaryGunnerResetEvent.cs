internal class OnPrimaryGunnerResetEvent : ServerUnitEvent
{
	internal OnPrimaryGunnerResetEvent()
	{
	}

	internal override void Dispatch()
	{
		// Dropped when the unit has no client counterpart at dispatch.
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnPrimaryGunnerReset();
	}
}
