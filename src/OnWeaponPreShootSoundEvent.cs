internal class OnWeaponPreShootSoundEvent : ServerUnitEvent
{
	private readonly int weaponIdx;
	private readonly ClientWeapon.WeaponSoundMode soundMode;

	internal OnWeaponPreShootSoundEvent(int weaponIdx, ClientWeapon.WeaponSoundMode soundMode)
	{
		this.weaponIdx = weaponIdx;
		this.soundMode = soundMode;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.GetWeapon(weaponIdx).OnWeaponPreShootSoundEvent(weaponIdx, soundMode);
	}
}
