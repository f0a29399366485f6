/*
 * Manages the infantry held inside a server unit (crew seats first, then passengers) and keeps the
 * owner's state in step with them. Loading, adding and unloading change the ordered units list,
 * and each change is followed by UpdateUnitState and, for most paths, the crewChanged callback.
 * ServerUpdate runs a fixed pipeline each tick: drop destroyed members, perform a deferred
 * passenger unload, rebuild the crewState seat table, drive the hatch and officer, and pin
 * passengers to seat points. ServerStart must run first because every other method reads the owner
 * stored there.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Kite;

public class CrewManager
{
    /// <summary>
    /// Size of the seat table walked by UpdateStoredUnitsVisibility; the final passenger loop fills
    /// seats up to this index, so the owner's crewState array must hold at least this many entries.
    /// </summary>
    internal const int maxCrewState = 30;

    ServerUnit unit;


    /// <summary>
    /// Order matters: indices below the owner's crew number are crew, the rest are passengers, and
    /// index crewNumber - 1 is the member revealed as officer when the hatch opens.
    /// </summary>
    internal List<ServerUnit> units = new List<ServerUnit>();
    /// <summary>
    /// Last hatch state that UpdateHatch acted on; comparing it with the owner's hatch flag is how
    /// a hatch change is detected.
    /// </summary>
    bool hatchOpened;
    internal ServerUnit officer;
    internal delegate void CrewChangedDelegate(CrewManager cm);
    internal CrewChangedDelegate crewChanged;
    /// <summary>
    /// Set from outside to defer a passenger unload; UnloadPassengersIfNeeded clears it and
    /// performs the unload on the next ServerUpdate.
    /// </summary>
    internal bool unloadPassangersInNextServerUpdate;
    private const float closeHatchTime = 30f;
    /// <summary>
    /// Counts down by one per ServerUpdate while the hatch is closed, so an officer hidden at
    /// closing is deactivated 30 updates later.
    /// </summary>
    private float closeHatchTimer;
    /// <summary>
    /// Running index into the countdown unload grid; each call of GetUnloadPointWithFormation takes
    /// the next slot.
    /// </summary>
    int formattedUnloadCount = 0;
    /// <summary>
    /// Holds the abandoned flag from the previous ServerUpdate so the owner's command is stopped
    /// only on the update where it becomes abandoned.
    /// </summary>
    bool wasAbandonedInPreviousFrame = false;
    private const float formationOffset = 2.0f;
    private const float dFromOwnerInFormation = 5.0f;
    private const int countPerRowInFormation = 5;
    private const float trenchUnloadPointLimitSqr = 25.0f;

    /// <summary>
    /// Cached copy of the owner's deployed flag; gunner seats are shown only while it is true.
    /// </summary>
    bool deployed = true;
    /// <summary>
    /// Entrance used by the last LoadUnit that passed one; GetUnloadPoint falls back to it when it
    /// has no target, and -1 makes it choose a random entrance.
    /// </summary>
    int lastUsedEntranceIdx = -1;

    /// <summary>
    /// Dirty flag for the seat table; when set, the next UpdateStoredUnitsVisibility sends one
    /// OnUpdateCrew event and clears it.
    /// </summary>
    bool updateVisibility = true;

    internal void ServerStart(ServerUnit unit)
    {
        this.unit = unit;
        updateVisibility = true;
        lastUsedEntranceIdx = -1;
        // Marks every seat as empty so that the first seat pass treats each assignment as a
        // change.
        for (int i = 0, imax = unit.state.crewState.Length; i < imax; ++i)
            unit.state.crewState[i].unit = -1;
    }

    /// <summary>
    /// Adds a member without any capacity, ownership or entrance check and without firing
    /// crewChanged; the member is hidden, adopts the owner's player and position, and a deployed
    /// heavy gun is linked to the member's deployer only if the deployer has no gun yet.
    /// </summary>
    internal void AddUnit(ServerUnit crewMember)
    {
        units.Add(crewMember);
        crewMember.SetActive(false);
        crewMember.SetOwnerUnit(unit);
        crewMember.state.player = unit.state.player;
        crewMember.ServerPosition = unit.ServerPosition;

        updateVisibility = true;

        if(unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun)
        {
            var deployer = crewMember.TryGetHeavyGunDeployerWeapon();
            if(deployer!= null && deployer.deployedUnit == null)
                deployer.deployedUnit = unit;
        }
    }

    internal void AddUnitAndSendNotification(ServerUnit crewMember)
    {
        AddUnit(crewMember);

        if (crewChanged != null)
            crewChanged(this);
    }

    internal void SetUpdateVisibility()
    {
        updateVisibility = true;
    }

    /// <summary>
    /// With a unit group, the unloaded passengers are collected so the group can give them its
    /// current command right away; without one they are only unloaded.
    /// </summary>
    void UnloadPassengersIfNeeded()
    {
        if (!unloadPassangersInNextServerUpdate)
            return;
        unloadPassangersInNextServerUpdate = false;
        if (unit.unitGroup != null)
        {
            var unitGroup = unit.unitGroup;
            var unloadedUnits = new List<ServerUnit>();
            UnloadPassengers(unloadedUnits);
            unitGroup.ExecuteCurrentCommandOnNewUnits(unloadedUnits);
        }
        else
        {
            UnloadPassengers();
        }
    }

    internal void ServerUpdate()
    {
        // Destroyed members are pruned first so that the seat pass, the hatch logic and the
        // passenger positioning below never index them.
        units.RemoveAll(item => item.isDestroyed);

        UnloadPassengersIfNeeded();

        UpdateStoredUnitsVisibility();

        UpdateHatch();

        UpdateDeployment();

        UpdateServerPassengers();

        // A hidden reserve cave reports cover whenever anyone at all is inside it, living or not.
        var hasReserveTroopsSkill = unit.prototype.auxType.HasFlag(AuxiliaryType.HiddenReserveCave);
        if (hasReserveTroopsSkill)
            unit.state.caveCover = units.Count > 0;

        // stop current command when someone abandoned unit
        if (unit.IsAbandoned() && !wasAbandonedInPreviousFrame && unit.currentCommand != null)
            unit.InternalStopCommand();

        // Updated after the check so that an owner staying abandoned stops its command once, not
        // on every update.
        wasAbandonedInPreviousFrame = unit.IsAbandoned();
    }

    /// <summary>
    /// Inflicts owner-death damage on the occupants and then unloads the survivors lying down. A
    /// blocked auto unload takes the OnDie path instead, an aircraft keeps its occupants, and the
    /// Survive skill skips the damage but still unloads.
    /// </summary>
    internal void OnDieFromTakeDamage(ServerUnit attacker)
    {
        if (units.Count == 0)
            return;
        if (unit.state.blockedAutoUnload) {
            OnDie();
            return;
        }
        if(unit.prototype.type == UnitType.Aircraft)
            return;
        if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Survive, unit.prototype.subtype))
        {
            // Number of crew members allowed to survive; the upper bound passed is the maximum
            // plus one.
            var crewToSurviveCount = Kite.ServerRandom.Range(DamageSystemPrototype.instance.minCrewToSurvive, DamageSystemPrototype.instance.maxCrewToSurvive + 1);
            int alreadySurvived = 0;
            for (int i = 0, imax = units.Count; i < imax; ++i)
            {
                var u = units[i];
                // Members at or past the crew count are passengers and use the passenger damage
                // values; they never count towards the survivor quota.
                var isPassenger = i >= unit.GetCrewNumber();
                var baseDamage = isPassenger ? DamageSystemPrototype.instance.damageToPassengersFromDestroyedOwner : DamageSystemPrototype.instance.damageToSurvivedCrewFromDestroyedOwner;
                var damageSpread = isPassenger ? DamageSystemPrototype.instance.damageSpreadToPassengersFromDestroyedOwner : DamageSystemPrototype.instance.damageSpreadToSurvivedCrewFromDestroyedOwner;
                var damagePercent = baseDamage + ServerRandom.Range(-damageSpread, damageSpread);
                // The roll is raised to a lethal 100 when it lands within sufferLimit of 100 or
                // when the crew quota is already full. Example: sufferLimit 10, base 50, spread
                // 45, roll 92 gives 92 >= 90, so the member takes 100.
                if ((damagePercent >= 100 - DamageSystemPrototype.instance.sufferLimit) || (!isPassenger && alreadySurvived >= crewToSurviveCount))
                    damagePercent = 100;
                if (damagePercent < 100 && !isPassenger)
                    alreadySurvived++;
                // The percentage is applied to the member's full HP as true damage, so 40 percent
                // of 200 HP gives 80.
                u.damageSystem.TakeDamage(attacker, unit.damageSystem.lastAttackerPosition, DamageSystem.DamageType.Hit, u.GetFullHP() * 0.01f * damagePercent, ProjectileType.Bullet,
                            DamageSystem.AttackerDirection.Front, 0f,SpecialDamageType.TrueDamage, AmmoType.Bullet, ExplosionForceType.NoExplosion);
            }
        }
        if (unit.unitGroup != null)
        {
            var unitGroup = unit.unitGroup;
            var unloadedUnits = new List<ServerUnit>();
            UnloadAllUnit(unloadedUnits, UnitState.Stance.Lying);
            unitGroup.ExecuteCurrentCommandOnNewUnits(unloadedUnits);
        }
        else
        {
            UnloadAllUnit(null, UnitState.Stance.Lying);
        }
    }

    /// <summary>
    /// Members already dead are skipped; active members on the field die normally, while inactive
    /// ones still inside are destroyed directly.
    /// </summary>
    internal void OnDie()
    {
        foreach (var u in units)
        {
            if(u.isDead)
                continue;

            if (u.isActive)
                u.OnDie();
            else
                u.DestroyUnit(false);
        }
    }

    internal void OnDestroyUnits()
    {
        foreach (var u in units)
        {
            u.DestroyUnit(false);
        }
    }

    /// <summary>
    /// Only living members start surrendering, but all of them are unloaded afterwards.
    /// </summary>
    internal void OnSurrender()
    {
        foreach (var u in units)
        {
            if(!u.IsAlive())
                continue;
            u.StartSurrender();
        }
        UnloadAllUnit();
    }

    /// <summary>
    /// Deactivating the owner hides each living member and sets the cached hatch flag to the
    /// opposite of the owner's, so the next UpdateHatch always takes its change branch; passing
    /// true does nothing.
    /// </summary>
    internal void SetActive(bool active)
    {
        if(active == false)
        {
            for(int i = 0, imax = units.Count(); i < imax; ++i)
            {
                ServerUnit u = units[i];
                if(u.isDead)
                    continue;
                u.SetActive(active);
            }
            hatchOpened = !unit.state.hatchOpened;
        }
    }

    internal void SetPlayer(PlayerId player)
    {
        for (int i = 0, imax = units.Count(); i < imax; ++i)
        {
            var u = units[i];
            if (u == null) continue;
            u.state.player = player;
        }
    }

    /// <summary>
    /// Shown members are driven as vehicle crew on a ground vehicle and as building occupants
    /// otherwise; hiding a member leaves its driver unchanged.
    /// </summary>
    void SetActiveCrew(ServerUnit crewMember, bool state)
    {
        crewMember.SetActive(state);
        if (state)
        {
            if (unit.IsGroundVehicle())
                crewMember.ChangePrimaryDriver(DriverType.CrewDriver);
            else
                crewMember.ChangePrimaryDriver(DriverType.BuildingDriver);
        }
    }

    /// <summary>
    /// Counts non-null members with HP above zero, whether or not they are shown on the field.
    /// </summary>
    internal int GetActiveCrewNumber()
    {
        int activeCount = 0;
        for(int i = 0, imax = units.Count; i < imax; ++i)
        {
            var u = units[i];
            if(u == null)
                continue;
            if(u.state.hp > 0)
                activeCount++;
        }
        return activeCount;
    }


    /// <summary>
    /// Only vehicles with a hatch are handled. The hatch is forced shut while the crew is partial
    /// and forced open when no one is active; a full crew leaves it as it is.
    /// </summary>
    void UpdateHatch()
    {
        var vm = unit.serverModel as VehicleServerModel;
        if (vm == null || !vm.hasHatch) return;

        if (closeHatchTimer > 0 && unit.state.hatchOpened == false)
        {
            // The officer is deactivated only when the count reaches exactly zero while the hatch
            // stays closed; reopening stops the countdown.
            closeHatchTimer--;
            if (closeHatchTimer == 0 && officer != null)
            {
                officer.SetActive(false);
                officer = null;
            }
        }

        int activeCrewNumber = GetActiveCrewNumber();
        if(activeCrewNumber > 0 && activeCrewNumber < unit.prototype.crewNumber)
            unit.state.hatchOpened = false;
        else if(activeCrewNumber == 0)
            unit.state.hatchOpened = true;

        // officerRevealFromInit stays true until the first update where the hatch does not change,
        // so only a reveal before that point uses RevealFromInit.
        if (hatchOpened == unit.state.hatchOpened)
            officerRevealFromInit = false;
        else
        {
            hatchOpened = unit.state.hatchOpened;
            if (hatchOpened)
            {
                // drone (first row) -> crewNumber(eg 3) -> third crewmember (index2)
                // (drone + passenger number) (eg 1 + 4) -> additional crewmember (index = countOf(0,1,2,3,4)  = 5) 
                if (units.Count > (unit.prototype.crewNumber - 1))
                {
                    officer = units[unit.prototype.crewNumber - 1];
                    if (officer != null && !officer.isDead)
                    {
                        SetActiveCrew(officer, true);
                        if (officerRevealFromInit)
                            unit.AddEvent(new OnUpdateOfficer(officer, OnUpdateOfficer.Option.RevealFromInit)); // no sound for initial build
                        else
                            unit.AddEvent(new OnUpdateOfficer(officer, OnUpdateOfficer.Option.Reveal));
                    }
                }
            }
            else
            {
                if (officer != null)
                {
                    // A living officer still owned by the vehicle gets a hide event and waits for
                    // the timer; a dead or detached one closes the hatch at once and is released.
                    closeHatchTimer = closeHatchTime;
                    if (officer.state.hp != 0 && officer.ownerUnit != null)
                        unit.AddEvent(new OnUpdateOfficer(officer, OnUpdateOfficer.Option.Hide));
                    else
                    {
                        unit.AddEvent(new OnCloseHatch());
                        officer = null;
                    }
                }
                else
                    unit.AddEvent(new OnCloseHatch());
            }
        }
    }

    /// <summary>
    /// Copies the owner's deployed flag so the seat pass can hide gunners while the unit is not
    /// deployed.
    /// </summary>
    void UpdateDeployment()
    {
        if (deployed != unit.state.deployed)
        {
            deployed = unit.state.deployed;
        }
    }

    /// <summary>
    /// UpdateUnitState runs once after the whole loop instead of once per member.
    /// </summary>
    internal void KillAllCrew(ServerUnit attacker)
    {
        for (int i = 0, imax = units.Count; i < imax; ++i)
        {
            var u = units[i];
            if (u != null)
                KillCrewMember(attacker, u);
        }
        UpdateUnitState();
    }

    internal void KillCrewMember(ServerUnit attacker, ServerUnit crewMember)
    {
        // 999 true damage is used to make the hit lethal; members still inside (inactive) are also
        // destroyed, because they are not on the field.
        crewMember.damageSystem.TakeDamage(attacker, unit.damageSystem.lastAttackerPosition, DamageSystem.DamageType.Hit, 999f,
                                           ProjectileType.Bullet, DamageSystem.AttackerDirection.Front, 0f, SpecialDamageType.TrueDamage,
                                           AmmoType.Bullet, ExplosionForceType.NoExplosion);

        if (!crewMember.isActive)
            crewMember.DestroyUnit(false);
    }

    internal void KillRandomCrew(ServerUnit attacker)
    {
        if (units.Count == 0)
            return;
        // Any index can be chosen, crew or passenger, including a member that is already dead.
        var idx = Kite.ServerRandom.Range(0, units.Count);
        var crewMember = units[idx];
        if (crewMember != null)
        {
            KillCrewMember(attacker, crewMember);
            UpdateUnitState();
        }
    }

    internal void OnCrewMemberDied(ServerUnit crewMember)
    {
        // The owner is reported abandoned as soon as no member has HP left.
        if (GetActiveCrewNumber() == 0)
            MonoBehaviourSingleton<Mission>.instance.UnitAbandoned(unit);
    }

    /// <summary>
    /// Crew completion, the elite state and the suspension kick are recomputed together after every
    /// roster change.
    /// </summary>
    void UpdateUnitState()
    {
        UpdateCrewCompletion();
        UpdateEliteState();
        NotifyServerModel();
    }

    void NotifyServerModel()
    {
        var vm = unit.serverModel as VehicleServerModel;
        if (vm != null)
            vm.KickSuspension();
    }

    void UpdateCrewCompletion()
    {
        // Units whose crew type is not tank crew always count as completely crewed.
        if (unit.prototype.crewType == null || unit.prototype.crewType.subtype != Subtype.TankCrew)
        {
            unit.completelyCrewed = true;
            return;
        }
        var currentCrewCount = 0;
        var crewNumber = unit.prototype.crewNumber;
        var vm = unit.serverModel as VehicleServerModel;
        // A hatch seat is taken by the officer, so one fewer tank crewman is needed. Example:
        // crewNumber 4 with a hatch needs 3 living TankCrew members.
        if (vm != null && vm.hasHatch)
            crewNumber--;
        for (int i = 0, imax = units.Count; i < imax; ++i)
        {
            if (units[i].IsAlive() && !units[i].isDestroyed && units[i].prototype.subtype == Subtype.TankCrew)
                currentCrewCount++;
        }
        var nowCompletelyCrewed = currentCrewCount >= crewNumber;
        // The driver repredicts only when completeness actually flips, not on every recount.
        if (unit.completelyCrewed != nowCompletelyCrewed)
        {
            unit.completelyCrewed = nowCompletelyCrewed;
            if (unit.currentDriver != null)
                unit.currentDriver.RePredictFromCurrentCursor();
        }
    }

    internal void SetEliteCrew(bool elite)
    {
        for (int i = 0, imax = units.Count; i < imax; ++i)
            units[i].state.elite = elite;
        UpdateEliteState();
    }

    /// <summary>
    /// Infantry is left untouched. A unit that can be elite becomes elite only when enough living
    /// elite members of the exact crew prototype are aboard; the hatch lowers the count needed by
    /// one, and losing elite clears the facing target.
    /// </summary>
    void UpdateEliteState()
    {
        if (unit.IsInfantry())
            return;
        if (!unit.prototype.canBeElite)
        {
            unit.state.elite = false;
            return;
        }
        var currentCrewCount = 0;
        var crewNumber = unit.prototype.crewNumber;
        var vm = unit.serverModel as VehicleServerModel;
        if (vm != null && vm.hasHatch)
            crewNumber--;
        for (int i = 0, imax = units.Count; i < imax; ++i)
        {
            if (units[i].IsAlive() && !units[i].isDestroyed && units[i].state.elite && units[i].prototype == unit.prototype.crewType)
                currentCrewCount++;
        }
        unit.state.elite = currentCrewCount >= crewNumber;
        if (!unit.state.elite)
            unit.unitToFaceAgainst = null;
    }

    /// <summary>
    /// The officer is excluded even while shown, because UpdateHatch controls it and not the seat
    /// table.
    /// </summary>
    internal bool IsVisibleCrew(int index)
    {
        return units[index].isActive && units[index] != officer;
    }

    /// <summary>
    /// Sight is the larger of two sources: the periscope range needs the skill and a roster at
    /// least as long as the crew number (dead members included), while any shown member gives the
    /// outside crew range.
    /// </summary>
    internal float GetSight()
    {
        float range = 0f;
        // periscope
        if (unit.IsGroundVehicle() && units.Count >= unit.prototype.crewNumber && 
            MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Periscope, unit.prototype.subtype))
        {
            range = SkillSystemPrototype.instance.skillParams.periscopeSightRange;
        }
        // outside crew
        bool visible = false;
        for (int i = 0, imax = units.Count; i < imax; ++i)
        {
            var crewMember = units[i];
            if (crewMember != null && crewMember.isActive)
            {
                visible = true;
                break;
            }
        }
        if(visible)
            range = Mathf.Max(range, SkillSystemPrototype.instance.skillParams.outsideCrewSightRange);
        return range;
    }

    /// <summary>
    /// Needs one active member for each operator of the gunners up to weaponIndex, plus driverCrew
    /// when the current driver is dynamic. Example: operators [1, 2], weaponIndex 1, dynamic driver
    /// with driverCrew 1 gives 4. When self protection applies and every member (or no member) uses
    /// it, there is no gunner.
    /// </summary>
    internal bool HasGunner(int weaponIndex)
    {
        if (unit == null)
            return false;
        if(unit.prototype.crewNumber == 0)
            return true;

        // gunner...
        if(unit.CanCrewUseSelfProtection())
        {
            bool hasNonSelfProtection = false;
            for (int i = 0, imax = units.Count; i < imax; ++i)
            {
                if (!units[i].state.isUsingSelfProtection)
                    hasNonSelfProtection = true;
            }
            if (!hasNonSelfProtection)
                return false;
        }
        var activeCrewNumber = GetActiveCrewNumber();
        var driverCrewNumber = 0;
        var driver = unit.currentDriver;
        if(driver != null)
            driverCrewNumber = driver.IsDynamic() ? unit.prototype.driverCrew : 0;
        var gunnerCount = 0;
        for(int i = 0, imax = Mathf.Min(unit.prototype.gunners.Length, weaponIndex + 1); i < imax; ++i)
            gunnerCount += unit.GetGunner(i).gunnerInfo.operatorCount;
        return activeCrewNumber >= (gunnerCount + driverCrewNumber);
    }

    /// <summary>
    /// Aircraft and crewless prototypes always have a commander; any other unit needs at least one
    /// member with HP left.
    /// </summary>
    internal bool HasCommander()
    {
        if (unit == null)
            return false;
        if (unit.prototype.type == UnitType.Aircraft)
            return true;
        int activeCrewNumber = GetActiveCrewNumber();
        return unit.prototype.crewNumber == 0 || activeCrewNumber > 0;
    }

    internal bool HasDriver()
    {
        if (unit == null)
            return false;

        if (unit.prototype.crewNumber == 0)
            return true;

        var activeCrewNumber = GetActiveCrewNumber();
        return activeCrewNumber >= unit.prototype.driverCrew;
    }

    /// <summary>
    /// Extra passenger seats exist only when the owner's player has the TravelOnVehicles skill for
    /// this subtype.
    /// </summary>
    int GetExtraPassengerNumber()
    {
        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.TravelOnVehicles, unit.prototype.subtype))
            return unit.prototype.extraPassengerNumber;
        return 0;
    }
    /// <summary>
    /// Gives one extra seat only to a deployed heavy gun holding exactly one member whose player
    /// has SupportGunner.
    /// </summary>
    int GetExtraOperatorNumber()
    {
        if (unit.prototype.auxType != AuxiliaryType.DeployedHeavyGun || units.Count != 1)
            return 0;
         return MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SupportGunner) ? 1 : 0;
    }

    /// <summary>
    /// True once occupants exceed the base crew plus passenger seats, meaning extra passengers ride
    /// on the vehicle.
    /// </summary>
    internal bool LimitsTurretRotation()
    {
        if (units.Count > unit.GetCrewNumber() + unit.prototype.passengerNumber)
            return true;
        return false;
    }

    /// <summary>
    /// With shared space each cargo item uses cargoSize slots. Example: 5 occupants plus 1 cargo of
    /// size 2 gives 7 occupied slots.
    /// </summary>
    internal int GetCurrentOccupiedCrewAndPassangerSlots()
    {
        int occupied = units.Count;
        if (unit.prototype.cargoAndPassangersShareSpace)
            occupied += unit.cargoManager.units.Count * unit.prototype.cargoSize;
        return occupied;
    }

    internal int GetCrewAndPassangerCapacity()
    {
        // Capacity adds the base, skill and operator seats. Example: crew 3, passengers 4, no
        // extras gives 7, which the 7 occupied slots in the example above fill completely.
        return unit.GetCrewNumber() + unit.prototype.passengerNumber + GetExtraPassengerNumber() + GetExtraOperatorNumber();
    }

    internal int GetAvailableCrewAndPassangerSlots()
    {
        return GetCrewAndPassangerCapacity() - GetCurrentOccupiedCrewAndPassangerSlots();
    }

    /// <summary>
    /// Critical damage and a full roster both refuse loading; entrances are checked only on
    /// request, through the owner's canStoreUnits flag.
    /// </summary>
    internal bool CanStoreUnit(bool validateEntrances)
    {
        if (unit.state.isCriticalDamaged)
            return false;
        if (GetAvailableCrewAndPassangerSlots() <= 0)
            return false;
        if (validateEntrances)
            return unit.state.canStoreUnits;
        return true;
    }

    /// <summary>
    /// Checks run cheapest first, and most of them refuse: both units alive, infantry only, free
    /// space, then ownership rules and the crew type.
    /// </summary>
    internal bool CanStoreThisUnit(ServerUnit crewMember, bool validateEntrances = false)
    {
        if (unit.state.hp <= 0 || crewMember.state.hp <= 0)
            return false;
        if (crewMember.prototype.type != UnitType.Infantry)
            return false;
        if (!CanStoreUnit(validateEntrances))
            return false;
        // A non-zero active count implies the list is not empty, so reading units[0] is valid;
        // loading into an occupied unit needs the same player as its first member.
        if (GetActiveCrewNumber() != 0 && units[0].state.player != crewMember.state.player)
            return false;

        // we should not load unit INTO field-constructed heavy gun unit
        if (unit.IsBeingTowedOrRescueTowed() && unit.HasMasterUnit() && unit.state.masterUnit.state.player != crewMember.state.player)
            return false; // towed player == unit player

        // unit with deployed weapon
        if(unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && crewMember.state.resources.heavyGun != HeavyGunType.None && GetActiveCrewNumber() >= GetCrewAndPassangerCapacity() + GetExtraOperatorNumber())
            return false;
        
        // but allow *automaticaly* unloading tanks and guns if there is crew requirement for infantry
        if (unit.prototype.crewType != null)
        {
            var requiredAnotherPrototype = unit.prototype.crewType;
            if (crewMember.prototype.type != requiredAnotherPrototype.type) // unit type (Infantry vs Armor i.e.)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Starts true so that an officer revealed before the hatch first settles uses the
    /// RevealFromInit option.
    /// </summary>
    bool officerRevealFromInit = true;

    /// <summary>
    /// Loads a member and, if the owner was abandoned, first hands the owner to the loader: group
    /// membership, capture badges, medical truck nurses, heavy gun deployment and control group.
    /// ignoreCapacity skips every CanStoreThisUnit check.
    /// </summary>
    internal void LoadUnit(ServerUnit crewMember, int entranceIdx = -1, bool validateEntrances = true, bool ignoreCapacity = false)
    {
        if (!ignoreCapacity && !CanStoreThisUnit(crewMember, validateEntrances)) return;

        // Set when the captured owner joins a non dumb group; the group's current command is then
        // issued to it at the very end, after its state has been updated.
        bool wasUnitFreeBeforeLoading = false;
        if (unit.IsAbandoned())
        {
            MonoBehaviourSingleton<Mission>.instance.UnitCapturedUnit(crewMember, unit);

            // Нарушенное владение объектом и сбитые триггеры при высадке пассажира этим объектом.
            // Назначить группу юнита, который заходит в брошенный объект, брошенному объекту.
            // А уж после этого перезаходить в группу с переназначенным юнитом.
            if (unit.unitGroup && unit.unitGroup.HasUnit(unit))
                unit.unitGroup.RemoveUnit(unit);
            if (crewMember.unitGroup)
            {
                crewMember.unitGroup.AddUnit(unit, false);
                if (!unit.IsBuilding() && unit.unitGroup != null && unit.unitGroup.type != UnitGroup.UnitGroupType.Dumb)
                    wasUnitFreeBeforeLoading = true;
            }

            // trophy capturing badges
            // active only for AFV or towed artillery vs not ally
            if (unit.prototype.type == UnitType.Armor || unit.prototype.subtype == Subtype.TowedArtillery)
            {
                if (!MonoBehaviourSingleton<GameLogic>.instance.IsAlly(unit.state.player, crewMember.state.player))
                {
                    var player = unit.GetPlayer();
                    player.captureCounter++;
                    // The extended badge resets the counter, and the basic badge fires on
                    // multiples in between. Example with limits 10 and 3: counts 3, 6 and 9 give
                    // the basic badge and 10 gives the extended one, resetting to 0.
                    if (player.captureCounter >= GameParams.MissionParams.badgeParams[BadgeType.CaptureEnemyUnitExtended])
                    {
                        MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.CaptureEnemyUnitExtended, crewMember);
                        player.captureCounter = 0;
                    }
                    else
                    if (player.captureCounter > 0 && player.captureCounter % GameParams.MissionParams.badgeParams[BadgeType.CaptureEnemyUnit] == 0)
                        MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.CaptureEnemyUnit, crewMember);
                }
            }

            if(unit.prototype.subtype == Subtype.MedicalTruck)
                MonoBehaviourSingleton<SkillSystem>.instance.EquipMedicalTruckWithNurses(unit);
            
            // change resources state for weapon
            if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun)
            {
                var deployer = crewMember.TryGetHeavyGunDeployerWeapon();
                if (deployer != null)
                {
                    crewMember.state.resources.heavyGun = unit.prototype.heavyGunType;
                    deployer.deployedUnit = unit;
                    deployer.CurrentState = ServerHeavyGunDeployer.State.Deployed;
                }
            }
            unit.state.controlGroupID = crewMember.state.controlGroupID;
        }

        // remove crew member from unit if have
        if (crewMember.unitGroup && !unit.IsGroupNeutralContainer())
            crewMember.unitGroup.RemoveUnit(crewMember);

        unit.AddEvent(new OnLoadUnit(crewMember));
        if (unit.GetUnitType() != UnitType.Trench)
            crewMember.ServerPosition = unit.ServerPosition; // not important, crew is invisible inside
        crewMember.SetOwnerUnit(unit);
        units.Add(crewMember);
        // The owner always switches to the loading member's player.
        unit.state.player = crewMember.state.player;
        if (entranceIdx > -1)
            lastUsedEntranceIdx = entranceIdx;

        if (unit.IsBuilding())
            MonoBehaviourSingleton<Mission>.instance.UnitEnteredBuilding(unit, crewMember);
        else if (unit.IsGroundVehicle())
            MonoBehaviourSingleton<Mission>.instance.UnitEnteredGroundVehicle(unit, crewMember);

        UpdateBehaviour();

        // When the crew fills up while the hatch is shut, the member in the officer slot is hidden
        // again, so a closed vehicle shows no commander.
        if (!hatchOpened && units.Count == unit.prototype.crewNumber)
        {
            var vm = unit.serverModel as VehicleServerModel;
            if (vm != null && vm.hasHatch)
            {
                var lastCrewMember = units[unit.prototype.crewNumber - 1];
                if (lastCrewMember != null && lastCrewMember.isActive)
                    SetActiveCrew(lastCrewMember, false);
            }
        }

        updateVisibility = true;
        if (crewChanged != null)
            crewChanged(this);

        UpdateUnitState();

        if (wasUnitFreeBeforeLoading)
            unit.unitGroup.ExecuteCurrentCommandOnNewUnit(unit);
    }

    /// <summary>
    /// Unloading is refused only for a water vehicle whose load position is in deep water.
    /// </summary>
    internal bool CanUnload()
    {
        return !unit.IsWaterVehicle() || !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsDeepWater(unit.GetLoadPosition(), true);
    }


    /// <summary>
    /// Places one member exactly at a point with a chosen driver; unlike UnloadUnit it skips
    /// CanUnload and does not fire crewChanged.
    /// </summary>
    internal void UnloadUnitPrecisely(ServerUnit crewMember, Vector3 at, DriverType driver)
    {
        units.Remove(crewMember);
        if (unit.state.hp > 0)
            UndoSuffering(crewMember);

        crewMember.SetActive(true);
        crewMember.Teleport(at, true);
        crewMember.state.baseStance = UnitState.Stance.Standing;
        crewMember.state.stance = UnitState.Stance.Standing;
        crewMember.ChangePrimaryDriver(driver);
        crewMember.SetOwnerUnit(null);
        UpdateUnitState();

        unit.AddEvent(new OnUnLoadUnit(crewMember, at, false, false));
    }

    internal void UnloadUnit(ServerUnit crewMember)
    {
        UnloadUnit(crewMember, Vector3.zero);
    }

    /// <summary>
    /// Suffering is undone before the unload, and only while the owner has HP; a deep water check
    /// can make the whole call do nothing.
    /// </summary>
    internal void UnloadUnit(ServerUnit crewMember, Vector3 targetPoint)
    {
        if(!CanUnload())
            return;
        units.Remove(crewMember);
        if (unit.state.hp > 0)
            UndoSuffering(crewMember);
        UpdateUnitState();

        UnloadWithEvent(crewMember, targetPoint, false, false);
        if (crewChanged != null)
            crewChanged(this);
    }

    /// <summary>
    /// Countdown unloading places members on the formation grid with a path driver and issues no
    /// move command.
    /// </summary>
    void UnloadWithFormation(ServerUnit crewMember, Vector3 targetPoint, bool moveToTargetPoint, bool selectCrew, UnitState.Stance unloadWithStance = UnitState.Stance.Standing)
    {
        crewMember.SetActive(true);
        Vector3 unloadPoint = GetUnloadPointWithFormation();
        unloadPoint = TerrainManager.AlignToGround(unloadPoint);
        crewMember.state.baseStance = UnitState.Stance.Standing;
        crewMember.ChangePrimaryDriver( DriverType.PathDriver);
        crewMember.SetOwnerUnit(null);
        crewMember.Teleport(unloadPoint, true);
        unit.AddEvent(new OnUnLoadUnit(crewMember, unloadPoint, selectCrew, true));
    }

    /// <summary>
    /// Slot n lies at row n % 5 and column n / 5, measured from a corner 5 right of and 4 behind
    /// the owner in its yaw frame, 2 units apart. Example: n = 7 gives row 2 and column 1, so 5
    /// right minus 4 forward plus 4 forward plus 2 right, which is 7 to the right.
    /// </summary>
    Vector3 GetUnloadPointWithFormation()
    {
        Vector3 forward = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up) * Vector3.forward;
        Vector3 right = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up) * Vector3.right;

        int row = formattedUnloadCount % countPerRowInFormation;
        int collumn = formattedUnloadCount / countPerRowInFormation;

        Vector3 dUnitFromOwner = forward * 4f;
        Vector3 dFirstCrewMemberFromOwner = right * countPerRowInFormation - dUnitFromOwner;
        Vector3 dCrewMemberRowFromFirstCrewMember = forward * ((float)row) * formationOffset;
        Vector3 dCrewMemberCollumnFromFirstCrewMember = right * ((float)collumn) * formationOffset;
        Vector3 dCrewMemberFromOwner = dFirstCrewMemberFromOwner + dCrewMemberRowFromFirstCrewMember + dCrewMemberCollumnFromFirstCrewMember;

        Vector3 unloadPoint = unit.ServerPosition + dCrewMemberFromOwner;
        formattedUnloadCount++;
        return unloadPoint;
    }

    void UnloadWithEvent(ServerUnit crewMember, Vector3 targetPoint, bool moveToTargetPoint, bool selectCrew, UnitState.Stance unloadWithStance = UnitState.Stance.Standing)
    {
        if (unit.state.hp > 0)
            UndoSuffering(crewMember);

        crewMember.SetActive(true);
        Vector3 unloadPoint = GetUnloadPoint(crewMember.ServerPosition, targetPoint);
        // The owner's HP check in UndoSuffering means a member can still be below the limit here
        // only when the owner is dead; such members are scattered in a ring of radius 0.5 *
        // unitSize + 0.5 to 0.5 * unitSize + 1.5 (2.5 to 3.5 for size 4).
        if (crewMember.state.hp < DamageSystemPrototype.instance.sufferLimit / 100f)
        {
            unloadPoint = Kite.ServerRandom.PosAround(unloadPoint, 0.5f * unit.prototype.unitSize + 0.5f, 0.5f * unit.prototype.unitSize + 1.5f);
        }
        else if (unit.IsWaterVehicle())
        {
            // On water the random point is snapped to the nearest spot this member can move on.
            unloadPoint = BlockMap.FindNearestValidPoint(Kite.ServerRandom.PosAround(unloadPoint, 2f, 4f), crewMember.prototype.unitSize, Path.GetMovementFlags(crewMember));
        }
        else
        {
            unloadPoint = Kite.ServerRandom.PosAround(unloadPoint, 1f, 2f);
        }
        unloadPoint = TerrainManager.AlignToGround(unloadPoint);
        crewMember.state.baseStance = UnitState.Stance.Standing;
        crewMember.state.stance = unloadWithStance;
        crewMember.ChangePrimaryDriver(DriverType.PathDriver);
        crewMember.SetOwnerUnit(null);
        crewMember.Teleport(unloadPoint, true);

        // HasFlag is used, so any prototype whose aux type includes the DeployedHeavyGun bit skips
        // the move-away command.
        var hasDeployedWeaponSkill = unit.prototype.auxType.HasFlag(AuxiliaryType.DeployedHeavyGun);
        if (!hasDeployedWeaponSkill)
        {
            var command = new UnitCommand(UnitCommandType.MoveToPoint);
            // Without a target, members spread 4 to 5 units from where they landed; with one they
            // gather 1.5 to 3 units around it, arriving within 10.
            if (!moveToTargetPoint || targetPoint == Vector3.zero)
                command.targetPoint = Kite.ServerRandom.PosAround(unloadPoint, 4f, 5f);
            else
                command.targetPoint = Kite.ServerRandom.PosAround(targetPoint, 1.5f, 3f);
            command.arrivalTolerance = 10f;
            crewMember.ExecuteCommand(command, true);
        }

        unit.AddEvent(new OnUnLoadUnit(crewMember, unloadPoint, selectCrew, true));
    }

    /// <summary>
    /// Only buildings, supply depots and water vehicles use entrances; everything else unloads at
    /// the owner's position.
    /// </summary>
    Vector3 GetUnloadPoint(Vector3 unitPos, Vector3 moveToTargetPoint)
    {
        if (!unit.IsBuilding() && !unit.IsSupplyDepot() && !unit.IsWaterVehicle())
            return unit.ServerPosition;

        var entrances = unit.serverModel.entrances;
        if (entrances.Count <= 0)
            return unit.ServerPosition;

        // For trenches an entrance counts only within 5 units (squared limit 25) of unitPos, the
        // member's own position.
        var trenchUnloadLimit = unit.GetUnitType() == UnitType.Trench ? trenchUnloadPointLimitSqr : float.MaxValue;
        var target = moveToTargetPoint;
        // With no target, the last attacker position is used, so members leave through the
        // entrance nearest the threat.
        if (target == Vector3.zero)
            target = unit.damageSystem.lastAttackerPosition;
        if (target != Vector3.zero)
        {
            float minDistSqr = float.PositiveInfinity;
            int nearestEntranceIdx = -1;
            for (int i = 0, imax = entrances.Count; i < imax; ++i)
            {
                if(!unit.serverModel.entranceValidator[i])
                    continue;
                var distSqr = (entrances[i].position - target).sqrMagnitude;
                var distUnitSqr = (entrances[i].position - unitPos).sqrMagnitude;
                if (distSqr < minDistSqr && distUnitSqr < trenchUnloadLimit)
                {
                    minDistSqr = distSqr;
                    nearestEntranceIdx = i;
                }
            }
            // If no entrance passes the validator and the trench limit, the owner's position is
            // used.
            return nearestEntranceIdx > -1 ? entrances[nearestEntranceIdx].position : unit.ServerPosition;
        }
        // Without any target, the last entrance used for loading is reused; before any recorded
        // entrance a random one is picked.
        int entranceIdx = lastUsedEntranceIdx;
        if (entranceIdx < 0)
            entranceIdx = ServerRandom.Range(0, entrances.Count);
        var entrancePoint = entrances[entranceIdx].position;
        return entrancePoint;
    }

    /// <summary>
    /// Unloads every living member, clears the roster and reports the owner abandoned; dead members
    /// are dropped from the list without unloading.
    /// </summary>
    internal void UnloadAllUnit(List<ServerUnit> unloadedUnits = null, UnitState.Stance unloadWithStance = UnitState.Stance.Standing)
    {
        UnloadAllUnit(Vector3.zero, unloadedUnits, unloadWithStance);
    }

    internal void UnloadAllUnit(Vector3 targetPoint, List<ServerUnit> unloadedUnits = null, UnitState.Stance unloadWithStance = UnitState.Stance.Standing)
    {
        if(!CanUnload())
            return;
        // The officer reference is cleared up front because the list holding it is emptied below.
        officer = null;

        // Skirmish AI groups receive the members as one batch between BeginAddUnits and
        // EndAddUnits.
        if (unit.unitGroup && unit.unitGroup.IsSkirmishAI())
            unit.unitGroup.BeginAddUnits();

        foreach (var crewMember in units)
        {
            if (!crewMember.IsAlive())
                continue;
            if (MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
                UnloadWithFormation(crewMember, targetPoint, targetPoint != Vector3.zero, true, unloadWithStance);
            else
                UnloadWithEvent(crewMember, targetPoint, targetPoint != Vector3.zero, true, unloadWithStance);

            if (unit.unitGroup)
                unit.unitGroup.AddUnit(crewMember, unit.unitGroup.IsSkirmishAI());

            if (unloadedUnits != null)
                unloadedUnits.Add(crewMember);
            // A member leaving a deployed heavy gun loses its heavy gun resource if it carries a
            // deployer.
            if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun)
            {
                var deployer = crewMember.TryGetDeployerWeapon();
                if (deployer != null)
                    crewMember.state.resources.heavyGun = HeavyGunType.None;
            }
        }
        // The emptied owner leaves its group unless it has died.
        if (!unit.isDead && unit.unitGroup)
            unit.unitGroup.RemoveUnit(unit);

        if (unit.unitGroup && unit.unitGroup.IsSkirmishAI())
            unit.unitGroup.EndAddUnits();

        // The hatch is opened, so the next UpdateHatch runs its open branch on the empty vehicle.
        unit.state.hatchOpened = true;
        units.Clear();
        UpdateBehaviour();
        UpdateUnitState();
        if (crewChanged != null)
            crewChanged(this);

        MonoBehaviourSingleton<Mission>.instance.UnitAbandoned(unit);
    }

    internal bool HasPassengers()
    {
        // conditions
        if (units.Count <= unit.GetCrewNumber())
            return false;
        return true;
    }

    /// <summary>
    /// Members at or past the crew count are passengers; the alive check is on the owner, so an
    /// owner that is not alive returns an empty list.
    /// </summary>
    internal List<ServerUnit> GetPassengers()
    {
        List<ServerUnit> passengers = new List<ServerUnit>();

        // conditions
        if (units == null || unit == null)
            return passengers;

        for(int i = 0; i < units.Count; i++)
        {
            ServerUnit passenger = units[i];

            if (i < unit.GetCrewNumber ())
                continue;

            if (!unit.IsAlive())
                continue;

            passengers.Add(passenger);
        }

        return passengers;
    }

    internal void UnloadPassengers(List<ServerUnit> unloadedUnits = null)
    {
        UnloadPassengers(Vector3.zero, unloadedUnits);
    }

    internal void UnloadPassengers(Vector3 targetPoint, List<ServerUnit> unloadedUnits = null)
    {
        if(!CanUnload())
            return;
        int unloaded = 0;

        if (unit.unitGroup && unit.unitGroup.IsSkirmishAI())
            unit.unitGroup.BeginAddUnits();

        // Crew indices are skipped, so only passengers are unloaded, and the crew stays aboard.
        for (int i = 0; i < units.Count; i++)
        {
            var crewMember = units[i];
            if (i < unit.GetCrewNumber())
                continue;
            if (!unit.IsAlive() || !crewMember.IsAlive())
                continue;
            if (MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
                UnloadWithFormation(crewMember, targetPoint, targetPoint != Vector3.zero, true);
            else
                UnloadWithEvent(crewMember, targetPoint, targetPoint != Vector3.zero, true);
            if (unit.unitGroup)
                unit.unitGroup.AddUnit(crewMember, true);

            units.Remove(crewMember);
            // Removal shifts later members down one index. Example: removing index 3 moves index 4
            // to 3, so i goes back to 2 and the loop's ++ lands on 3 again.
            i--; // dont forget to decrease!
            unloaded++;

            if (unloadedUnits != null)
                unloadedUnits.Add(crewMember);
        }
        if (unit.unitGroup && unit.unitGroup.IsSkirmishAI())
            unit.unitGroup.EndAddUnits();
        // Deselection is sent only when passengers actually left and no cargo remains.
        if (unloaded > 0 && unit.cargoManager.units.Count <= 0)
            unit.AddEvent(new OnDeselectUnit());

        UpdateBehaviour();
        UpdateUnitState();
        if (crewChanged != null)
            crewChanged(this);
    }

    /// <summary>
    /// Lifts a member's HP to sufferLimit / 100 if it is lower, so a member that was below the
    /// limit leaves with exactly that HP.
    /// </summary>
    void UndoSuffering(ServerUnit crewUnit)
    {
        var lowBound = DamageSystemPrototype.instance.sufferLimit / 100f;
        if (crewUnit.state.hp < lowBound)
            crewUnit.state.hp = lowBound;
    }

    /// <summary>
    /// A lone occupant sets the owner's behaviour; with two or more, the owner keeps its own.
    /// </summary>
    void UpdateBehaviour()
    {
        if (units.Count == 1)
            unit.state.behaviour = units[0].state.behaviour;
    }

    internal void InitSkills()
    {
        for (int i = 0, imax = units.Count; i < imax; ++i)
        {
            if (units[i] != null && !units[i].isDead)
                MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(units[i]);
        }
    }

    /// <summary>
    /// Passengers are pinned to the model's passenger points and crew are released to position
    /// themselves. When cargo shares space and rides behind, cargo fills the first points. Example:
    /// crew 2, one cargo of size 2, index 3 gives passenger 1 + 2 = 3; past the last point the loop
    /// stops.
    /// </summary>
    void UpdateServerPassengers()
    {
        int maxPassengerCount = unit.serverModel.passengerPoints.Count;
        if(maxPassengerCount <= 0)
            return;

        int crewNumber = unit.GetCrewNumber();
        for (int i = 0, imax = units.Count; i < imax; ++i)
        {
            var crew = units[i];
            if(i < crewNumber)
            {
                crew.ownerManagedServerPosition = false;
                continue;
            }
            int passengerId = i - crewNumber;
            if (unit.prototype.cargoAndPassangersShareSpace && !unit.prototype.cargoRidesInFront)
                passengerId += unit.cargoManager.units.Count * unit.prototype.cargoSize;
            if (passengerId < 0 || passengerId >= maxPassengerCount)
                break;
            crew.ownerManagedServerPosition = true;
            crew.ServerPosition = unit.serverModel.passengerPoints[passengerId].position;
            crew.ServerYaw = Angle.FromDegrees(unit.serverModel.passengerPoints[passengerId].rotation.eulerAngles.y);
        }
    }

    internal bool HasPrimaryGunnerSeat()
    {
        Gunner g = unit.GetGunner(unit.defaultPrimaryGunnerIndex);
        if (g == null)
            return false;
        else
            return (g.gunnerInfo.operatorCount > 0);
    }

    /// <summary>
    /// Advances to the next gunner that has operators. Example: from -1 with gunners [null, 0
    /// operators, 2 operators] it ends at 2; if none qualify it ends at gunners.Length.
    /// </summary>
    void GetNextGunnerIndex(ref int gunnerIdx)
    {
        gunnerIdx++;
        for (int i = gunnerIdx, imax = unit.gunners.Length; i < imax; ++i)
        {
            if (unit.gunners[i] == null || unit.gunners[i].gunnerInfo.operatorCount == 0)
                gunnerIdx++;
            else
                break;
        }
    }

    /// <summary>
    /// Only a ground vehicle with a hatch has a commander seat.
    /// </summary>
    internal bool HasCommanderSeat()
    {
        if (unit.IsGroundVehicle())
        {
            var vm = unit.serverModel as VehicleServerModel;
            return (vm != null && vm.hasHatch);
        }
        else
            return false;
    }

    /// <summary>
    /// Changes are written only when the member or the visibility differ, which keeps the dirty
    /// flag accurate. The commander seat's visibility and active state are left to UpdateHatch.
    /// </summary>
    void SetCrewState(int id, ServerUnit crewMember, bool visible)
    {
        int unitIdx = crewMember != null ? crewMember.unitIdx : -1;
        if(unit.state.crewState[id].unit != unitIdx || unit.state.crewState[id].visible != visible)
        {
            unit.state.crewState[id].unit = unitIdx;
            if(unit.state.crewState[id].seatType != SeatType.Commander)
                unit.state.crewState[id].visible= visible;
            updateVisibility = true;
        }
        if(crewMember != null && unit.state.crewState[id].seatType != SeatType.Commander)
            SetActiveCrew(crewMember, unit.state.crewState[id].visible);
    }

    /// <summary>
    /// Skips dead members and counts each living one it returns in storedCrewMember; it returns
    /// units.Count when none remain.
    /// </summary>
    int GetNext(int unitIdx)
    {
        for (int i = unitIdx + 1; i < units.Count; ++i)
        {
            if (!units[i].isDead)
            {
                ++unit.state.storedCrewMember;
                return i;
            }
        }
        return units.Count;
    }

    /// <summary>
    /// Rebuilds the seat table in a fixed order: drivers, primary gunner, gunners, commander,
    /// building seats, passengers. Each seat takes the next living member, so a seat left empty
    /// pushes its member to the next seat type.
    /// </summary>
    void UpdateStoredUnitsVisibility()
    {
        if (unit.prototype.type == UnitType.Infantry)
            return;
        unit.state.storedCrewMember = 0;
        bool commanderSeat = HasCommanderSeat();
        bool primaryGunner = HasPrimaryGunnerSeat();
        int crewStateId = 0;
        int unitId = GetNext(-1);
        int unitCount = units.Count;
        int driver = unit.prototype.driverCrew;
        // Static positions, towed guns, holes and deployed heavy guns have no driver seats.
        if (unit.prototype.type == UnitType.Building || unit.prototype.type == UnitType.Trench || 
            unit.prototype.subtype == Subtype.TowedArtillery || unit.prototype.subtype == Subtype.TowedAntiTank ||
            unit.prototype.auxType == AuxiliaryType.DiggedHole || unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun)
            driver = 0;
        // Example: crewNumber 4, one driver, a commander seat and a primary gunner seat leave 1
        // ordinary gunner seat.
        int gunner = unit.prototype.crewNumber - driver - (commanderSeat ? 1 : 0) - (primaryGunner ? 1 : 0);
        if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SupportGunner ))
            gunner++;
        bool visible = false;
        var drivers = 0;
        var gunnerIndex = -1;
        int passengers = 0;
        int visiblePassengers = 0;
        var vm = unit.serverModel as VehicleServerModel;
        if (vm != null)
        {
            drivers = vm.visibleDrivers;
            visiblePassengers = vm.visiblePassengers;
        }
        else
        {
            // Non-vehicle owners use one building seat for each model gunner point.
            passengers = unit.serverModel.gunners.Count;
        }

        if (driver > 0)
        {
            for (; crewStateId < unit.prototype.driverCrew; ++crewStateId)
            {
                unit.state.crewState[crewStateId].seatType = SeatType.Driver;
                if (unitId < unitCount)
                {
                    // Drivers are seated only when the roster reaches the crew minus commander or
                    // the vehicle is moving; otherwise the seat stays empty and the member moves
                    // on to later seats. visibleDrivers limits how many are shown.
                    if (unitCount >= (unit.prototype.crewNumber - (commanderSeat ? 1 : 0)) || unit.state.currentDriverState.isMoving)
                    {
                        if (drivers > 0)
                        {
                            visible = true;
                            drivers--;
                        }
                        else
                        {
                            visible = false;
                        }
                        SetCrewState(crewStateId, units[unitId], visible);
                        unitId = GetNext(unitId);
                    }
                    else
                    {
                        SetCrewState(crewStateId, null, false);
                    }
                }
                else
                {
                    SetCrewState(crewStateId, null, false);
                }
            }
        }
        GetNextGunnerIndex(ref gunnerIndex);
        if (primaryGunner)
        {
            unit.state.crewState[crewStateId].seatType = SeatType.PrimaryGunner;
            if (unitId < unitCount)
            {
                // A gunner is shown only while a model gunner point remains for it, and then only
                // while deployed.
                if (gunnerIndex < unit.serverModel.gunners.Count && unit.serverModel.gunners[gunnerIndex] != null)
                {
                    visible = true;
                    GetNextGunnerIndex(ref gunnerIndex);
                }
                else
                {
                    visible = false;
                }

                SetCrewState(crewStateId, units[unitId], visible && deployed);
                unitId = GetNext(unitId);
            }
            else
            {
                SetCrewState(crewStateId, null, false);
            }
            crewStateId++;
        }
        for (int i = 0; i < gunner; ++i)
        {
            unit.state.crewState[crewStateId].seatType = SeatType.Gunner;
            if (unitId < unitCount)
            {
                if (gunnerIndex < unit.serverModel.gunners.Count && unit.serverModel.gunners[gunnerIndex] != null)
                {
                    visible = true;
                    GetNextGunnerIndex(ref gunnerIndex);
                }
                else
                {
                    visible = false;
                }

                SetCrewState(crewStateId, units[unitId], visible && deployed);
                unitId = GetNext(unitId);
            }
            else
            {
                SetCrewState(crewStateId, null, false);
            }
            crewStateId++;
        }
        if (commanderSeat)
        {
            unit.state.crewState[crewStateId].seatType = SeatType.Commander;
            if (unitId < unitCount)
            {
                // The commander follows the cached hatch flag, but SetCrewState only records the
                // member for this seat type.
                SetCrewState(crewStateId, units[unitId], hatchOpened);
                unitId = GetNext(unitId);
            }
            else
            {
                SetCrewState(crewStateId, null, false);
            }
            crewStateId++;
        }
        // The bound compares the absolute seat index with the building seat count, so seats
        // already used by earlier types count against it.
        for (; crewStateId < passengers && crewStateId < maxCrewState; ++crewStateId)
        {
            unit.state.crewState[crewStateId].seatType = SeatType.Building;
            if (unitId < unitCount)
            {
                SetCrewState(crewStateId, units[unitId], true);
                unitId = GetNext(unitId);
            }
            else
            {
                SetCrewState(crewStateId, null, false);
            }
        }
        for (; crewStateId < maxCrewState; ++crewStateId)
        {
            unit.state.crewState[crewStateId].seatType = SeatType.Passenger;
            if (unitId < unitCount)
            {
                // Only the first visiblePassengers passengers are shown; the rest keep their seat
                // hidden.
                if (visiblePassengers > 0)
                {
                    visible = true;
                    visiblePassengers--;
                }
                else
                {
                    visible = false;
                }
                SetCrewState(crewStateId, units[unitId], visible);
                unitId = GetNext(unitId);
            }
            else
            {
                SetCrewState(crewStateId, null, false);
            }
        }
        // One event per change batch, however many seats changed.
        if (updateVisibility)
        {
            updateVisibility = false;
            unit.AddEvent(new OnUpdateCrew());
        }
    }
}
