/*
 * Hands out skill-based equipment and elite status to units at the start of a match, driven by the
 * player profile's unlocked skills and a per-skill table of allowed unit subtypes.
 * InitDefaultSkills must run first because it fills the subtype table that IsSkillAccessible
 * reads, and many equip methods and CallEliteSquad depend on that. Single-player setup
 * (InitSkills) shows the selected general's and the veteran groups, picks an elite unit, then
 * equips Player1 buildings and units; multiplayer setup (InitMultiSkills) does the same for
 * players 0 to 7 and all units. Units created later go through UnitCreated, and a per-unit
 * received flag keeps equipment from being applied twice.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Profiling;
using Random = UnityEngine.Random;

internal class SkillSystem : MonoBehaviourSingleton<SkillSystem>
{
	/// <summary>
	/// Set by InitSkills and InitMultiSkills; OnServerStart checks it so that setup is skipped if
	/// either has already run.
	/// </summary>
	bool initialized;

    /// <summary>
    /// Indexed by the numeric SkillType value; each entry is a Subtype flag mask of the unit
    /// subtypes allowed to use that skill, and IsSkillAccessible ANDs it against a unit's subtype.
    /// </summary>
    Subtype[] defaultSkillsArray;

    /// <summary>
    /// Copies the fields of the prototype's DefaultSkills object into defaultSkillsArray by
    /// position, so field i becomes the mask for SkillType i. This works only if the fields appear
    /// in SkillType order and there are no more fields than enum values, otherwise the array write
    /// goes out of range.
    /// </summary>
    internal void InitDefaultSkills() 
    {
        SkillSystemPrototype.DefaultSkills defaultSkills = SkillSystemPrototype.instance.defaultSkills;
        System.Reflection.FieldInfo[] skillsMap  = defaultSkills.GetType().GetFields();
        // Sized by the SkillType enum count, so any skill value without a matching field keeps a
        // mask of 0 and is reported as inaccessible for every subtype.
        defaultSkillsArray = new Subtype[System.Enum.GetValues(typeof(SkillType)).Length];
        for (int i = 0, n = skillsMap.Length; i < n; ++i) 
        {
            defaultSkillsArray[i] = (Subtype)skillsMap[i].GetValue(defaultSkills);
        }            
    }

	internal void OnServerStart() {
		if (!initialized) {
			InitSkills();
		}
	}

	/// <summary>
	/// The order matters: the group steps move units into G_player1_Core before CallEliteSquad,
	/// which only considers that group in single player, and the elite flag must be set before
	/// InitEliteUnit reads it.
	/// </summary>
	internal void InitSkills() {
		ShowGeneralUnitGroups();
		InitWarVeterans();

		CallEliteSquad(PlayerId.Player1);

		// Passing true includes inactive children, so hidden buildings are equipped too.
		Unit[] buildings = MonoBehaviourSingleton<GameLogic>.instance.buildingStore.GetComponentsInChildren<Unit>(true);
		foreach (Unit building in buildings) {
			if (building.state.player == PlayerId.Player1) {
				InitSkill(building.serverUnit);
			}
		}

		Unit[] units = MonoBehaviourSingleton<GameLogic>.instance.unitStore.GetComponentsInChildren<Unit>(true);
		foreach (Unit unit in units) {
			if (unit.state.player == PlayerId.Player1) {
				InitSkill(unit.serverUnit);
			}
            // Runs for units of every player, not just Player1, so elite flags on any unit are
            // normalised and spread to crews.
            InitEliteUnit(unit.serverUnit);
		}

		initialized = true;
	}

    /// <summary>
    /// Multiplayer variant: tries the elite pick for player ids 0 to 7 and equips every unit
    /// regardless of owner, with no group showing or veteran handling.
    /// </summary>
    internal void InitMultiSkills() {
		for (int i = 0; i < 8; i++) {
			CallEliteSquad((PlayerId)i);
		}

		Unit[] units = MonoBehaviourSingleton<GameLogic>.instance.unitStore.GetComponentsInChildren<Unit>(true);
		foreach (Unit unit in units) {
			InitSkill(unit.serverUnit);
			InitEliteUnit(unit.serverUnit);
		}

		initialized = true;
	}

	/// <summary>
	/// Shows each of Player1's general groups only when it matches the general selected in the
	/// profile and hides the others; the infantry group is compared by numeric value, shown when
	/// the selection casts to 0.
	/// </summary>
	private void ShowGeneralUnitGroups() {
		foreach (UnitGroup g in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (g.name == "G_player1_" + GeneralType.Infantry.ToString()) {
				ShowPlayerUnitGroup(g, ((int)MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral() == 0));
			} else if (g.name == "G_player1_" + GeneralType.Tank.ToString()) {
				ShowPlayerUnitGroup(g, (MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral() == GeneralType.Tank));
			} else if (g.name == "G_player1_" + GeneralType.Support.ToString()) {
				ShowPlayerUnitGroup(g, (MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral() == GeneralType.Support));
			}
		}
	}

	/// <summary>
	/// Shows the Player1 elite group only if the WarVeterans skill is unlocked; the loop stops at
	/// the first group with that name.
	/// </summary>
	private void InitWarVeterans() {
		bool elitarySquad = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.WarVeterans);
		foreach (UnitGroup g in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (g.name == "G_player1_Elite") {
				ShowPlayerUnitGroup(g, elitarySquad);
				break;
			}
		}
	}

	/// <summary>
	/// Showing a group also merges its units into G_player1_Core, so they count as core units for
	/// later steps such as CallEliteSquad; hiding moves nothing.
	/// </summary>
	internal void ShowPlayerUnitGroup(UnitGroup group, bool state) {
		group.ShowUnitGroup(state);
		if (state) {
			MonoBehaviourSingleton<Mission>.instance.MoveUnitsToAnotherGroup(group.name, "G_player1_Core");
		}
	}

	/// <summary>
	/// Prototypes flagged SkipSkillInitialization are marked as received without any equipment, so
	/// later calls return right away. A unit that already received skills or is abandoned is left
	/// untouched, which makes repeated calls through UnitCreated harmless.
	/// </summary>
	internal void InitSkill(ServerUnit unit) {
		if (unit.prototype.auxType.HasAnyFlag(AuxiliaryType.SkipSkillInitialization)) {
			unit.isSkillsReceived = true;
			return;
		}
        if (unit.isSkillsReceived || unit.IsAbandoned()) {
			return;
		}

        // Several equip methods write the same resource, so the later call wins: FragGrenade
        // overwrites grenade, Mine2 and SeaMine overwrite mine, and the tank smoke call overwrites
        // smokeGrenade.
        EquipUnitWithGrenade        (unit);
        EquipUnitWithMedkit         (unit);
        EquipUnitWithATEquip        (unit);
        EquipUnitWithTNT            (unit);
        EquipWithSatchelCharge      (unit);
        EquipUnitWithSmokeGrenade   (unit);
        EquipUnitWithBinoculars     (unit);
        EquipUnitWithMine           (unit);

        EquipUnitWithFragGrenade    (unit);
        EquipUnitWithMine2          (unit);
        EquipUnitWithSeaMine        (unit);
        EquipUnitWithMilitaryShovel (unit);
        EquipUnitWithEmergencySupply(unit);
        EquipUnitWithReapirkit      (unit);

        EquipUnitWithCamouflage     (unit);
        EquipUnitWithAPCRAmmo       (unit);
        EquipUnitWithTankSmokeGrenade(unit);
        EquipUnitWithImprovedHEAmmo (unit);
        EquipUnitWithFirePower2Ammo (unit);
        EquipUnitWithExtraShield    (unit);
        EquipUnitWithExtraShield2   (unit);

        EquipUnitWithReinforce      (unit);

        // Set only after all equip calls, so an abandoned unit skipped above can still be equipped
        // by a later call.
        unit.isSkillsReceived = true;
	}

    internal void UnitCreated(ServerUnit unit) {
        InitSkill(unit);
    }

#region Equipments' equip

    /// <summary>
    /// Backpack bonus added to consumable counts; for example with a backpack value of 2 and
    /// grenadeEquipCount 3 a unit gets 5 grenades, and without the skill it gets 3.
    /// </summary>
    internal int GetAdditionalEquipment(ServerUnit unit) {
        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Backpack))
            return SkillSystemPrototype.instance.skillParams.backpack;
        else
            return 0;
    }

    /// <summary>
    /// The subtype must be allowed for HandGrenade; then either the subtype-specific HandGrenade
    /// skill or one of the two player-wide explosive upgrades is enough.
    /// </summary>
    internal void EquipUnitWithGrenade(ServerUnit unit) {
        if (!IsSkillAccessible(SkillType.HandGrenade, unit.prototype.subtype))
            return;
        bool handGrenadeEnabled         = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HandGrenade, unit.prototype.subtype);
        bool explosiveEquipmentsUpgrade = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade);
        bool explosiveEquipmentsUpgrade2 = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade2);
        if (!handGrenadeEnabled && !explosiveEquipmentsUpgrade && !explosiveEquipmentsUpgrade2)
            return;
        unit.state.resources.grenade = SkillSystemPrototype.instance.grenadeEquipCount + GetAdditionalEquipment(unit);
    }

    internal void EquipUnitWithMedkit(ServerUnit unit) {
        bool medkitEnabled              = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FirstAid, unit.prototype.subtype);
        if (!medkitEnabled)
            return;
        unit.state.resources.medkit = true;
    }

    /// <summary>
    /// The subtype must be allowed for ATEquipments, and any of four skills unlocks it. The date
    /// and nation pick which resource gets the count.
    /// </summary>
    internal void EquipUnitWithATEquip(ServerUnit unit) {
        if (!IsSkillAccessible(SkillType.ATEquipments, unit.prototype.subtype))
            return;

        bool atEquipmentsEnabled         = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ATEquipments, unit.prototype.subtype);
        bool explosiveEquipmentsUpgradeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade);
        bool explosiveEquipmentsUpgrade2Enabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade2);
        bool explosiveUpgradeEnabled     = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveUpgrade);
        if (!atEquipmentsEnabled && !explosiveEquipmentsUpgradeEnabled && !explosiveEquipmentsUpgrade2Enabled && !explosiveUpgradeEnabled)
            return;

        Nation nation = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(unit.state.player).nation;
        // Before August 1943, or for any non-German nation, the unit gets AT grenades; for example
        // a German unit in 1943 month 7 gets grenadeAT, while in month 8 or in 1944 it gets
        // panzerfaust.
        if (MonoBehaviourSingleton<Mission>.instance.year < 1943 || 
                ((MonoBehaviourSingleton<Mission>.instance.year == 1943) && 
                    (MonoBehaviourSingleton<Mission>.instance.month < 8))  || nation != Nation.German) {
            unit.state.resources.grenadeAT = SkillSystemPrototype.instance.panzerfaustEquipCount + GetAdditionalEquipment(unit);
        } else {
            unit.state.resources.panzerfaust = SkillSystemPrototype.instance.panzerfaustEquipCount + GetAdditionalEquipment(unit);
        }
    }

    /// <summary>
    /// Same gating as the AT equipment, using the TNT subtype mask and the TNT skill, with the same
    /// base count plus backpack bonus.
    /// </summary>
    internal void EquipUnitWithTNT(ServerUnit unit) {
        if (!IsSkillAccessible(SkillType.TNT, unit.prototype.subtype))
            return;

        bool tntEnabled                 = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.TNT, unit.prototype.subtype);
        bool explosiveEquipmentsUpgradeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade);
        bool explosiveEquipmentsUpgrade2Enabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade2);
        bool explosiveUpgradeEnabled     = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveUpgrade);
        if (!tntEnabled && !explosiveEquipmentsUpgradeEnabled && !explosiveEquipmentsUpgrade2Enabled && !explosiveUpgradeEnabled)
            return;
        unit.state.resources.tnt = SkillSystemPrototype.instance.panzerfaustEquipCount + GetAdditionalEquipment(unit);
    }

    /// <summary>
    /// Only the ExplosiveUpgrade skill for this subtype unlocks satchel charges, and no backpack
    /// bonus is added.
    /// </summary>
    internal void EquipWithSatchelCharge(ServerUnit unit) {
        if (!IsSkillAccessible(SkillType.SatchelCharge, unit.prototype.subtype))
            return;

        bool explosiveUpgradeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveUpgrade, unit.prototype.subtype);
        if (!explosiveUpgradeEnabled)
            return;
        unit.state.resources.satchelCharge = SkillSystemPrototype.instance.skillParams.satchelChargeEquipCount;
    }

    internal void EquipUnitWithSmokeGrenade(ServerUnit unit) {
        bool smokeGrenadeSoldierEnabled   = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SmokeGrenadeSoldier, unit.prototype.subtype);
        if (!smokeGrenadeSoldierEnabled) 
            return;
        unit.state.resources.smokeGrenade = SkillSystemPrototype.instance.smokeEquipCount + GetAdditionalEquipment(unit);
    }

    internal void EquipUnitWithBinoculars(ServerUnit unit) {
        bool binocularsEnabled          = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Binoculars, unit.prototype.subtype);
        if (!binocularsEnabled)
            return;
        unit.state.resources.binoculars = true;
    }

    /// <summary>
    /// If the subtype-specific Mine skill is unlocked the accessibility table is not consulted; the
    /// player-wide upgrade only counts when the subtype is allowed for Mine.
    /// </summary>
    internal void EquipUnitWithMine(ServerUnit unit) {
        bool mineEnabled                    = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Mine, unit.prototype.subtype);
        bool explosiveEquipmentsUpgradeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade);
        if (!mineEnabled && (!explosiveEquipmentsUpgradeEnabled || !IsSkillAccessible(SkillType.Mine, unit.prototype.subtype)))
            return;
        unit.state.resources.mine = SkillSystemPrototype.instance.mineEquipCount + GetAdditionalEquipment(unit);
    }

    internal void EquipUnitWithFragGrenade(ServerUnit unit) {
        if (!IsSkillAccessible(SkillType.FragGrenades, unit.prototype.subtype))
            return;
        bool fragGrenadesEnabled        = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FragGrenades, unit.prototype.subtype);
        bool explosiveEquipmentsUpgradeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade);
        bool explosiveEquipmentsUpgrade2Enabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade2);
        if (!fragGrenadesEnabled && !explosiveEquipmentsUpgradeEnabled && !explosiveEquipmentsUpgrade2Enabled)
            return;
        unit.state.resources.grenade = SkillSystemPrototype.instance.addon4SkillParams.fragGrenadeEquipCount + GetAdditionalEquipment(unit);
    }

    /// <summary>
    /// Same pattern as EquipUnitWithMine but with Mine2 and the second upgrade; it runs later in
    /// InitSkill, so its count replaces the first mine count.
    /// </summary>
    internal void EquipUnitWithMine2(ServerUnit unit) {
        bool mineEnabled                    = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Mine2, unit.prototype.subtype);
        bool explosiveEquipmentsUpgrade2Enabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExplosiveEquipmentsUpgrade2);
        if (!mineEnabled && (!explosiveEquipmentsUpgrade2Enabled || !IsSkillAccessible(SkillType.Mine2, unit.prototype.subtype)))
            return;
        unit.state.resources.mine = SkillSystemPrototype.instance.addon4SkillParams.mine2EquipCount + GetAdditionalEquipment(unit);
    }

    /// <summary>
    /// Only destroyer warships qualify, and the count has no backpack bonus.
    /// </summary>
    internal void EquipUnitWithSeaMine(ServerUnit unit) {
        if (!unit.IsWarship())
            return;
        if (unit.prototype.watercraftType != WatercraftType.Destroyer)
            return;
        bool seaMineEnabled                 = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SeaMine);
        if (!seaMineEnabled)
            return;
        unit.state.resources.mine = SkillSystemPrototype.instance.addon2SkillParams.seaMineEquipCount;
    }

    internal void EquipUnitWithMilitaryShovel(ServerUnit unit) {
        bool militaryShovelEnabled      = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.MilitaryShovel, unit.prototype.subtype);
        if (!militaryShovelEnabled)
            return;
        unit.state.resources.shovel = SkillSystemPrototype.instance.skillParams.militaryShovelEquipCount;
    }

    /// <summary>
    /// Buildings and destructibles never get emergency supplies even when the skill is available
    /// for their subtype.
    /// </summary>
    internal void EquipUnitWithEmergencySupply(ServerUnit unit) {
        bool emergencySuppliesEnabled    = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.EmergencySupplies, unit.prototype.subtype);
        if (!emergencySuppliesEnabled)
            return;
        if (unit.IsBuilding() || unit.prototype.type == UnitType.Destructible)
            return;
        unit.state.resources.emergencySupplies = true;
    }

    /// <summary>
    /// Same exclusions as emergency supplies: buildings and destructibles never get a repair kit.
    /// </summary>
    internal void EquipUnitWithReapirkit(ServerUnit unit) {
        bool repairkitEnabled           = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.RepairKit, unit.prototype.subtype);
        if (!repairkitEnabled)
            return;
        if (unit.IsBuilding() || unit.prototype.type == UnitType.Destructible)
            return;
        unit.state.resources.repairkit = true;
    }
#endregion Equipments' equip
 
	/// <summary>
	/// Picks at most one unit for the player and marks it elite, choosing the highest armour score.
	/// In single player only units in G_player1_Core are candidates and nothing happens if that
	/// group does not exist; in multiplayer unitGroup stays null and the group filter is skipped.
	/// </summary>
	private void CallEliteSquad(PlayerId player) {
		bool callEliteSquadEnabled      = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(player, SkillType.CallEliteSquad);
		if (!callEliteSquadEnabled)
			return;

		UnitGroup unitGroup = null;
		if (!Multiplayer.instance.IsMultiplayerGame) {
			string coreUnitGroupName = "G_player1_Core";
			if (!MonoBehaviourSingleton<GameLogic>.instance.unitGroups.ContainsKey(coreUnitGroupName)) {
				return;
			}

			unitGroup = MonoBehaviourSingleton<GameLogic>.instance.unitGroups[coreUnitGroupName];
		}

		Unit eliteUnit = null;
		int maxResult = 0;

		Unit[] units = MonoBehaviourSingleton<GameLogic>.instance.unitStore.GetComponentsInChildren<Unit>(true);
		foreach (Unit unit in units) {
			if (unit.state.player != player) {
				continue;
			}

			if (!Multiplayer.instance.IsMultiplayerGame && (unit.unitGroup != unitGroup)) {
				continue;
			}

			if (!unit.prototype.canBeElite) {
				continue;
			}

			if (unit.serverUnit.IsAbandoned()) {
				continue;
			}

			if (!IsSkillAccessible(SkillType.CallEliteSquad, unit.prototype.subtype)) {
				continue;
			}

			// Side armour counts twice; for example front 80, side 40 and back 30 give 80 + 80 +
			// 30 = 190. Because the comparison is strict and starts at 0, ties keep the first unit
			// found and a unit scoring 0 is never chosen.
			int result = unit.prototype.frontArmor + unit.prototype.sideArmor * 2 + unit.prototype.backArmor;
			// Inactive game objects pass the earlier filters but can never be picked.
			if (maxResult < result && unit.gameObject.activeSelf) {
				maxResult = result;
				eliteUnit = unit;
			}
		}

		if (eliteUnit != null) {
			eliteUnit.state.elite = true;
			Debug.Log("<CallEliteSquad> " + eliteUnit + "\n");
		}
	}

    /// <summary>
    /// Any one of the three camouflage skills is enough, but the prototype must also allow
    /// camouflage.
    /// </summary>
    internal void EquipUnitWithCamouflage(ServerUnit unit) {
		bool hasCamouflageSkills = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.CamouflageOnVehicle, unit.prototype.subtype) ||
               					   MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExtendedCamouflage, unit.prototype.subtype) ||
               					   MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.InfantryCamouflage, unit.prototype.subtype);
		if (!hasCamouflageSkills) {
			return;
		}
		if (!unit.prototype.camouflageAble) {
			return;
		}
        unit.state.camouflage = true;
	}

    /// <summary>
    /// Only the first gunner's first projectile is examined; the unit gets APCR rounds only when
    /// that projectile is armour-piercing, and units with no gunners or projectiles are skipped.
    /// </summary>
    internal void EquipUnitWithAPCRAmmo(ServerUnit unit) {
        bool apcrAmmoEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.APCRAmmo, unit.prototype.subtype);
        if (!apcrAmmoEnabled)
            return;
        GunnerInfo[] gunners = unit.prototype.gunners;
        if (gunners.Length == 0)
            return;
        ProjectilePrototype[] projectiles = gunners[0].weapon.projectiles;
        if (projectiles.Length == 0)
            return;
        if (projectiles[0].projectileType != ProjectileType.AP)
            return;
        unit.state.resources.apcrAmmo = SkillSystemPrototype.instance.apcrCount;
    }

    /// <summary>
    /// Unlike the soldier smoke grenade, no backpack bonus is added here.
    /// </summary>
    internal void EquipUnitWithTankSmokeGrenade(ServerUnit unit) {
        bool smokeGrenadeTankEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SmokeGrenadeTank, unit.prototype.subtype);
        if (!smokeGrenadeTankEnabled)
            return;
        unit.state.resources.smokeGrenade = SkillSystemPrototype.instance.smokeEquipCount;
    }

    /// <summary>
    /// Requires the first gunner's first projectile to be high-explosive; the same check is used
    /// for FirePower2 below.
    /// </summary>
    internal void EquipUnitWithImprovedHEAmmo(ServerUnit unit) {
        bool improvedHEAmmoEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ImprovedHEAmmo, unit.prototype.subtype);
        if (!improvedHEAmmoEnabled)
            return;
        GunnerInfo[] gunners = unit.prototype.gunners;
        if (gunners.Length == 0)
            return;
        ProjectilePrototype[] projectiles = gunners[0].weapon.projectiles;
        if (projectiles.Length == 0)
            return;
        if (projectiles[0].projectileType != ProjectileType.HE)
            return;
        unit.state.resources.improvedHEAmmo = SkillSystemPrototype.instance.improvedHECount;
    }

    internal void EquipUnitWithFirePower2Ammo(ServerUnit unit) {
        bool improvedFirepower2AmmoEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FirePower2, unit.prototype.subtype);
        if (!improvedFirepower2AmmoEnabled)
            return;
        GunnerInfo[] gunners = unit.prototype.gunners;
        if (gunners.Length == 0)
            return;
        ProjectilePrototype[] projectiles = gunners[0].weapon.projectiles;
        if (projectiles.Length == 0)
            return;
        if (projectiles[0].projectileType != ProjectileType.HE)
            return;
        unit.state.resources.improvedFirePower2Ammo = SkillSystemPrototype.instance.improvedFirePower2Count;
    }

    internal void EquipUnitWithExtraShield(ServerUnit unit) {
        bool extraShieldEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExtraShield, unit.prototype.subtype);
        if (!extraShieldEnabled)
            return;
        unit.state.armor = true;
    }

    internal void EquipUnitWithExtraShield2(ServerUnit unit) {
        bool extraShield2Enabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ExtraShield2, unit.prototype.subtype);
        if (!extraShield2Enabled)
            return;
        unit.state.armor2 = true;
    }

    internal void EquipUnitWithReinforce(ServerUnit unit) {
        bool reinforceEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Reinforce, unit.prototype.subtype);
        if (!reinforceEnabled)
            return;
        unit.state.resources.reinforce = SkillSystemPrototype.instance.addon4SkillParams.reinforceCount;
    }

    /// <summary>
    /// Toggles nurse gunners on a medical truck by the FieldHospital skill. The count reaches 3 at
    /// the third MedicineHealManager gunner, so that gunner and any following gunners of other
    /// types are set until a fourth heal manager raises the count to 4; with only two heal managers
    /// nothing changes.
    /// </summary>
    internal void EquipMedicalTruckWithNurses(ServerUnit unit) {
        if (unit.prototype.subtype != Subtype.MedicalTruck)
            return;
        bool isMedicalTruckNursesEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FieldHospital, unit.prototype.subtype);
        int count = 0;
        for (int i = 0; i < unit.gunners.Length; ++i)
        {
            if (unit.gunners[i].weaponInfo.gunnerType == GunnerType.MedicineHealManager)
            {
                count++;
            }
            if (count == 3)
            {
                unit.gunners[i].Enabled = isMedicalTruckNursesEnabled;
            }
        }
    }

    /// <summary>
    /// Nonzero when the unit's subtype bits overlap the skill's default mask. defaultSkillsArray
    /// must already be filled by InitDefaultSkills, otherwise this throws.
    /// </summary>
    internal bool IsSkillAccessible(SkillType skill, Subtype subtype) {
        return (defaultSkillsArray[(int)skill] & subtype) != 0;
    }

    /// <summary>
    /// Clears elite on ground vehicles whose prototype cannot be elite, then for elite ground
    /// vehicles marks crew members elite, at most crewNumber of them in list order. Elite units
    /// that are not ground vehicles keep the flag with no further changes.
    /// </summary>
    void InitEliteUnit(ServerUnit unit) {
        if (unit.IsGroundVehicle() && !unit.prototype.canBeElite)
        {
            unit.state.elite = false;
        }

        if (!unit.state.elite)
            return;

        if (unit.IsGroundVehicle()) {
            int count = 0;

            for (int i = 0; i < unit.crewManager.units.Count; ++i)
            {
                // Caps promotion at the prototype's crew size; for example with crewNumber 4 and
                // six entries in the crew list, only the first four become elite.
                if (count >= unit.prototype.crewNumber)
                    break;

                var crewUnit = unit.crewManager.units[i];
                crewUnit.state.elite = true;
                count++;
            }
        }
    }
}
