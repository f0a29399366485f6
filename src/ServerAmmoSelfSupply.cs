using Kite;
//ammo support, issues a command that supplies ammunition to its target, then give its ammo with that unit ammo
public class ServerAmmoSelfSupply : ServerWeapon {
	private bool isEffectStarted = false;
	public ServerAmmoSelfSupply() {}

	#region Event generators
	private void PlayEffect() {
		// The flag keeps one start event per supply period.
		if (!isEffectStarted) {
			isEffectStarted = true;
			
			unit.AddEvent(new OnAmmoSupplyEvent
			              (weaponId, gunner.CurrentCommand.TargetUnit));
		}
	}
	
	private void StopEffect() {
		if (isEffectStarted) {
			isEffectStarted = false;
			
			unit.AddEvent(new OnAmmoSupplyStopEvent(weaponId));
		}
	}
	#endregion
	
	private void Stop() {
		// If the unit has no need for ammo supply or the supply has been cancelled
		// Automatically abort the supply command.
		if (unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.AmmoSelfSupply &&
			unit.currentCommand.targetUnit != null && unit.GetRequiredAmmoSupply() <= 0) {
			gunner.CompleteCommand(false);
		}
	
		gunner.state.actionCounter = 0;
		gunner.state.requiresAdditionalAction = false;
		// The stop event is sent on every call here, whatever isEffectStarted holds.
		unit.AddEvent(new OnAmmoSupplyStopEvent(weaponId));
	}
	
	private bool HasStartedWorkingRecently() {
		// In the started period, oldReadyToShoot is false
		return gunner.state.actionCounter > DamageSystemPrototype.instance.repairTime - 1;
	}
	
	bool IsNonMovingUnit(ServerUnit serverUnit) {
		
		// Exact zero speed and turning are required; any drift counts as moving.
		return (serverUnit.state.currentDriverState.velocity.magnitude == 0) &&
			(serverUnit.state.currentDriverState.turningSpeed == 0);
	}
	
	internal override void ServerUpdate() {
		//we have a problem with the gunnners, offload them
		//ammo support is still being handled properly
		if (unit.IsAlive() && IsOperational() && gunner.CurrentCommand.IsValid())
		{
			
			// Both this unit and its target must stand still, unless work has just started.
			if ( (IsReadyToShoot() && IsNonMovingUnit(unit)) || HasStartedWorkingRecently()) {
				ServerUnit targetUnit = gunner.CurrentCommand.TargetUnit;
				Gunner targetUnitAmmoSupplyManager = targetUnit != null ? targetUnit.GetGunner(GunnerType.AmmoSupplyManager) : null;

				if (targetUnit != null && targetUnitAmmoSupplyManager != null && IsNonMovingUnit(targetUnit)) {

					// Holds the first gunner that still needs ammo, or -1 if none does.
					int firstNonSupplyGunnerIdx = -1;
					for(int gunnerIdx = 0; gunnerIdx < unit.GetGunnerCount(); ++gunnerIdx)
					{
						if(unit.GetRequiredAmmoSupply(gunnerIdx) > 0)
						{
							firstNonSupplyGunnerIdx = gunnerIdx;
							break;
						}
					}

					if (firstNonSupplyGunnerIdx >= 0)
					{
						// Actually resupply
						if (gunner.state.actionCounter == 0) {
							// A zero counter starts a countdown of resupplyTime.
							gunner.state.actionCounter = DamageSystemPrototype.instance.resupplyTime;
						} else {
							bool fastLoadingSkill = MetaGameSingleton<PlayerProfile>.instance.
								IsSkillAvaliable(unit.state.player, SkillType.FastLoading, unit.prototype.subtype);

							//load ammunition
							gunner.state.actionCounter -= 0.05f;
							if (gunner.state.actionCounter < 0) {
								//do the ammo supply
								int totalLoadCount = 0;
								//for support unit, just substracts ammunition, for all no ammo available
								for(int projIdx = 0; projIdx < unit.GetGunnerCount(); ++projIdx)
								{
									if(unit.GetRequiredAmmoSupply(projIdx) > 0)
									{
										// Every gunner needing ammo is filled, and the loaded
										// counts are summed.
										totalLoadCount += unit.ResupplyAmmoUnit(projIdx, fastLoadingSkill);
									}
								}
								
								//the weapon support port index for given unit,
								//this should be common sense if we use PORTS instead of bullets for repairing
								int portIdx = GetBestProjectileIdx(targetUnit.GetUnitType());
								
								//the load amount (in number of shells) for that port
								ProjectilePrototype amountPortObj = weaponInfo.projectiles[portIdx];
								// For example, 4 loads with resupplyAmount 2.5 give 10, or 11 with
								// a 10 percent fast loading bonus.
								float loadAmount = totalLoadCount * DamageSystemPrototype.instance.resupplyAmount;
								if (fastLoadingSkill) {
									loadAmount *= (1 + 0.01f * SkillSystemPrototype.instance.skillParams.fastLoading);
								}
								
								// Shoot removes the supplied amount from the target's stock of
								// that ammo type.
								targetUnit.state.resources.Shoot(amountPortObj.ammo, loadAmount, false);
								
								gunner.state.actionCounter = 0;
								//if there is nothing left to supply
								gunner.state.requiresAdditionalAction = (unit.GetRequiredAmmoSupply(firstNonSupplyGunnerIdx) > 0);
							}
						}
					} else {
						Stop();
					}
				} else {
					Stop();
				}
			} else {
				//need to be carried first
				Stop();
			}
		} else {
			Stop();
		}
	}
}
