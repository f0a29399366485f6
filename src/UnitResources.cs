using System;
using UnityEngine;

/// <summary>
/// Ammo, fuel, supplies and extra inventory of <see cref="Unit"/>.
/// </summary>
[Serializable]
public class UnitResources
{
    // non-serializable fields (for caching)
    internal UnitPrototype prototype;

    // supplies
    [Header("Default equipments (0 - 1)")]
    public float ammoAP = 0f;
    public float ammoHE = 0f;
    public float ammoBullet = 0f;
    public float ammoFlame = 0f;
    public float ammoBomb = 0f;
    public float ammoAPBomb = 0f;
    public float fuel = 0f;

    // extra equipments
    [Header("Extra equipments (exact numbers)")]
    public int apcrAmmo = 0;
    public int improvedHEAmmo = 0;
    public int grenade = 0;
    public int panzerfaust = 0;
    public int grenadeAT = 0;
    public int tnt = 0;
    public int smokeGrenade = 0;
    public int mine = 0;
    public int improvedFirePower2Ammo = 0;
    public int reinforce = 0;
    public int satchelCharge = 0;
    public int shovel = 0;
    public HeavyGunType heavyGun = HeavyGunType.None;
    [ConditionalHide(new string[] { "prototype.type", "prototype.watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.OrNot }, new int[] { 4, 0 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
    public int ammoTorpedo = 0;
    [ConditionalHide("prototype.watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalFighter = 0;
    [ConditionalHide("prototype.watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalBomber = 0;
    [ConditionalHide("prototype.watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
    public int navalTorpedoBomber = 0;

    // features
    public bool medkit = false;
    public bool repairkit = false;
    public bool binoculars = false;
    public bool extraFuel = false;
    public bool extraAmmo = false;
    public bool emergencySupplies = false;

    // reinforce
    internal int grenadeMax;
    internal int panzerfaustMax;
    internal int grenadeATMax;
    internal int tntMax;
    internal int smokeGrenadeMax;
    internal int mineMax;
    internal int satchelChargeMax;
    public Supply supply = new Supply();

    /// <summary>
    /// Default constructor.
    /// </summary>
    public UnitResources() { }

    /// <summary>
    /// Copy the resource data.
    /// </summary>
    /// <param name="dest">destination to copy to.</param>
    internal void CopyTo(UnitResources dest)
    {
        dest.prototype = this.prototype;
        dest.ammoAP = this.ammoAP;
        dest.ammoHE = this.ammoHE;
        dest.ammoBullet = this.ammoBullet;
        dest.ammoFlame = this.ammoFlame;
        dest.ammoBomb = this.ammoBomb;
        dest.ammoAPBomb = this.ammoAPBomb;
        dest.fuel = this.fuel;
        dest.ammoTorpedo = this.ammoTorpedo;
        dest.supply.ammo = this.supply.ammo;
        dest.supply.fuel = this.supply.fuel;
        dest.supply.parts = this.supply.parts;
        dest.supply.medicine = this.supply.medicine;
        dest.apcrAmmo = this.apcrAmmo;
        dest.improvedHEAmmo = this.improvedHEAmmo;
        dest.grenade = this.grenade;
        dest.panzerfaust = this.panzerfaust;
        dest.grenadeAT = this.grenadeAT;
        dest.tnt = this.tnt;
        dest.smokeGrenade = this.smokeGrenade;
        dest.mine = this.mine;
        dest.improvedFirePower2Ammo = this.improvedFirePower2Ammo;
        dest.satchelCharge = this.satchelCharge;
        dest.shovel = this.shovel;
        dest.heavyGun = this.heavyGun;
        dest.navalFighter = this.navalFighter;
        dest.navalBomber = this.navalBomber;
        dest.navalTorpedoBomber = this.navalTorpedoBomber;
        dest.medkit = this.medkit;
        dest.repairkit = this.repairkit;
        dest.binoculars = this.binoculars;
        dest.extraFuel = this.extraFuel;
        dest.extraAmmo = this.extraAmmo;
        dest.emergencySupplies = this.emergencySupplies;
        dest.grenadeMax = this.grenadeMax;
        dest.panzerfaustMax = this.panzerfaustMax;
        dest.grenadeATMax = this.grenadeATMax;
        dest.tntMax = this.tntMax;
        dest.smokeGrenadeMax = this.smokeGrenadeMax;
        dest.mineMax = this.mineMax;
        dest.satchelChargeMax = this.satchelChargeMax;
        dest.reinforce = this.reinforce;
    }

    internal void OnEditorCreated()
    {
#if UNITY_EDITOR
        SetDefaultAmmo();
#endif
    }

    /// <summary>
    /// set default ammo amounts based on the fields of <see cref="prototype"/>
    /// </summary>
    internal void SetDefaultAmmo()
    {
        // normal ammo
        ammoAP = prototype.ammoAP > 0 ? 1.0f : 0.0f;
        ammoHE = prototype.ammoHE > 0 ? 1.0f : 0.0f;
        ammoBullet = prototype.ammoBullet > 0 ? 1.0f : 0.0f;
        ammoFlame = prototype.ammoFlame > 0 ? 1.0f : 0.0f;
        ammoBomb = prototype.ammoBomb > 0 ? 1.0f : 0.0f;
        ammoAPBomb = prototype.ammoAPBomb > 0 ? 1.0f : 0.0f;
        fuel = prototype.fuel > 0 ? 1.0f : 0.0f;
        ammoTorpedo = prototype.torpedo;

        // supply ammo
        supply.ammo = prototype.supply.ammo > 0f ? 1.0f : 0.0f;
        supply.fuel = prototype.supply.fuel > 0f ? 1.0f : 0.0f;
        supply.parts = prototype.supply.parts > 0f ? 1.0f : 0.0f;
        supply.medicine = prototype.supply.medicine > 0f ? 1.0f : 0.0f;

        // naval
        navalFighter = prototype.navalFighterCount;
        navalBomber = prototype.navalBomberCount;
        navalTorpedoBomber = prototype.navalTorpedoBomberCount;

        // extra equipments
        apcrAmmo = improvedHEAmmo = grenade = panzerfaust = grenadeAT = improvedFirePower2Ammo = reinforce = 0;

        // features
        medkit = repairkit = binoculars = extraFuel = extraAmmo = emergencySupplies = false;

        // no reinforce for AI
        grenadeMax = panzerfaustMax = grenadeATMax = tntMax = smokeGrenadeMax = mineMax = satchelChargeMax = 0;
    }

    internal void SetInfantryMaxExtraEquipment()
    {
        grenadeMax = grenade;
        panzerfaustMax = panzerfaust;
        grenadeATMax = grenadeAT;
        tntMax = tnt;
        smokeGrenadeMax = smokeGrenade;
        mineMax = mine;
        satchelChargeMax = satchelCharge;
    }

    /// <summary>
    /// Gets the ammo count.
    /// </summary>
    /// <param name="ammo">Name of the ammo in question.</param>
    /// <returns> Corresponding ammo amount.</returns>
    internal int GetAmmoCount(AmmoType ammo)
    {
        switch (ammo)
        {
            // standard
            case AmmoType.AP:
                return Mathf.RoundToInt(ammoAP * prototype.ammoAP);
            case AmmoType.HE:
                return Mathf.RoundToInt(ammoHE * prototype.ammoHE);
            case AmmoType.Bullet:
                return Mathf.RoundToInt(ammoBullet * prototype.ammoBullet);
            case AmmoType.Flame:
                return Mathf.RoundToInt(ammoFlame * prototype.ammoFlame);
            case AmmoType.Bomb:
                return Mathf.RoundToInt(ammoBomb * prototype.ammoBomb);
            case AmmoType.APBomb:
                return Mathf.RoundToInt(ammoAPBomb * prototype.ammoAPBomb);
            // extra
            case AmmoType.Grenade:
                return grenade;
            case AmmoType.GrenadeAP:
                return grenadeAT;
            case AmmoType.Panzerfaust:
                return panzerfaust;
            case AmmoType.APCR:
                return apcrAmmo;
            case AmmoType.ImprovedHE:
                return improvedHEAmmo;
            case AmmoType.ImprovedFirePower2:
                return improvedFirePower2Ammo;
            // supply
            case AmmoType.SupplyAmmo:
                return Mathf.RoundToInt(supply.ammo * prototype.supply.ammo);
            case AmmoType.SupplyFuel:
                return Mathf.RoundToInt(supply.fuel * prototype.supply.fuel);
            case AmmoType.SupplyParts:
                return Mathf.RoundToInt(supply.parts * prototype.supply.parts);
            case AmmoType.Medicine:
                return Mathf.RoundToInt(supply.medicine * prototype.supply.medicine);
            case AmmoType.TNT:
                return this.tnt;
            case AmmoType.SmokeGrenade:
                return this.smokeGrenade;
            case AmmoType.Mine:
                return this.mine;
            case AmmoType.SatchelCharge:
                return this.satchelCharge;
            case AmmoType.Shovel:
                return this.shovel;
            case AmmoType.HeavyGun:
                return this.heavyGun == HeavyGunType.None ? 0 : 1;
            case AmmoType.NavalFighter:
                return navalFighter;
            case AmmoType.NavalBomber:
                return navalBomber;
            case AmmoType.NavalTorpedoBomber:
                return navalTorpedoBomber;
            case AmmoType.Torpedo:
                return ammoTorpedo;
            case AmmoType.Reinforce:
                return reinforce;
            case AmmoType.None:
                return 1;
            default:
                return 0;
        }
    }

    internal int GetAllAmmoCount()
    {
        int amount = 0;

        foreach(AmmoType ammoType in Enum.GetValues(typeof(AmmoType)))
        {
            if(GetMaxAmmoCount(ammoType) > 0)
            {
                amount += GetAmmoCount(ammoType);
            }
        }

        return amount;
    }

    internal int GetSpecialAmmoCount()
    {
        int amount = 0;

        amount += GetAmmoCount(AmmoType.AP);
        amount += GetAmmoCount(AmmoType.APBomb);
        amount += GetAmmoCount(AmmoType.Grenade);
        amount += GetAmmoCount(AmmoType.GrenadeAP);
        amount += GetAmmoCount(AmmoType.HE);
        amount += GetAmmoCount(AmmoType.Panzerfaust);

        return amount;
    }

    /// <summary>
    /// Gets the max count of ammo/extraequip.
    /// </summary>
    /// <param name="ammo">Ammo to check.</param>
    /// <returns>Max ammo count or 0 if not exists.</returns>
    internal int GetMaxAmmoCount(AmmoType ammo)
    {
        switch (ammo)
        {
            case AmmoType.AP:
                return prototype.ammoAP;
            case AmmoType.HE:
                return prototype.ammoHE;
            case AmmoType.Bullet:
                return prototype.ammoBullet;
            case AmmoType.Flame:
                return prototype.ammoFlame;
            case AmmoType.Bomb:
                return prototype.ammoBomb;
            case AmmoType.APBomb:
                return prototype.ammoAPBomb;
            case AmmoType.SupplyAmmo:
                return (int)prototype.supply.ammo;
            case AmmoType.SupplyFuel:
                return (int)prototype.supply.fuel;
            case AmmoType.SupplyParts:
                return (int)prototype.supply.parts;
            case AmmoType.Torpedo:
                return prototype.torpedo;
            default:
                if (DamageSystemPrototype.instance.infantryExtraEquipmentResupplyAllowed)
                {
                    switch (ammo)
                    {
                        case AmmoType.Grenade:
                            return grenadeMax;
                        case AmmoType.Panzerfaust:
                            return panzerfaustMax;
                        case AmmoType.GrenadeAP:
                            return grenadeATMax;
                        case AmmoType.TNT:
                            return tntMax;
                        case AmmoType.SmokeGrenade:
                            return smokeGrenadeMax;
                        case AmmoType.Mine:
                            return mineMax;
                        case AmmoType.SatchelCharge:
                            return satchelChargeMax;
                    }
                }
                return 0;
        }
    }

    /// <summary>
    /// Adds the ammo.
    /// </summary>
    /// <param name="ammo">Ammo to add.</param>
    /// <param name="amount">Amount to add.</param>
    internal void AddAmmo(AmmoType ammo, float amount)
    {
        switch (ammo)
        {
            // standard
            case AmmoType.AP:
                ammoAP = Mathf.Min(ammoAP + amount / (float)prototype.ammoAP, prototype.ammoAP > 0 ? 1.0f : 0.0f);
                break;
            case AmmoType.HE:
                ammoHE = Mathf.Min(ammoHE + amount / (float)prototype.ammoHE, prototype.ammoHE > 0 ? 1.0f : 0.0f);
                break;
            case AmmoType.Bullet:
                ammoBullet = Mathf.Min(ammoBullet + amount / (float)prototype.ammoBullet, prototype.ammoBullet > 0 ? 1.0f : 0.0f);
                break;
            case AmmoType.Flame:
                ammoFlame = Mathf.Min(ammoFlame + amount / (float)prototype.ammoFlame, prototype.ammoFlame > 0 ? 1.0f : 0.0f);
                break;
            case AmmoType.Bomb:
                ammoBomb = Mathf.Min(ammoBomb + amount / (float)prototype.ammoBomb, prototype.ammoBomb > 0 ? 1.0f : 0.0f);
                break;
            case AmmoType.APBomb:
                ammoAPBomb = Mathf.Min(ammoAPBomb + amount / (float)prototype.ammoAPBomb, prototype.ammoAPBomb > 0 ? 1.0f : 0.0f);
                break;
            default:
                // reinforce
                if (DamageSystemPrototype.instance.infantryExtraEquipmentResupplyAllowed)
                {
                    switch (ammo)
                    {
                        case AmmoType.Grenade:
                            ++grenade;
                            break;
                        case AmmoType.Panzerfaust:
                            ++panzerfaust;
                            break;
                        case AmmoType.GrenadeAP:
                            ++grenadeAT;
                            break;
                        case AmmoType.TNT:
                            ++tnt;
                            break;
                        case AmmoType.SmokeGrenade:
                            ++smokeGrenade;
                            break;
                        case AmmoType.Mine:
                            ++mine;
                            break;
                        case AmmoType.SatchelCharge:
                            ++satchelCharge;
                            break;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Updates the ammo count after firing on attack.
    /// </summary>
    /// <param name="ammo">Ammo to take.</param>
    /// <param name="amount">Amount to take.</param>
    internal void Shoot(
        AmmoType ammo,
        float amount = 1f,
        bool apcrDamage = false,
        bool improvedHEDamage = false,
        bool improvedFirePower2Damage = false,
        ServerUnit unit = null
        )
    {
        // override ammo type for check
        if (apcrDamage)
        {
            ammo = AmmoType.APCR;
        }
        else if (improvedHEDamage)
        {
            ammo = AmmoType.ImprovedHE;
        }
        else if (improvedFirePower2Damage)
        {
            ammo = AmmoType.ImprovedFirePower2;
        }

        switch (ammo)
        {
            // standard
            case AmmoType.AP:
                ammoAP -= amount / (float)prototype.ammoAP;
                if (ammoAP < 0f)
                {
                    ammoAP = 0f;
                }
                break;
            case AmmoType.HE:
                ammoHE -= amount / (float)prototype.ammoHE;
                if (ammoHE < 0f)
                {
                    ammoHE = 0f;
                }
                break;
            case AmmoType.Bullet:
                if (unit != null)
                {
                    ammoBullet -= amount / (float)unit.AmmoBullet;
                }
                else
                {
                    ammoBullet -= amount / (float)prototype.ammoBullet;
                }
                if (ammoBullet < 0f)
                {
                    ammoBullet = 0f;
                }
                break;
            case AmmoType.Flame:
                ammoFlame -= amount / (float)prototype.ammoFlame;
                if (ammoFlame < 0f)
                {
                    ammoFlame = 0f;
                }
                break;
            case AmmoType.Bomb:
                ammoBomb -= amount / (float)prototype.ammoBomb;
                if (ammoBomb < 0f)
                {
                    ammoBomb = 0f;
                }
                break;
            case AmmoType.APBomb:
                ammoAPBomb -= amount / (float)prototype.ammoAPBomb;
                if (ammoAPBomb < 0f)
                {
                    ammoAPBomb = 0f;
                }
                break;
            case AmmoType.Grenade:
                --grenade;
                break;
            case AmmoType.GrenadeAP:
                --grenadeAT;
                break;
            case AmmoType.Panzerfaust:
                --panzerfaust;
                break;
            case AmmoType.SupplyAmmo:
                supply.ammo -= amount / (float)prototype.supply.ammo;
                if (supply.ammo < 0f)
                {
                    supply.ammo = 0f;
                }
                break;
            case AmmoType.SupplyFuel:
                supply.fuel -= amount / (float)prototype.supply.fuel;
                if (supply.fuel < 0f)
                {
                    supply.fuel = 0f;
                }
                break;
            case AmmoType.SupplyParts:
                supply.parts -= amount / (float)prototype.supply.parts;
                if (supply.parts < 0f)
                {
                    supply.parts = 0f;
                }
                break;
            case AmmoType.Medicine:
                supply.medicine -= amount / (float)prototype.supply.medicine;
                if (supply.medicine < 0f)
                {
                    supply.medicine = 0f;
                }
                break;
            // extra
            case AmmoType.APCR:
                --apcrAmmo;
                break;
            case AmmoType.ImprovedHE:
                --improvedHEAmmo;
                break;
            case AmmoType.ImprovedFirePower2:
                --improvedFirePower2Ammo;
                break;
            case AmmoType.TNT:
                --tnt;
                break;
            case AmmoType.SmokeGrenade:
                --smokeGrenade;
                break;
            case AmmoType.Mine:
                --mine;
                break;
            case AmmoType.SatchelCharge:
                --satchelCharge;
                break;
            case AmmoType.Shovel:
                --shovel;
                break;
            case AmmoType.NavalFighter:
                --navalFighter;
                break;
            case AmmoType.NavalBomber:
                --navalBomber;
                break;
            case AmmoType.NavalTorpedoBomber:
                --navalTorpedoBomber;
                break;
            case AmmoType.Torpedo:
                --ammoTorpedo;
                break;
            case AmmoType.Reinforce:
                --reinforce;
                break;
        }
    }

    /// <summary>
    /// Determines whether this instance is out of fuel.
    /// </summary>
    /// <param name="indicatorLimit">Limit which determines that unit is out of fuel.</param>
    /// <returns></returns>
    internal bool IsOutOfFuel(float indicatorLimit = 0f)
    {
        if (this.prototype.fuel > 0 && this.fuel <= indicatorLimit && this.supply.fuel <= indicatorLimit)
        {
            return true;
        }

        return false;
    }
}
