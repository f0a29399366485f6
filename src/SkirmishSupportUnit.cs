/*
 * Manages one repair or supply unit that is sent to service another unit and later handed back.
 * SendToSupport detaches the unit from its group and registers it with the target's group. It
 * stops the target and issues a restricted repair or resupply command whose finalize event sets
 * SupportFinalized. ReturnToSupportGroup undoes the group and target bookkeeping, then runs the
 * finish callback.
 */
using System;

public class SkirmishSupportUnit {

	public SkirmishSupportUnit(ServerUnit unit) {
		this.Unit = unit;
	}

// public

	public ServerUnit Unit { get; private set; }
	/// <summary>
	/// Derived from the prototype subtype: any other subtype, or a null unit, yields None.
	/// </summary>
	public SupportUnitTypes Type {
		get {
			if (this.Unit == null) {
				return SupportUnitTypes.None;
			}
			else if (this.Unit.prototype.subtype == Subtype.Repair) {
				return SupportUnitTypes.Repair;
			}
			else if (this.Unit.prototype.subtype == Subtype.Supply) {
				return SupportUnitTypes.Supply;
			}
			return SupportUnitTypes.None;
		}
	}
	public ServerUnit Target { get; set; }

	// verify if its still valid for support
	public bool IsValid {
		get {
			// A unit that cannot move, or has run out of its own fuel, cannot reach a target, so
			// it is treated like a dead one.
			if (this.Unit == null || this.Unit.isDead || this.Unit.isDestroyed || this.Unit.IsAbandoned() || !this.Unit.CanMove() || this.Unit.IsOutOfFuel(0f)) {
				return false;
			}
			return true;	
		}
	}

	public bool IsOperational {
		get {
			if (!this.IsValid) {
				return false;
			}

			switch (this.Type) {
			case SupportUnitTypes.Supply:
				// A supply unit stays operational while it holds either fuel or ammo; a repair
				// unit needs parts.
				return this.CanProvideSupportOfType(SupportRequestTypes.Fuel) || this.CanProvideSupportOfType(SupportRequestTypes.Ammo);
			case SupportUnitTypes.Repair:
				return this.CanProvideSupportOfType(SupportRequestTypes.Repair);
			default:
				return false;
			}
		}
	}
	public bool IsSupportInProgress { get; private set; }
	public bool SupportFinalized { get; private set; }

	/// <summary>
	/// Only Target is cleared; the remembered groups and callback stay until the next SendToSupport
	/// overwrites them.
	/// </summary>
	private void Reset() {
		this.Target = null;
	}

	/// <summary>
	/// supportType may combine flags, and any requested flag with stock above zero is enough:
	/// Ammo|Fuel with ammo 0 and fuel 5 returns true.
	/// </summary>
	public bool CanProvideSupportOfType(SupportRequestTypes supportType) {
		if (!this.IsValid) {
			return false;
		}

		bool repairCheck = false;
		bool ammoCheck = false;
		bool fuelCheck = false;

		if (Utils.HasFlag<SupportRequestTypes>(supportType, SupportRequestTypes.Repair)) {
			repairCheck = this.Unit.state.resources.supply.parts > 0f;
		}
		if (Utils.HasFlag<SupportRequestTypes>(supportType, SupportRequestTypes.Ammo)) {
			ammoCheck = this.Unit.state.resources.supply.ammo > 0f;
		}
		if (Utils.HasFlag<SupportRequestTypes>(supportType, SupportRequestTypes.Fuel)) {
			fuelCheck = this.Unit.state.resources.supply.fuel > 0f;
		}

		return repairCheck || ammoCheck || fuelCheck;
	}

	public void SendToSupport(ServerUnit target, Action<SkirmishSupportUnit> finishCallback) {
		this.Target = target;
		this.finishCallback = finishCallback;

		// update unitgroups
		if (this.Unit.unitGroup != null) {
			// Remembered so ReturnToSupportGroup can put the unit back where it came from.
			this.originalSupportUnitGroup = this.Unit.unitGroup;
			this.Unit.unitGroup.RemoveUnit(this.Unit);
		}
		if (this.Target.unitGroup != null) {
			this.originalTargetUnitGroup = this.Target.unitGroup;
			this.Target.unitGroup.AddIncomingSkirmishSupportUnit(this);
		}

		// stop the target
		this.Target.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);

		// update state
		this.Target.state.incomingSkirmishSupportUnit = this;

		UnitCommandType supportCommand = UnitCommandType.Default;
		switch (this.Type) {
		case SupportUnitTypes.Supply:
			// A target asking for fuel gets fuel and ammo; otherwise only ammo is resupplied.
			supportCommand = Utils.HasFlag<SupportRequestTypes>(target.GetSupportRequestTypes(), SupportRequestTypes.Fuel) ? UnitCommandType.ResupplyFuelAndAmmo : UnitCommandType.ResupplyAmmo;
			break;
		case SupportUnitTypes.Repair:
			supportCommand = UnitCommandType.Repair;
			break;
		}

		UnitCommand command = new UnitCommand(supportCommand) { targetUnit = target, isRestrictedResupplyCommand = true };
		command.FinalizeDelegate += OnSupportFinalized;

		this.Unit.ExecuteCommand(command, true);

		this.IsSupportInProgress = true;
	}

	// returns unit after completing its support duty
	public void ReturnToSupportGroup() {
		// Cleared before the callback so the callback can start a new support run.
		this.SupportFinalized = false;
		this.IsSupportInProgress = false;

		if (this.originalSupportUnitGroup != null) {
			// Skips re-adding a unit that died or is already back in the group.
			if (!this.Unit.IsDeadOrDestroyed && !this.originalSupportUnitGroup.HasUnit(this.Unit)) {
				this.originalSupportUnitGroup.AddUnit(this.Unit, false);
				this.originalSupportUnitGroup.ExecuteCurrentCommandOnNewUnit(this.Unit);
			}
		}

		if (Target != null && !Target.IsDeadOrDestroyed) {
			this.Target.state.incomingSkirmishSupportUnit = null;
		}
		if (this.originalTargetUnitGroup != null) {
			this.originalTargetUnitGroup.RemoveIncomingSkirmishSupportUnit(this);
		}

		if (this.finishCallback != null) {
			this.finishCallback(this);
		}
		// If the callback called SendToSupport again, IsSupportInProgress is true and the new
		// Target must not be wiped.
		if (!this.IsSupportInProgress) {
			this.Reset();
		}
	}

	///////////
	// Events
	///////////
	private void OnSupportFinalized(ServerUnit executor, UnitCommand command) {
		this.SupportFinalized = true;
	}

	///////////
	// Values
	///////////
	private UnitGroup originalSupportUnitGroup = null;
	private UnitGroup originalTargetUnitGroup = null;

	private Action<SkirmishSupportUnit> finishCallback = null;
}
