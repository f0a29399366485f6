/*
 * Models one defensive position made of several unit groups plus the reserve camps it may draw on.
 * Init partners the first group with the rest, picks one member as the helper handler, records the
 * starting strength, computes the center and hides the groups. The position stays inactive until
 * UpdateVisibility gets a position within the trigger distance of that center; it then shows its
 * groups and starts the work done in Update. Each Update recomputes the center and merges
 * reinforcements that have arrived. It also re-measures strength, asks a reserve for reinforcement
 * when strength falls into a middle band, and rebuilds the members' helper lists. Wipe-outs, air
 * support calls and unit deaths adjust the handler, the help types and the surrender courage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Assertions;
using Kite;

public class DefenseGroup
{
    /// <summary>
    /// Member unit groups; a group is removed from this list when it is wiped out.
    /// </summary>
    public List<UnitGroup> defenseGroups { get; private set; }
    public string defenseGroupName { get; private set; }

    /// <summary>
    /// Set once by UpdateVisibility and never cleared in this class; until then Update does
    /// nothing.
    /// </summary>
    private bool isActive;
    private List<ReserveGroup> reserveGroups;
    /// <summary>
    /// Reserve groups sent here and still on their way; each is merged into a member once it comes
    /// within 30 units of the center.
    /// </summary>
    private List<UnitGroup> incomingReinforcement;

    /// <summary>
    /// Measured once in Init. The reinforcement band is defined as a fraction of this value.
    /// </summary>
    private float originalStrength;
    private float currentStrength;

    private int maxHelpToCall;
    /// <summary>
    /// Counts down one step per reinforcement check, not per second; set to 60 after each dispatch.
    /// </summary>
    private int reinforcementTimer;

    /// <summary>
    /// Once false it stays false: strength is no longer updated and no further reinforcement is
    /// requested.
    /// </summary>
    private bool canCallForReinforcement;

    private Vec2 defenseGroupCenter;
    private UnitGroup.CourageLevel surrenderCourageLevel = UnitGroup.CourageLevel.Fanatic;

    public DefenseGroup()
    {
        defenseGroups = new List<UnitGroup>();
        reserveGroups = new List<ReserveGroup>();
        incomingReinforcement = new List<UnitGroup>();

        maxHelpToCall = 1;
        canCallForReinforcement = true;
    }

    public void Add(UnitGroup unitGroup)
    {
        Add(new List<UnitGroup>() { unitGroup });
    }

    public void Add(List<UnitGroup> unitGroupList)
    {
        defenseGroups.AddRange(unitGroupList);

        if(unitGroupList.Count > 0)
        {
            // Takes the single character at index 20 of the first added group's name; a name
            // shorter than 21 characters throws. Each call with a non-empty list overwrites the
            // name.
            defenseGroupName = "DefenseGroup " + unitGroupList[0].name.Substring(20, 1);
        }
    }

    private bool ShouldCallForReinforcement()
    {
        // True only strictly between 50% and 80% of the starting strength. For example, with an
        // original strength of 200, it is true for current strengths from just above 100 to just
        // below 160. A position already below half calls for nobody.
        return (currentStrength > (originalStrength * 0.5f)) && (currentStrength < (originalStrength * 0.8f));
    }

    private void UpdateCenter()
    {
        defenseGroupCenter = (Vec2)MissionHelper.GetUnitGroupsCenter(defenseGroups);
    }

    private void UpdateIncomingReinforcements()
    {
        if (incomingReinforcement.Count <= 0)
            return;

        // Iterates backwards because arrived entries are removed from the list during the loop.
        for(int i = incomingReinforcement.Count - 1; i >= 0; i--)
        {
            var inReinforcement = incomingReinforcement[i];

            if ((defenseGroupCenter - (Vec2)MissionHelper.GetUnitsCenter(inReinforcement.units)).magnitude < 30f)
            {
                // The entry is dropped even when no member is left to receive it.
                incomingReinforcement.Remove(inReinforcement);

                var finalReinforcementGroup = GetUnitGroupToReinforce();

                if(finalReinforcementGroup != null)
                {
                    // Units move into the first member that is not wiped out.
                    MonoBehaviourSingleton<Mission>.instance.MoveUnitsToAnotherGroup(inReinforcement, GetUnitGroupToReinforce());
                    Debug.Log(string.Format("<color=green>{0} arrived as a reinforcement to {1}</color>", inReinforcement.name, defenseGroupName));
                }
                else
                {
                    Debug.Log(string.Format("<color=green>{0} was not able to recieve the sent reinforcement because it wiped out.</color>", defenseGroupName));
                }
                
            }
        }
    }

    private void UpdateStrenght()
    {
        if (!canCallForReinforcement)
            return;

        // Not reached after calling is disabled, so currentStrength then stays at its last
        // measured value.
        CalculateStrength(out currentStrength);

        Debug.Log(string.Format("{0}: current strenght - {1}, original strenght - {2}", defenseGroupName, currentStrength, originalStrength));
    }

    private void UpdateReinforcementCalling()
    {
        if (!canCallForReinforcement)
            return;

        // A pending cooldown blocks a new request even when strength is in the band.
        if (reinforcementTimer > 0)
        {
            reinforcementTimer--;
        }
        else if (ShouldCallForReinforcement())
        {
            Debug.Log(string.Format("<color=green>{0} has called for reinforcement</color>", defenseGroupName));

            var reinforcementGroup = GetAvailableReinforcement();

            if(reinforcementGroup != null)
            {
                reinforcementTimer = 60;

                SendReinforcementToDefenseGroup(reinforcementGroup);
            }
            else
            {
                Debug.Log(string.Format("<color=green>Noone was able to reinforce {0}</color>", defenseGroupName));
                // No reserve qualified, so this position stops asking for good.
                canCallForReinforcement = false;
            }  
        }
    }

    public void Update()
    {
        if (!isActive)
            return;

        UpdateCenter();

        UpdateIncomingReinforcements();

        UpdateStrenght();

        // Every 10 sec.
        if (MonoBehaviourSingleton<GameLogic>.instance.elapsedTime % 10f < 1f)
            UpdateReinforcementCalling();

        UpdateHelperGroups();
    }

    private void SendReinforcementToDefenseGroup(UnitGroup reinforcementGroup)
    {
        // Marking the group Dumb keeps it out of UpdateHelperGroups. The incoming list keeps it
        // out of GetAvailableReinforcement.
        reinforcementGroup.type = UnitGroup.UnitGroupType.Dumb;
        incomingReinforcement.Add(reinforcementGroup);

        // The target is the center at dispatch time; the group is not redirected if the center
        // later moves.
        MonoBehaviourSingleton<Mission>.instance.AttackMoveToPoint(reinforcementGroup.name, (Vector3)defenseGroupCenter, MoveMode.Normal, null);

        Debug.Log(string.Format("<color=green>{0} has went to {1} as a reinforcement</color>.", reinforcementGroup.name, defenseGroupName));
    }

    private void UpdateHelperGroups()
    {
        // Rebuilt on every Update from the linked reserves, skipping wiped-out groups and groups
        // already sent as reinforcement. This replaces whatever AddReserveForDefenseGroup copied
        // in.
        var allAvailableReserve = new List<UnitGroup>();

        foreach(var group in reserveGroups)
        {
            foreach(var reserveGroup in group.unitGroupDictionary.Keys)
            {
                if(!reserveGroup.IsWipedOut && reserveGroup.type != UnitGroup.UnitGroupType.Dumb)
                    allAvailableReserve.Add(reserveGroup);
            }
        }

        foreach(var dg in defenseGroups)
        {
            // Every member gets the same list, though only the enabled helper handler is meant to
            // use it.
            dg.helperGroups.Clear();
            dg.helperGroups.AddRange(allAvailableReserve);
        }
    }

    private UnitGroup GetUnitGroupToReinforce()
    {
        foreach(var dg in defenseGroups)
        {
            if (dg.IsWipedOut)
                continue;

            return dg;
        }

        return null;
    }

    /// <summary>
    /// Returns the first group, in reserve-link order, that is alive and not helping anyone. The
    /// group must also not already be incoming and must not be in combat; null if none qualifies.
    /// </summary>
    private UnitGroup GetAvailableReinforcement()
    {
        foreach(var reserve in reserveGroups)
        {
            foreach(var reserveGroup in reserve.unitGroupDictionary.Keys)
            {
                if (reserveGroup.IsWipedOut)
                    continue;

                if (reserveGroup.helpedGroup != null)
                    continue;

                if (incomingReinforcement.Contains(reserveGroup))
                    continue;

                if (reserveGroup.isGroupInCombat)
                    continue;

                return reserveGroup;
            }
        }

        return null;
    }

    public void UpdateVisibility(Vector3 unitPos, float triggerDistance)
    {
        // Returns at once when already active, so the reserve refresh below runs only on the call
        // that activates this position. The center used here is the one set in Init, since Update
        // does not run while the position is inactive.
        if (isActive)
            return;

        if ((defenseGroupCenter - (Vec2)unitPos).magnitude < triggerDistance)
        {
            Debug.Log(string.Format("<color=yellow>{0} is visible from now on.</color>", defenseGroupName));

            isActive = true;

            foreach (var group in defenseGroups)
            {
                group.ShowUnitGroup(true);
            }
        }

        if (isActive)
        {
            foreach(var reserve in reserveGroups)
            {
                reserve.ForcedUpdateVisibility();
            }
        }
    }

    private void CalculateStrength(out float strength)
    {
        strength = 0f;

        foreach(var unitGroup in defenseGroups)
        {
            strength += CalculateDamagePotential(unitGroup.units);
            strength += CalculateDefensePotential(unitGroup.units);
        }
    }

    private float[] CalculateDamagePotentialForUnit(ServerUnit unit)
    {
        // One damage-per-second slot for each of the six unit types that UnitGroup.GetUnitType
        // maps indices to.
        var retVal = new float[6];
        int i;

        for (i = 0; i < unit.GetGunnerCount(); i++)
        {
            // Gunners with empty ammo or non-attacking weapons add nothing.
            if (unit.GetGunner(i).serverWeapon.GetAmmoCount() == 0)
                continue;

            WeaponPrototype weaponInfo = unit.GetGunner(i).weaponInfo;
            if (weaponInfo.IsAttackingType() == false)
                continue;

            float reloadTime = unit.GetGunner(i).ReloadTime;
            float reshotTime = unit.GetGunner(i).ReshotTime;

            for (var ii = 0; ii < weaponInfo.projectiles.Length; ii++)
            {
                ProjectilePrototype projectile = weaponInfo.projectiles[ii];
                float dps;
                float dmgUnit = projectile.damage;

                if (dmgUnit <= 0f)
                {
                    dps = 0f;
                }
                else if (weaponInfo.reloadAfterShotNumber > 0)
                {
                    float mag = dmgUnit * weaponInfo.reloadAfterShotNumber;
                    // Magazine case. For example, damage 10, reloadAfterShotNumber 3, reload 4,
                    // reshot 0.5 and preShot 0.1 give mag 30. Time is 4 + 2*0.5 + 3*0.1 = 5.3, so
                    // dps is about 5.66.
                    float time = reloadTime + (weaponInfo.reloadAfterShotNumber - 1) * reshotTime + weaponInfo.reloadAfterShotNumber * weaponInfo.preShotTime;

                    dps = mag / time;
                }
                else
                {
                    // Continuous fire: with damage 10, reshot 0.5 and preShot 0.1, dps is 10 /
                    // 0.6, about 16.7.
                    dps = dmgUnit / (reshotTime + weaponInfo.preShotTime);
                }

                for (int j = 0; j < 6; j++)
                {
                    UnitType vtarget = UnitGroup.GetUnitType(j);
                    if (projectile.ValidateTargetType(vtarget))
                    {
                        // The same dps is added to every target type the projectile accepts,
                        // scaled by that type's damage multiplier.
                        retVal[j] += dps * DamageSystemPrototype.instance.GetDamageMultiplier(projectile.projectileType, unit.prototype.subtype, vtarget);
                    }
                }
            }
        }

        return retVal;
    }

    private float CalculateArmorWeightedAverage(ServerUnit unit)
    {
        float frontWeight = 3f;
        float sideWeight = 1f;
        float backWeight = 0.5f;

        // Front armor counts three times as much as the sides and back armor half as much, and the
        // weights sum to 4.5. For example, front 50, side 30 and back 20 give (150 + 30 + 10) /
        // 4.5 ≈ 42.2, then / 10 ≈ 4.22.
        return ((frontWeight * unit.prototype.frontArmor + sideWeight * unit.prototype.sideArmor + backWeight * unit.prototype.backArmor) / (frontWeight + sideWeight + backWeight)) / 10f;
    }

    private float[] CalculateDefensePotentialForUnit(ServerUnit defenderUnit)
    {
        float[] retVal = new float[6];

        // A sandbag contributes only its first crew member, and only under the Infantry slot.
        if (defenderUnit.prototype.subtype == Subtype.SandbagInstallation)
        {
            if (defenderUnit.crewManager.units.Count > 0)
            {
                ServerUnit unit = defenderUnit.crewManager.units[0];
                if (unit.IsAlive())
                {
                    // Score is hp times full hp over 10. For example, hp 0.5 and full hp 200 give
                    // 10.
                    retVal[UnitGroup.GetUnitTypeIdx(UnitType.Infantry)] += (unit.state.hp * unit.GetFullHP()) / 10f;
                }
            }
        }
        else if (defenderUnit.IsBuilding() && defenderUnit.crewManager.units.Count > 0)
        {
            foreach (var unit in defenderUnit.crewManager.units)
            {
                if (unit.IsAlive())
                {
                    retVal[UnitGroup.GetUnitTypeIdx(UnitType.Building)] += (unit.state.hp * unit.GetFullHP()) / 10f;
                }
            }
        }
        else
        {
            retVal[UnitGroup.GetUnitTypeIdx(defenderUnit.GetUnitType())] += (defenderUnit.state.hp * defenderUnit.GetFullHP()) / 10f;
        }

        return retVal;
    }

    float CalculateDamagePotential(List<ServerUnit> unitList)
    {
        float retVal = 0f;

        foreach (var unit in unitList)
        {
            var result = CalculateDamagePotentialForUnit(unit);

            foreach (var dmg in result)
            {
                retVal += dmg;
            }
        }

        return retVal;
    }

    float CalculateDefensePotential(List<ServerUnit> unitList)
    {
        float retVal = 0f;

        int nUnitType = 6;
        float[] tempDefensePotentials = new float[nUnitType];

        foreach (var unit in unitList)
        {
            var result = CalculateDefensePotentialForUnit(unit);

            // Armor and vehicle scores are scaled by the weighted armor average.
            result[UnitGroup.GetUnitTypeIdx(UnitType.Armor)] *= CalculateArmorWeightedAverage(unit);
            result[UnitGroup.GetUnitTypeIdx(UnitType.Vehicle)] *= CalculateArmorWeightedAverage(unit);

            // Buildings boost their Building slot by 80% (×1.8) and trenches by 60% (×1.6).
            if (unit.GetUnitType() == UnitType.Building)
                result[UnitGroup.GetUnitTypeIdx(UnitType.Building)] += result[UnitGroup.GetUnitTypeIdx(UnitType.Building)] * 0.8f;
            if(unit.GetUnitType() == UnitType.Trench)
            {
                result[UnitGroup.GetUnitTypeIdx(UnitType.Building)] += result[UnitGroup.GetUnitTypeIdx(UnitType.Building)] * 0.6f;
            }

            for(var i = 0; i < nUnitType; i++)
            {
                tempDefensePotentials[i] += result[i];
            }
        }

        foreach(var i in tempDefensePotentials)
        {
            retVal += i;
        }

        return retVal;
    }

    public void Init()
    {
        if(defenseGroups.Count > 0)
        {
            // The first group becomes the partner anchor for all the others; a single-group
            // position adds no partners.
            for(int i = 1; i < defenseGroups.Count; i++)
            {
                var group = defenseGroups[i];
                defenseGroups[0].AddPartnerGroup(group);
            }
        }

        foreach(var group in defenseGroups)
        {
            // Disabling every member first makes SetNewHelpCallerForDefenseGroup take the branch
            // that picks the first group not wiped out.
            group.EnableHelperGroups(false);
        }

        SetNewHelpCallerForDefenseGroup();
        // Strength is measured after setup, and the current value starts equal to it, so the
        // position begins above the reinforcement band.
        CalculateStrength(out originalStrength);
        currentStrength = originalStrength;

        foreach (var group in defenseGroups)
        {
            group.maxHelpToCall = maxHelpToCall;
        }

        foreach (var group in defenseGroups)
        {
            // Adds air support and support to whatever help types each group already has.
            group.possibleHelpTypes |= UnitGroup.HelpType.AirSupport | UnitGroup.HelpType.Support;
        }

        UpdateCenter();

        foreach(var unitgroup in defenseGroups)
        {
            unitgroup.ShowUnitGroup(false);
        }

        if (defenseGroupName != null)
        {
            Debug.Log(string.Format("<color=green>{0}</color> has been initialized", defenseGroupName));
        }
    }

    public void AddReserveForDefenseGroup(ReserveGroup reserveGroup)
    {
        reserveGroups.Add(reserveGroup);

        foreach(var group in defenseGroups)
        {
            // Only members already added receive these helpers, so the defense group must be
            // filled first. UpdateHelperGroups later replaces these lists once the position is
            // active.
            group.helperGroups.AddRange(reserveGroup.unitGroupDictionary.Keys);
        }
    }
    private void SetNewHelpCallerForDefenseGroup()
    {
        UnitGroup newHelperHandler = null;
        UnitGroup handler = null;
        foreach(var group in defenseGroups)
        {
            if(group.AreHelperGroupsEnabled())
            {
                handler = group;
                break;
            }
        }

        // With an existing handler, the first other member not wiped out takes over. Otherwise,
        // the first member not wiped out becomes handler.
        if(handler != null)
        {
            foreach(var group in defenseGroups)
            {
                if (group == handler || group.isWipedOut)
                    continue;
                newHelperHandler = group;
                newHelperHandler.EnableHelperGroups(true);
                Debug.Log(string.Format("The helper handler for {0} has been changed from {1} to {2}", defenseGroupName, handler.name, newHelperHandler.name));
                break;
            }
        }
        else
        {
            foreach(var group in defenseGroups)
            {
                if (group.isWipedOut)
                    continue;
                newHelperHandler = group;

                newHelperHandler.EnableHelperGroups(true);
                break;
            }
        }

        if (newHelperHandler != null)
        {
            // All other members, the previous handler included, are disabled. When no successor is
            // found, nothing is disabled and the old handler keeps its helpers.
            foreach(var group in defenseGroups)
            {
                if (group == newHelperHandler)
                    continue;
                group.EnableHelperGroups(false);
            }
        }
        else
        {
            Debug.Log(string.Format("<color=red>No unit group was eligible to be the new helping handler for {0}</color>", defenseGroupName));
        }
    }

    private void CheckHelpCallerForDefenseGroup(UnitGroup wipedGroup)
    {
        foreach (var group in defenseGroups)
        {
            // Acts only if the wiped group is the current handler. It must run before the group is
            // removed, so the wiped group is still found as handler and skipped as successor.
            if (group.AreHelperGroupsEnabled() && group == wipedGroup)
            {
                Debug.Log(string.Format("{1} needs new helper handler instead of {0}", group.name, defenseGroupName));
                SetNewHelpCallerForDefenseGroup();
            }
        }
    }
    public void OnDefenseGroupWipeOut(UnitGroup wipedGroup)
    {
        if (defenseGroups.Contains(wipedGroup))
        {
            CheckHelpCallerForDefenseGroup(wipedGroup);

            defenseGroups.Remove(wipedGroup);

            if (defenseGroups.Count <= 0)
            {
                Debug.Log(string.Format("<color=magenta>All groups in {0} has been wiped out.</color>", defenseGroupName));
            }
        }
    }

    public void OnDefenseGroupCalledForAirSupport(UnitGroup callerGroup)
    {
        if (defenseGroups.Contains(callerGroup))
        {
            foreach (var group in defenseGroups)
            {
                // Replaces the help flags on every member, dropping air support for the whole
                // position; nothing in this class adds it back.
                group.possibleHelpTypes = UnitGroup.HelpType.Freelancer | UnitGroup.HelpType.Artillery | UnitGroup.HelpType.Support;
                Debug.Log(string.Format("Calling airsupport has been disabled for {0}", group.name));
            }
        }
    }

    private void ChangeSurrenderCourage(UnitGroup.CourageLevel courageLevel)
    {
        surrenderCourageLevel = courageLevel;

        foreach(var group in defenseGroups)
        {
            group.surrenderCourage = courageLevel;
        }
    }

    public bool ContainsUnit(ServerUnit unit)
    {
        foreach(var group in defenseGroups)
        {
            if(group.units.Contains(unit))
            {
                return true;
            }
        }

        return false;
    }

    private bool HasGroundVehicle()
    {
        foreach(var group in defenseGroups)
        {
            foreach(var unit in group.units)
            {
                if(unit.IsGroundVehicle() && !unit.isDead && !unit.isDestroyed)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public void OnUnitDied(ServerUnit unit)
    {
        // Decided from this position's own units, not the one that died: once no live ground
        // vehicle remains, all members switch to Coward, and the guard makes that switch happen
        // only once.
        if (surrenderCourageLevel != UnitGroup.CourageLevel.Coward && !HasGroundVehicle())
            ChangeSurrenderCourage(UnitGroup.CourageLevel.Coward);
    }
}
