/*
 * Client-side Unity component for one battlefield unit. It answers gameplay questions about the
 * unit, such as type, towing, targetability, selectability, visibility, alignment and voice
 * reports, mostly by reading its synced UnitState and its UnitPrototype. ClientStart binds the
 * UnitFeedbackBase component and, for active units or structures, runs InitModel to build the
 * model and one ClientWeapon per server gunner; OnSetActive builds it later for units that started
 * inactive. ClientUpdate runs once per frame: it resets the cached alignment, then drives
 * feedback, trampling, damage and ownership timestamps, and every weapon. Other units (owner,
 * crew, squad members) are held as integer indices and looked up through
 * GameLogic.instance.clientUnitByIndex on each call, so a lookup yields null once that unit is no
 * longer registered there.
 */
using Kite;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// SelectionBase makes a click on any child mesh in the Unity editor select this object, and
/// ExecuteInEditMode lets its Unity message methods run outside play mode.
/// </summary>
[SelectionBase]
[ExecuteInEditMode]
public class Unit : MonoBehaviour
{
    public UnitType GetUnitType() { return prototype.type; }
    /// <summary>
    /// Looked up through GameLogic on every access from state.player, so the team follows any
    /// change of owning player without being cached.
    /// </summary>
    internal TeamId team { get { return GameLogic.instance.GetPlayerTeam(state.player); } }
    public UnitState state;
    internal UnitGroup unitGroup { get { return state.unitGroup; } }
    internal ServerUnit serverUnit;
    public UnitPrototype prototype;
    internal bool isDead { get { return state.isDead; } }
    internal bool isWalkingDead { get { return state.isWalkingDead; } }
    /// <summary>
    /// Decided by hp alone and does not read the isDead flag that isDead and GetHealthStatus use.
    /// </summary>
    public bool IsAlive() { return state.hp > 0; }
    /// <summary>
    /// ClientUpdate uses this to stop trampling. A walking-dead unit is flagged dead but does not
    /// count as functionally dead.
    /// </summary>
    internal bool IsFunctionallyDead() { return state.isDead && !state.isWalkingDead; }         // used for hitting dead bodies

    //SwitchableControl
    internal bool isControllable;
    /// <summary>
    /// The setter has side effects every time it is assigned: a selection voice when true, adding
    /// to or removing from GameLogic.selectedClientUnits, and a refresh flag for the info panel.
    /// Assigning the same value again repeats all of them.
    /// </summary>
    internal bool isSelected
    {
        get { return _isSelected; }
        set
        {
            _isSelected = value;

            if (_isSelected && GameLogic.instance.voiceSystem)
            {
                // The last argument is 1 when the unit is in stealth and 0 otherwise. The cause is
                // the default status report with both driver and gunner damage considered.
                GameLogic.instance.voiceSystem.PlayVoice(this, VoiceLibrary.ReportType.Selection, VoiceLibrary.ReportChannel.Transmission,
                    GetDefaultStatusReport(true, true), IsInStealth() ? 1 : 0);
            }

            if (value)
            {
                GameLogic.instance.selectedClientUnits.Add(this);
            }
            else
            {
                GameLogic.instance.selectedClientUnits.Remove(this);
            }

            // Set for both selection and deselection, so the panel rebuilds either way.
            InfoPanelUI.instance.selectionChanged = true;
        }
    }

    /// <summary>
    /// Writes are ignored for Dummy units and while no prototype is assigned, so the flag keeps its
    /// previous value, which starts as false.
    /// </summary>
    internal bool isHighlighted { get { return _isHilighted; } set { if (prototype != null && prototype.type != UnitType.Dummy) _isHilighted = value; } }
    [HideInInspector]
    public bool isPreview = false;
    /// <summary>
    /// A Debug bit shows for every viewer. A Coop bit shows only when the local player is on this
    /// unit's team.
    /// </summary>
    public bool IsOutlineHighlighted
    {
        get
        {
            return
                (state.outlineHighlightState & UnitState.OutlineHighlightState.Debug) > 0 ||
                ((state.outlineHighlightState & UnitState.OutlineHighlightState.Coop) > 0 && GameLogic.instance.GetLocalPlayerTeam() == team);
        }
    }
    /// <summary>
    /// Coop wins when both bits are set. When neither is set the colour is Color.clear, which draws
    /// nothing.
    /// </summary>
    public Color OutlineHighlightColor
    {
        get
        {
            if ((state.outlineHighlightState & UnitState.OutlineHighlightState.Coop) > 0)
                return GameParams.UnitParams.coopHighlightColor;
            else if ((state.outlineHighlightState & UnitState.OutlineHighlightState.Debug) > 0)
                return GameParams.UnitParams.debugHighlightColor;
            else
                return Color.clear;
        }
    }

    protected bool _isSelected = false;
    private bool _isHilighted = false;

    //Aux unit (trailer) properties
    internal Unit trailer;

    //Unit weapon feedback (core of graphics and audio feedback)
    internal UnityEngine.AudioSource audioSource;

    /// <summary>
    /// float.MinValue means "never". ClientUpdate overwrites it with Time.unscaledTime when hp
    /// drops.
    /// </summary>
    internal float lastDamagedTime =  float.MinValue;
    /// <summary>
    /// Stamped by ClientUpdate when ownership of the unit passes to the local player.
    /// </summary>
    internal float recievedTime =  float.MinValue;

    /// <summary>
    /// Position at which terrain was last trampled. UpdateTrample measures movement against it.
    /// </summary>
    internal Vector3 lastServerPosition;
    internal UnitFeedbackBase feedback;
    /// <summary>
    /// Index-aligned with serverUnit's gunners. It stays null until InitModel runs, which is why
    /// the weapon lookups below check for null.
    /// </summary>
    private ClientWeapon[] weapons;
    internal UnitState.CrewState crewState;
    public RuntimeAnimatorController crewAnimatorController;
    /// <summary>
    /// Makes ClientStart run its setup only once.
    /// </summary>
    private bool clientInitialized = false;
    /// <summary>
    /// Lets OnSetActive build the model later for units that were inactive and not structures when
    /// ClientStart ran.
    /// </summary>
    private bool modelInitialized = false;

    internal ScrollingCombatText scrollingCombatText;
    private RangeGUI rangeGUI;
    private Vector3 tramplePos;
    internal AntiGoalNode antiGoal;
    /// <summary>
    /// -1 marks "not sampled yet", so the first hp seen in ClientUpdate is not counted as damage.
    /// </summary>
    private float lastHP = -1;
    private float lastProtectionHP = -1;

    private PlayerId lastPlayer;
    /// <summary>
    /// None (-1) is the "not computed" value held by the cache below.
    /// </summary>
    internal enum UnitAlignment
    {
        None = -1,
        Neutral,
        Own,
        Allied,
        Enemy,
    }
    /// <summary>
    /// Per-frame cache of CalculateUnitAlignment for the local player. The flag below is cleared at
    /// the start of ClientUpdate.
    /// </summary>
    private Unit.UnitAlignment alignmentToLocalPlayer = Unit.UnitAlignment.None;
    private bool alignmentToLocalPlayerCalculatedThisFrame = false;
    private VoiceSystem.VoiceInProgress banzaiVoice;

    // Connected units
    internal Unit ownerUnit
    {
        // A negative index means no owner. Otherwise the owner is looked up on every access and is
        // null if it is no longer in clientUnitByIndex.
        get
        {
            if (state.ownerUnit < 0) return null;
            Unit unit = null;
            if (GameLogic.instance.clientUnitByIndex.TryGetValue(state.ownerUnit, out unit)) return unit;

            return null;
        }
    }

    internal bool HasOwner()
    {
        return ownerUnit != null;
    }

    internal bool HasTargetableOwner() // Has valid owner thats targetable(Excludes AP etc.)
    {
        return ownerUnit != null && ownerUnit.IsTargetable();
    }

    internal bool HasNonTargetableOwner() // Has valid owner thats not targetable
    {
        return ownerUnit != null && ownerUnit.IsTargetable() == false;
    }

    /// <summary>
    /// A trench's crew follows the gunners its BuildingFeedback holds, capped at 30; for example,
    /// 42 gunners give 30. Other units, and trenches without BuildingFeedback, use
    /// prototype.crewNumber.
    /// </summary>
    internal int GetCrewNumber()
    {
        if (GetUnitType() == UnitType.Trench)
        {
            BuildingFeedback trench = feedback as BuildingFeedback;
            if (trench)
            {
                return Mathf.Min(trench.gunners.Count, 30);
            }
        }

        return prototype.crewNumber;
    }

    /// <summary>
    /// Crew entries whose index is not registered are skipped, so the list can be shorter than
    /// crewState.
    /// </summary>
    internal List<Unit> GetCrewUnits()
    {
        List<Unit> units = new List<Unit>();

        for (int c = 0; c < state.crewState.Length; ++c)
        {
            Unit crew;
            if (GameLogic.instance.clientUnitByIndex.TryGetValue(state.crewState[c].unit, out crew))
                units.Add(crew);
        }

        return units;
    }

    /// <summary>
    /// Seats are crew plus passengers plus skill extras. For example, crew 2, passengers 4,
    /// TravelOnVehicles with extraPassengerNumber 2, and a DeployedHeavyGun with SupportGunner give
    /// 2+4+2+1 = 9.
    /// </summary>
    internal int GetSeatNumbers()
    {
        int extraSeats = 0;
        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.TravelOnVehicles, prototype.subtype))
            extraSeats = prototype.extraPassengerNumber;
        if (prototype.auxType == AuxiliaryType.DeployedHeavyGun &&
            MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.SupportGunner))
            extraSeats++;
        return GetCrewNumber() + prototype.passengerNumber + extraSeats;
    }

    /// <summary>
    /// IsCargo is true for every owned non-infantry unit, so this holds only for an owned infantry
    /// unit that is not a module and whose owner is not a building.
    /// </summary>
    internal bool IsLockedChild()
    {
        return ownerUnit != null
            && !ownerUnit.IsBuilding()
            && !IsCargo()
            && !IsModule();
    }

    /// <summary>
    /// Locked children take their position from the owner, except while using or returning from
    /// self-protection, when their own serverState position is used. ServerPosition depends on
    /// this.
    /// </summary>
    internal bool HasOwnTransforms()
    {
        if (IsLockedChild() == false)
            return true;
        return state.isUsingSelfProtection || state.isReturningFromSelfProtection;
    }

    /// <summary>
    /// An owned module never has its own visibility. Any other unit has it when it has no owner or
    /// its owner is a building.
    /// </summary>
    internal bool HasOwnVisibility()
    {
        if (IsModule() && HasOwner())
            return false;
        return ownerUnit == null || ownerUnit.IsBuilding();
    }

    internal bool IsInBuilding()
    {
        return ownerUnit != null && ownerUnit.IsBuilding();
    }

    /// <summary>
    /// A unit counts as at a window when the owning building's BuildingFeedback lists it as a
    /// gunner (index 0 or above). IsInBuildingRoom is the complement for the same owner, and both
    /// are false when the owner is not a building or its feedback is not BuildingFeedback.
    /// </summary>
    internal bool IsAtBuildingWindow()
    {
        if (ownerUnit == null || !ownerUnit.IsBuilding()) return false;
        BuildingFeedback building = ownerUnit.feedback as BuildingFeedback;
        return building ? building.GetCrewGunnerIndex(this) >= 0 : false;
    }

    internal bool IsInBuildingRoom()
    {
        if (ownerUnit == null || !ownerUnit.IsBuilding()) return false;
        BuildingFeedback building = ownerUnit.feedback as BuildingFeedback;
        return building ? building.GetCrewGunnerIndex(this) < 0 : false;
    }

    // Type evaluation

    public bool IsSupplyDepot()
    {
        // A Supply-subtype unit without drivers counts as a depot. IsStationary repeats the same
        // test.
        return prototype.subtype == Subtype.Supply && prototype.drivers.Length == 0;
    }

    public bool IsInfantrySupplyDepot()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.InfantrySupply);
    }

    public bool IsCaptureLocked()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.CaptureLocked);
    }

    /// <summary>
    /// The CaptureLocked flag overrides all other checks. Otherwise the Captureable subtype,
    /// zeppelins and supply depots qualify.
    /// </summary>
    public bool IsCaptureable()
    {
        if (IsCaptureLocked())
            return false;

        return prototype.subtype == Subtype.Captureable || IsZeppelin() || IsSupplyDepot();
    }

    /// <summary>
    /// Zeppelins are operational only in Classic game type, and every other unit only outside it.
    /// For example, a supply depot in a Classic lobby is not operational, so
    /// IsCaptureableInCurrentGameMode is false for it.
    /// </summary>
    public bool IsOperationalInCurrentGameMode()
    {
        return IsZeppelin() == (Multiplayer.instance.lobbySettings.gameType == GameType.Classic);
    }

    public bool IsCaptureableInCurrentGameMode()
    {
        return IsCaptureable() && IsOperationalInCurrentGameMode();
    }

    
    public bool IsZeppelin()
    {
        return prototype.type == UnitType.ClassicZeppelin;
    }

    internal bool IsInAircraft()
    {
        return ownerUnit != null && ownerUnit.prototype.type == UnitType.Aircraft;
    }

    internal bool IsNavalAircraft()
    {
        return (prototype.type == UnitType.Aircraft && serverUnit.aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT) ||
            serverUnit.aircraftType == AircraftType.NavalBomber ||
            serverUnit.aircraftType == AircraftType.NavalTorpedoBomber;
    }

    /// <summary>
    /// Returns false when no slot resolves to an alive unit, and also when the first alive member
    /// is a different unit.
    /// </summary>
    internal bool IsNavalAircraftSquadLeader()
    {
        // Squad members refer to leader only as long as it's alive, so the first in list should be the first 'alive' member
        for (int i = 0, count = 3; i < count; i++)
        {
            Unit member = null;
            if (GameLogic.instance.clientUnitByIndex.TryGetValue(state.squadMembers[i], out member))
            {
                if (member.IsAlive())
                {
                    return member == this;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Averages the ServerPosition of the alive members found in the three squad slots. For
    /// example, alive members at x=10 and x=20 with the third dead give x=15.
    /// </summary>
    internal Vector3 GetNavalAircraftSquadPosition()
    {
        Vector3 pos = new Vector3();
        int added = 0;
        for (int i = 0, count = 3; i < count; i++)
        {
            Unit member = null;
            if (GameLogic.instance.clientUnitByIndex.TryGetValue(state.squadMembers[i], out member))
            {
                if (member.IsAlive())
                {
                    pos += member.ServerPosition;
                    added += 1;
                }
            }
        }

        pos /= added;
        return pos;
    }

    /// <summary>
    /// OnVoiceOver uses a count of zero to drop a death report for the squad.
    /// </summary>
    internal int GetAliveSquadMembers()
    {
        int squadMembers = 0;
        for (int i = 0, count = 3; i < count; i++)
        {
            Unit member = null;
            if (GameLogic.instance.clientUnitByIndex.TryGetValue(state.squadMembers[i], out member))
            {
                if (member.IsAlive())
                    ++squadMembers;
            }
        }

        return squadMembers;
    }

    /// <summary>
    /// Any aircraft not flagged ParkedUnit counts as airborne. IsVisible lets these skip the
    /// level-limits check for own and allied viewers.
    /// </summary>
    public bool IsAirborneAircraft()
    {
        return GetUnitType() == UnitType.Aircraft && Utils.HasFlag(prototype.auxType, AuxiliaryType.ParkedUnit) == false;
    }

    public bool IsWatercraft()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.Watercraft);
    }
    public bool IsAmphibious()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.Amphibious);
    }

    /// <summary>
    /// A tractor must itself be untowable (towingMode None) and not hooked to a master unit. It
    /// also needs the default tractor flag, the rescue vehicle flag, or the Hook skill for its
    /// subtype.
    /// </summary>
    internal bool CanTow()
    {
        return prototype.towingMode == TowingMode.None &&
            !HasMasterUnit() &&                     // cannot chain
            prototype.towingMode != TowingMode.Cascade &&
            (
                prototype.defaultTractor ||
                Utils.HasFlag(prototype.auxType, AuxiliaryType.RescueVehicle) ||
                MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.Hook, prototype.subtype)
            );
    }

    /// <summary>
    /// Any prototype with a towing mode is always Towing. Other units become RescueTowing only
    /// while CanBeRescueTowed holds.
    /// </summary>
    public GettingTowedPotential gettingTowedPotential
    {
        get
        {
            if (prototype.towingMode != TowingMode.None)
                return GettingTowedPotential.Towing;
            else
            {
                if (CanBeRescueTowed())
                    return GettingTowedPotential.RescueTowing;
            }

            return GettingTowedPotential.None;
        }
    }

    /// <summary>
    /// The tow checks require the tractor to have no slave unit and the trailer to have no master
    /// unit, so the master is the unit towing this one and the slave is the one it tows.
    /// </summary>
    internal bool HasMasterUnit()
    {
        return !(state.masterUnit == null);
    }

    internal bool HasSlaveUnit()
    {
        return !(state.slaveUnit == null);
    }

    /// <summary>
    /// Dereferences feedback, so it is only usable after ClientStart has bound it.
    /// </summary>
    internal bool HasModel()
    {
        return feedback.modelInstance != null;
    }

    /// <summary>
    /// Requires protection hp above zero and either a fortified model with SandbagCover or a bunker
    /// model with SandbagBunker, with both skills checked for the unit's subtype.
    /// </summary>
    internal bool CanHaveFortification()
    {
        return (prototype.feedback.fortifiedModel != null && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.SandbagCover, prototype.subtype)
            || prototype.feedback.fortifiedBunkerModel != null && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.SandbagBunker, prototype.subtype)) && state.protectionHp > 0;
    }

    /// <summary>
    /// Counts only when the matching state field equals 1. Any nonzero fortification state still
    /// blocks CanMove.
    /// </summary>
    internal bool IsFortified()
    {
        return (state.isFortified && state.fortifiedState == 1) || (state.isFortifiedBunker && state.fortifiedBunkerState == 1);
    }

    /// <summary>
    /// Only ground vehicles can need repair. Because &amp;&amp; binds tighter than ||, any damage
    /// flag alone returns true, while the hp test applies only with the Repair skill; its threshold
    /// is a percentage scaled by 0.01, so a threshold of 40 means hp below 0.4. Easy mode adds a
    /// threshold that is compared with hp directly.
    /// </summary>
    internal bool NeedRepair()
    {
       if (!IsGroundVehicle()) return false;
       
       if (state.trackDamaged || state.engineDamaged || state.gunDamaged || state.isCriticalDamaged ||
           state.hp < 0.01f * SkillSystemPrototype.instance.repairSkill.repairThreshold &&
           MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.Repair))
           return true;
       
       if(GameLogic.instance.isEasyMode)
       {
           float repairThreshold = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.Repair) ?
            DamageSystemPrototype.instance.easyModeParams.repairThresholdWithSkill : DamageSystemPrototype.instance.easyModeParams.repairThreshold;

            if(state.hp < repairThreshold)
                return true;
       }
       
       return false;
    }

    /// <summary>
    /// Holds at or below 1, the value GetHealthStatus treats as full health.
    /// </summary>
    internal bool CanBeReinforced()
    {
        return state.hp <= 1f;
    }

    /// <summary>
    /// Walks up the owner chain for units that do not use their own transforms.
    /// </summary>
    public Vector3 ServerPosition { get { return HasOwnTransforms() ? state.serverState.position : ownerUnit.ServerPosition; } }
    public Angle ServerYaw
    {
        get { return state.serverState.yaw; }
        set { state.serverState.yaw = value; }
    }
    public Quaternion ServerTilt
    {
        get { return state.serverState.tilt; }
        set { state.serverState.tilt = value; }
    }
    /// <summary>
    /// The yaw about world up is applied first and the tilt second, as Unity composes a quaternion
    /// product right to left.
    /// </summary>
    public Quaternion ServerRotation { get { return ServerTilt * Quaternion.AngleAxis(ServerYaw.degrees, Vector3.up); } }

    internal int primaryGunnerIdx { get { return state.primaryGunnerIndex; } }

    /// <summary>
    /// GameLogic is notified before the feedback. An inactive unit that was never built gets its
    /// model here on first activation.
    /// </summary>
    internal void OnSetActive(bool active)
    {
        gameObject.SetActive(active);
        if (active)
        {
            GameLogic.instance.OnClientUnitActivated(this);

            if (!modelInitialized)
                InitModel();

            feedback.OnActivated();
        }
        else
        {
            GameLogic.instance.OnClientUnitDeactivated(this);
            feedback.OnDeactivated();
        }
    }

    /// <summary>
    /// The prototype is assigned to the resources first so that SetDefaultAmmo has capacities to
    /// work from.
    /// </summary>
    public void SetDefaultAmmo()
    {
        state.resources.prototype = prototype;
        state.resources.SetDefaultAmmo();
    }

    /// <summary>
    /// The order matters: the feedback model is built first, then one weapon per server gunner,
    /// then feedback.ClientStart, which runs with the weapons already in place.
    /// </summary>
    private void InitModel()
    {
        feedback.InitModel();

        // Client weapons
        weapons = new ClientWeapon[serverUnit.GetGunnerCount()];
        for (int i = 0, count = weapons.Length; i < count; ++i)
        {
            weapons[i] = CreateClientWeapon(serverUnit.GetGunner(i).serverWeapon);
        }

        feedback.ClientStart();

        modelInitialized = true;
    }

    /// <summary>
    /// Requires a UnitFeedbackBase on the same GameObject. Structures build their model even while
    /// inactive, because IsVisibleByLocalPlayer treats them as always visible.
    /// </summary>
    internal void ClientStart()
    {
        if (clientInitialized)
            return;

        feedback = GetComponent<UnitFeedbackBase>();
        feedback.unit = this;

        if (gameObject.activeSelf || IsStructure())
        {
            InitModel();
        }

        AddDebugGUI();

        // Audio source
        audioSource = GetComponent<AudioSource>();
        // The source starts disabled and ignores AudioListener.pause, so once enabled it keeps
        // playing while the listener is paused.
        if (audioSource)
        {
            audioSource.enabled = false;
            audioSource.ignoreListenerPause = true;
        }

        clientInitialized = true;
    }

    internal void AddDebugGUI()
    {
        SetCombatDebugGUI(false);
        SetRangeGUI(false);
    }

    // GUI
    internal void SetCombatDebugGUI(bool enable)
    {
    }

    internal void SetRangeGUI(bool enable)
    {
    }

    /// <summary>
    /// Maps the gunner type to a client weapon subclass. Medkits and any unlisted type get the base
    /// ClientWeapon, and each weapon starts from its server weapon and that weapon's info.
    /// </summary>
    internal ClientWeapon CreateClientWeapon(ServerWeapon serverWeapon)
    {
        ClientWeapon clientWeapon = null;

        // Client weapon subclasses
        switch (serverWeapon.weaponInfo.gunnerType)
        {
            case GunnerType.Medkit:
            case GunnerType.MedicineKit:
                clientWeapon = new ClientWeapon();
                break;
            case GunnerType.Repairkit:
                clientWeapon = new ClientRepairkit();
                break;
            case GunnerType.AmmoSupplykit:
            case GunnerType.AmmoSelfSupply:
                clientWeapon = new ClientAmmoSupplykit();
                break;
            case GunnerType.FuelSupplykit:
                clientWeapon = new ClientFuelSupplykit();
                break;
            case GunnerType.SmokeGrenade:
                clientWeapon = new ClientSmokeGrenade();
                break;
            default:
                clientWeapon = new ClientWeapon();
                break;
        }

        clientWeapon.ClientStart(serverWeapon, serverWeapon.weaponInfo);

        return clientWeapon;
    }

    /// <summary>
    /// The feedback gets BeforeDestroy first. Only when an event is passed does this method remove
    /// the unit from GameLogic's active, controllable and selected collections and the index map;
    /// the GameObject is destroyed in both cases.
    /// </summary>
    internal void OnDestroyUnit(OnDestroyUnitEvent ev)
    {
        if (feedback)
            feedback.BeforeDestroy();

        if (ev != null)
        {
            GameLogic.instance.activeClientUnits.Remove(this);
            GameLogic.instance.controllableClientUnits.Remove(this);
            GameLogic.instance.selectedClientUnits.Remove(this);
            GameLogic.instance.clientUnitByIndex.Remove(serverUnit.unitIdx);
        }

        Destroy(gameObject);
    }

    /// <summary>
    /// A unit with no crew requirement always has a driver. Otherwise the stored crew must reach
    /// driverCrew.
    /// </summary>
    internal bool HasDriver()
    {
        return prototype.crewNumber == 0 || state.storedCrewMember >= prototype.driverCrew;
    }

    /// <summary>
    /// All of these must hold: a valid driver state, a driver, a mode other than Stationary, intact
    /// tracks, not suffering, fuel available (prototypes with zero fuel always pass), and no
    /// fortification in any state.
    /// </summary>
    internal bool CanMove()
    {
        return state.currentDriverState.IsValid() &&
            HasDriver() &&
            state.currentDriverState.prototype.mode != MovementMode.Stationary &&
            !state.trackDamaged &&
            !state.isSuffering &&
            (prototype.fuel == 0 || state.resources.fuel > 0 || state.resources.supply.fuel > 0) &&
            !state.isFortified && !state.isFortifiedBunker &&
            state.fortifiedState == 0 && state.fortifiedBunkerState == 0;
    }

    /// <summary>
    /// A towable unit moves on its own only when it is not Heavy class and its driver mode is not
    /// TurnOnly.
    /// </summary>
    internal bool CanIndependentlyMove()
    {
        return CanMove() && (prototype.towingMode == TowingMode.None ||
            (prototype.towingClass != TowingClass.Heavy &&
            state.currentDriverState.prototype.mode != MovementMode.TurnOnly));
    }

    /// <summary>
    /// The "Potential" checks ignore alignment, movement and existing links.
    /// CheckTowingOrRescueTowing adds those conditions for an actual hook-up.
    /// </summary>
    internal static bool CheckTowingOrRescueTowingPotential(Unit tractor, Unit trailer)
    {
        return CheckTowingPotential(tractor, trailer) || CheckRescueTowingPotential(tractor, trailer);
    }

    internal static bool CheckTowingOrRescueTowing(Unit tractor, Unit trailer)
    {
        return CheckTowing(tractor, trailer) || CheckRescueTowing(tractor, trailer);
    }

    internal bool IsBeingTowedOrRescueTowed()
    {
        return IsBeingTowed() || IsBeingRescueTowed();
    }

    /// <summary>
    /// Any towing mode counts here, whereas IsBeingRescueTowed needs TowingMode.Normal, so a Normal
    /// trailer with a master satisfies both.
    /// </summary>
    internal bool IsBeingTowed()
    {
        return prototype.towingMode != TowingMode.None &&
            HasMasterUnit();
    }

    internal static bool CheckTowingPotential(Unit tractor, Unit trailer)
    {
        return tractor.state.currentDriverState.IsValid()
            && tractor.CanTow()
            && trailer.state.currentDriverState.IsValid()
            && trailer.gettingTowedPotential != GettingTowedPotential.None;
    }

    /// <summary>
    /// Only own or neutral trailers can be hooked. The towing classes are compared as enum values,
    /// so a tractor takes trailers of equal or lower class in declaration order.
    /// </summary>
    internal static bool CheckTowing(Unit tractor, Unit trailer)
    {
        Unit.UnitAlignment alignment = trailer.GetUnitAlignment(tractor.state.player);
        return tractor.CanTow()
            && !tractor.HasSlaveUnit()
            && tractor.CanMove()
            && trailer.gettingTowedPotential == GettingTowedPotential.Towing
            && !trailer.HasMasterUnit()
            && (tractor.prototype.towingClass >= trailer.prototype.towingClass)
            && (alignment == UnitAlignment.Own || alignment == UnitAlignment.Neutral); // Unit can be hooked only by own
    }

    internal bool IsBeingRescueTowed()
    {
        return HasMasterUnit() &&
            prototype.towingMode == TowingMode.Normal;
    }

    internal bool CanRescueTow()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.RescueVehicle) &&
            state.currentDriverState.IsValid();
    }

    /// <summary>
    /// Any one of these makes rescue needed: immersed while sinking, damaged tracks, out of fuel,
    /// or abandoned.
    /// </summary>
    internal bool NeedsRescueTowing()
    {
        return state.sinkState == UnitState.SinkState.Immerse
            || state.trackDamaged
            || state.resources.IsOutOfFuel()
            || IsAbandoned();
    }

    /// <summary>
    /// A unit that is already rescue-towed stays eligible, so its towing potential does not drop to
    /// None while it is attached.
    /// </summary>
    internal bool CanBeRescueTowed()
    {
        return IsBeingRescueTowed() ||
            (prototype.towingMode == TowingMode.None &&
            NeedsRescueTowing() &&
            state.currentDriverState.IsValid() &&
            prototype.HasRescueTowingRod() &&
            !HasSlaveUnit());
    }

    internal static bool CheckRescueTowingPotential(Unit tractor, Unit trailer)
    {
        return tractor.CanRescueTow()
            && trailer.CanBeRescueTowed();
    }

    /// <summary>
    /// Unlike CheckTowing, this requires the trailer to need rescue right now and to tow nothing
    /// itself, and it has no class comparison.
    /// </summary>
    internal static bool CheckRescueTowing(Unit tractor, Unit trailer)
    {
        Unit.UnitAlignment alignment = trailer.GetUnitAlignment(tractor.state.player);

        return tractor.CanRescueTow()
            && !tractor.HasSlaveUnit()
            && tractor.CanMove()
            && trailer.NeedsRescueTowing()
            && !trailer.HasSlaveUnit()
            && !trailer.HasMasterUnit()
            && (alignment == UnitAlignment.Own || alignment == UnitAlignment.Neutral);
    }

    /// <summary>
    /// Acts only after moving more than 0.5 since the last trample. The point is a quarter of the
    /// unit size ahead along the velocity; for example, at the origin moving along +x with unitSize
    /// 4 it is (1,0,0). lastServerPosition advances only when a TerrainManager exists.
    /// </summary>
    private void UpdateTrample()
    {
        Vector3 diff = ServerPosition - lastServerPosition;
        if (diff.magnitude > 0.5f)
        {
            if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance)
            {
                tramplePos = ServerPosition + (Vector3)state.currentDriverState.velocity.normalized * prototype.unitSize * 0.25f;
                // Infantry skip terrain trampling but still disturb flocks.
                if (prototype.type != UnitType.Infantry)
                    MonoBehaviourSingletonEditMode<TerrainManager>.Instance.Trample(tramplePos, prototype.trampleRadius, IsGroundVehicle(), 0, GetUnitType() == UnitType.Armor);
                FlockManager.instance.TrampleFlockByUnit(this);
            }
            lastServerPosition = ServerPosition;
        }
    }

    /// <summary>
    /// Runs every frame. Clearing the alignment flag first means GetUnitAlignment for the local
    /// player is computed at most once this frame.
    /// </summary>
    internal void ClientUpdate()
    {
        alignmentToLocalPlayerCalculatedThisFrame = false;

        feedback.ClientUpdate();

        if (prototype.type != UnitType.Aircraft && prototype.type != UnitType.Obstacle && HasOwner() == false && !IsFunctionallyDead())
        {
            UpdateTrample();
        }
        // Each local-player unit that is not out of combat keeps the music in combat mode.
        if (state.player == GameLogic.instance.localPlayer && MetaGameSingleton<MusicLogic>.instance && !state.isOutOfCombat)
        {
            MetaGameSingleton<MusicLogic>.instance.ActivateCombat();
        }

        // A change in either hp value resamples both. The damage time is stamped only when hp fell
        // and both earlier samples were real; a change in protection hp alone only resamples.
        if (state.hp != lastHP || state.protectionHp != lastProtectionHP)
        {
            if (lastHP != -1 && lastProtectionHP != -1 && state.hp < lastHP)
            {
                lastDamagedTime = Time.unscaledTime;                
            }
            lastHP = state.hp;
            lastProtectionHP = state.protectionHp;
        }

        // A change of owner is recorded, and recievedTime is stamped only when the new owner is
        // the local player.
        if(state.player != lastPlayer)
        {
            if (state.player == GameLogic.instance.localPlayer)
            {
                recievedTime = Time.unscaledTime;
            }
            lastPlayer = state.player;
        }
            

        // A dead unit releases its anti-goal node and clears the node's reference back to it.
        if (state.isDead)
        {
            if (antiGoal != null)
            {
                antiGoal.unit = null;
                antiGoal = null;
            }
        }

        // Assumes InitModel has already filled the weapons array.
        foreach (ClientWeapon weapon in weapons)
        {
            weapon.ClientUpdate();
        }
    }

    public override string ToString()
    {
        return name;
    }

    /// <summary>
    /// Aquatic objects always qualify. Otherwise a unit qualifies when it is untargetable and is
    /// not TNT, a mine or a digged hole.
    /// </summary>
    public bool HighlightableUnTargetable()
    {
        if (Utils.HasFlag(prototype.auxType, AuxiliaryType.AquaticObject))
            return true;

        
        return
                IsTargetable() == false &&
                prototype.type != UnitType.TNT &&
                prototype.type != UnitType.Mine &&
                prototype.auxType != AuxiliaryType.DiggedHole;
    }

    /// <summary>
    /// Captureable units can be selected by anyone on the local player's team when they are
    /// operational in this game mode. Everything else must be an owned, live,
    /// unowned-by-other-units unit that passes the exclusions below.
    /// </summary>
    public bool IsSelectable()
    {
        if (IsCaptureable())
        {
            if (team == GameLogic.instance.GetLocalPlayer().team
                && IsOperationalInCurrentGameMode())
                return true;

            return false;
        }
        else
        {
            return state.player == GameLogic.instance.localPlayer &&
                !HasOwner() &&
                state.hp > 0 &&
                !IsAbandoned() &&
                (!IsNeutralTarget() || state.isSuffering) &&
                prototype.type != UnitType.Aircraft && prototype.type != UnitType.Smoke &&
                prototype.type != UnitType.SatchelCharge && prototype.type != UnitType.Mine && prototype.type != UnitType.Dummy &&
                !IsPassive() &&
                !IsDestroyableObject() &&
                !Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Train | AuxiliaryType.ParkedUnit)
                && !IsCaptureLocked();
        }
    }

    /// <returns> Unit is waving or surrendered or suffering </returns>
    internal bool IsNeutral()
    {
        return state.isSuffering || state.isSurrendered || state.isPrisoner;
    }

    /// <summary>
    /// Engineers always count as neutral targets, as do bridges, obstacles and abandoned units.
    /// </summary>
    internal bool IsNeutralTarget()
    {
        return IsNeutral() || IsAbandoned() || IsBridgeOrObstacle() || prototype.subtype == Subtype.Engineer;
    }

    /// <summary>
    /// Autonomous units and trains are never abandoned. Buildings and ground vehicles with zero
    /// stored crew are, which makes them Neutral in CalculateUnitAlignment.
    /// </summary>
    internal bool IsAbandoned()
    {
        if(Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Autonomous | AuxiliaryType.Train))
            return false;

        if ((IsBuilding() || IsGroundVehicle()) && state.storedCrewMember == 0)
            return true;
        
        return false;
    }

    /// <summary>
    /// A unit inside an owner never needs it. Otherwise injured or suffering units do.
    /// </summary>
    internal bool NeedsMedicineHealing()
    {
        if (ownerUnit != null)
            return false;

        HealthStatus hs = GetHealthStatus();
        if (hs == HealthStatus.Injured || hs == HealthStatus.Suffering)
            return true;

        return false;
    }

    /// <summary>
    /// Checked in priority order: dead, then suffering, then injured (hp below 1), then healthy.
    /// </summary>
    internal HealthStatus GetHealthStatus()
    {
        if (state.isDead)
        {
            return HealthStatus.Dead;
        }
        else if (state.isSuffering)
        {
            return HealthStatus.Suffering;
        }
        else if (state.hp < 1)
        {
            return HealthStatus.Injured;
        }

        return HealthStatus.Healthy;
    }

    public bool IsGroundVehicle()
    {
        return prototype.IsGroundVehicle();
    }


    public bool IsWaterVehicle()
    {
        return Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Watercraft | AuxiliaryType.Amphibious);
    }


    public bool IsBuilding()
    {
        return prototype.IsBuilding();
    }

    public bool IsBridge()
    {
        return prototype.IsBridge();
    }

    public bool IsBridgeOrObstacle()
    {
        return prototype.IsBridgeOrObstacle();
    }

    public bool IsObstacle()
    {
        return prototype.IsObstacle();
    }

    public bool IsDestroyableObject()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.DestroyableObject);
    }

    /// <summary>
    /// Each bridge query here and below delegates to BridgeFeedback and is false when the feedback
    /// is of another type.
    /// </summary>
    public bool IsRepairableBridge()
    {
        if (!IsBridge()) return false;
        BridgeFeedback bridge = feedback as BridgeFeedback;
        if (bridge)
            return bridge.IsRepairableBridge();

        return false;
    }

    public bool IsDeployablePontoon()
    {
        if (!IsBridge()) return false;
        BridgeFeedback bridge = feedback as BridgeFeedback;
        if (bridge)
            return bridge.IsDeployablePontoon();

        return false;
    }

    public bool HasDeployablePontoonSegment()
    {
        if (!IsBridge() || !Utils.HasFlag(prototype.auxType, AuxiliaryType.PontoonBridge)) return false;
        BridgeFeedback bridge = feedback as BridgeFeedback;
        if (bridge)
            return bridge.HasDeployableSegment();

        return false;
    }

    public bool IsUnderRepairs()
    {
        return state.isUnderRepair;
    }

    public bool IsDemolishableObstacle()
    {
        if (!IsObstacle()) return false;
        return state.hp > 0;
    }

    /// <summary>
    /// ClientStart and IsVisibleByLocalPlayer use this to treat buildings, bridges and obstacles as
    /// always present.
    /// </summary>
    public bool IsStructure()
    {
        return IsBuilding() || IsBridgeOrObstacle();
    }

    internal bool IsHugeUnit()
    {
        return prototype.hugeUnitRadius > 0;
    }

    public bool IsExplosive()
    {
        return prototype.type == UnitType.Mine || prototype.type == UnitType.TNT;
    }

    public bool IsStaticExplosive()
    {
        return IsExplosive() && !Utils.HasFlag(prototype.auxType, AuxiliaryType.AquaticObject);
    }

    public bool IsStationary()
    {
        return prototype.subtype == Subtype.SandbagInstallation ||
            (prototype.subtype == Subtype.Supply && prototype.drivers.Length == 0) ||
            Utils.HasFlag(prototype.auxType, AuxiliaryType.ParkedUnit) ||
            Utils.HasFlag(prototype.auxType, AuxiliaryType.Stationary);
    }

    /// <summary>
    /// A unit held by a cargo owner is never targetable. Otherwise the unit must pass every
    /// exclusion below, and the DiggedHole test compares auxType for exact equality rather than as
    /// a flag.
    /// </summary>
    public bool IsTargetable()
    {
        if (ownerUnit != null && ownerUnit.IsCargo())
            return false;
        return
            IsBridgeOrObstacle() == false &&
            prototype.type != UnitType.Trench &&
            prototype.type != UnitType.TNT &&
            prototype.type != UnitType.Smoke &&
            prototype.type != UnitType.SatchelCharge &&
            prototype.type != UnitType.ClassicZeppelin &&
            prototype.type != UnitType.Dummy &&
            prototype.subtype != Subtype.Engineer &&
            prototype.subtype != Subtype.Captureable &&
            prototype.auxType != AuxiliaryType.DiggedHole &&
            IsTrain() == false &&
            IsNeutralWatercraft() == false &&
            IsPassive() == false &&
            IsModule() == false;
    }

    /// <summary>
    /// Broader than IsTargetable: trenches, satchel charges, zeppelins, engineers, captureables and
    /// trains can be attacked while they cannot be targeted.
    /// </summary>
    public bool IsAttackable()
    {
        return
            IsBridgeOrObstacle() == false &&
            prototype.type != UnitType.TNT &&
            prototype.type != UnitType.Smoke &&
            prototype.type != UnitType.Dummy &&
            IsPassive() == false &&
            IsModule() == false;
    }

    /// <summary>
    /// Any owned non-infantry unit is cargo. Owned infantry is not.
    /// </summary>
    internal bool IsCargo()
    {
        return HasOwner() && prototype.type != UnitType.Infantry;
    }

    internal bool IsStationaryCargo()
    {
        return IsCargo() && state.currentCommandType == UnitCommandType.Stop;
    }

    internal bool IsModule()
    {
        return Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Module | AuxiliaryType.TargetableModule);
    }

    internal bool IsCarrier()
    {
        return Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Watercraft | AuxiliaryType.Train);
    }

    public bool IsWarship()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.Watercraft) &&
            prototype.watercraftType != WatercraftType.None &&
            prototype.watercraftType != WatercraftType.Light;
    }

    public bool IsWarshipModule()
    {
        return ownerUnit != null && ownerUnit.IsWarship();
    }

    internal bool IsNeutralWatercraft()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.Watercraft) &&
            prototype.watercraftType == WatercraftType.Standard;
    }

    internal bool IsTrain()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.Train);
    }

    /// <summary>
    /// A unit is passive while descending under a parachute driver or while carried as cargo.
    /// </summary>
    internal bool IsPassive()
    {
        return (state.currentDriverState.prototype != null && state.currentDriverState.prototype.type == DriverType.ParachuteDriver) || IsCargo();
    }

    internal bool IsIntactWreck()
    {
        return IsWarship() && prototype.feedback.infiniteWreck;
    }

    internal bool IsInfiniteWreck()
    {
        return (IsModule() || IsWarship()) && prototype.feedback.infiniteWreck;
    }

    /// <summary>
    /// armor2 adds a percentage, truncated. For example, prototype hp 200 with extraShield2HP 25
    /// gives 200 + 50 = 250.
    /// </summary>
    internal int GetFullHP()
    {
        return state.armor2 ? prototype.hp + (int)(prototype.hp * (SkillSystemPrototype.instance.skillParams.extraShield2HP * 0.01f)) : prototype.hp;
    }

    /// <summary>
    /// Weapons with no ammo and gunners marked secondaryOnly are skipped.
    /// </summary>
    internal bool HasAttackingGunner()
    {
        for (int i = 0, count = weapons.Length; i < count; ++i)
        {
            if (weapons[i].GetAmmoCount() == 0)
                continue;
            if (weapons[i].weaponInfo.IsAttackingType() && weapons[i].gunnerInfo.secondaryOnly == false)
            {
                return true;
            }
        }
        return false;
    }

    internal bool HasWorkingTorpedoLauncher()
    {
        for (int i = 0, count = state.moduleState.Length; i < count; ++i)
        {
            if (state.moduleState[i].isTorpedoLauncher && state.moduleState[i].currentNumber > 0)
                return true;
        }

        return false;
    }

    internal bool HasGroundAttackGunner(bool ignoreEquipment)
    {
        return GetMaxGroundAttackAreaEffectRadius(ignoreEquipment) > 0f;
    }

    /// <summary>
    /// Infantry take the largest radius over all their weapons, and ignoreEquipment limits this to
    /// Default-type weapons. Other units use only the primary gunner.
    /// </summary>
    internal float GetMaxGroundAttackAreaEffectRadius(bool ignoreEquipment)
    {
        float maxRadius = 0;
        
        if(GetUnitType() == UnitType.Infantry)
        {
            for (int i = 0, count = weapons.Length; i < count; ++i)
            {
                if (ignoreEquipment && weapons[i].weaponInfo.weaponType != WeaponType.Default)
                    continue;

                maxRadius = Mathf.Max(maxRadius, weapons[i].GetMaxGroundAreaEffectRadius());
            }
        }
        else
        {
            ClientWeapon weapon = GetWeapon(primaryGunnerIdx);
            if (weapon != null)
                maxRadius = weapon.GetMaxGroundAreaEffectRadius();
        }
        
        return maxRadius;
    }

    internal bool HasGunner(GunnerType type)
    {
        for (int i = 0, count = weapons.Length; i < count; ++i)
        {
            if (weapons[i].weaponInfo.gunnerType == type && weapons[i].GetAmmoCount() > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Supply ammo types are skipped. Each missing round costs ammoSupplyCost, truncated per
    /// projectile; for example, cost 0.5 with max 10 and count 4 gives 3.
    /// </summary>
    internal int GetRequiredAmmoSupply(int gunnerIdx)
    {
        int result = 0;
        for (int i = 0, count = weapons[gunnerIdx].weaponInfo.projectiles.Length; i < count; ++i)
        {
            AmmoType ammoType = weapons[gunnerIdx].weaponInfo.projectiles[i].ammo;
            if (ammoType == AmmoType.SupplyAmmo || ammoType == AmmoType.SupplyFuel || ammoType == AmmoType.SupplyParts)
                continue;

            int ammoMax = state.resources.GetMaxAmmoCount(ammoType);
            int ammoCount = state.resources.GetAmmoCount(ammoType);

            if (ammoMax > ammoCount)
                result += (int)(weapons[gunnerIdx].weaponInfo.projectiles[i].ammoSupplyCost * (ammoMax - ammoCount));
        }

        return result;
    }

    internal int GetRequiredAmmoSupply()
    {
        int result = 0;

        for (int i = 0, count = weapons.Length; i < count; ++i)
        {
            result += GetRequiredAmmoSupply(i);
        }

        return result;
    }

    /// <summary>
    /// resources.fuel is scaled by capacity, so prototype fuel 200 with resources.fuel 0.25 gives
    /// 200 - 50 = 150.
    /// </summary>
    internal int GetRequiredFuelSupply()
    {
        if (prototype.fuel == 0)
            return 0;

        int result = (int)(prototype.fuel - state.resources.fuel * prototype.fuel);

        return result;
    }

    internal ClientWeapon GetPrimaryWeapon()
    {
        return GetWeapon(primaryGunnerIdx);
    }

    /// <summary>
    /// With ignoreEquipment true only Default-type weapons qualify. With false any attacking weapon
    /// does, in gunner order.
    /// </summary>
    internal ClientWeapon GetFirstAttackingWeapon(bool ignoreEquipment = true)
    {
        if (weapons == null) return null;

        for (int i = 0, count = weapons.Length; i < count; ++i)
        {
            if (weapons[i].weaponInfo.IsAttackingType())
            {
                if (!ignoreEquipment || weapons[i].weaponInfo.weaponType == WeaponType.Default)
                {
                    return weapons[i];
                }
            }
        }

        return null;
    }

    internal ClientWeapon GetFirstGroundAttackingWeapon(bool ignoreEquipment = true)
    {
        if (weapons == null) return null;

        for (int i = 0, count = weapons.Length; i < count; ++i)
        {
            if (weapons[i].CanAttackGround())
            {
                if (!ignoreEquipment || weapons[i].weaponInfo.weaponType == WeaponType.Default)
                {
                    return weapons[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// An index at or past the end returns null. Callers pass a non-negative index.
    /// </summary>
    internal ClientWeapon GetWeapon(int gunIdx)
    {
        if (weapons == null || gunIdx >= weapons.Length) return null;

        return weapons[gunIdx];
    }

    /// <summary>
    /// Only weapons that still have ammo match, here and in the WeaponType overload.
    /// </summary>
    internal ClientWeapon GetWeapon(GunnerType type)
    {
        if (weapons == null) return null;

        for (int i = 0, count = weapons.Length; i < count; ++i)
        {
            if (weapons[i].weaponInfo.gunnerType == type && weapons[i].GetAmmoCount() > 0)
                return weapons[i];
        }

        return null;
    }

    internal ClientWeapon GetWeapon(WeaponType type)
    {
        if (weapons == null) return null;

        for (int i = 0, count = weapons.Length; i < count; ++i)
        {
            if (weapons[i].weaponInfo.weaponType == type && weapons[i].GetAmmoCount() > 0)
                return weapons[i];
        }

        return null;
    }

    internal int GetWeaponCount()
    {
        return weapons == null ? 0 : weapons.Length;
    }

    public float GetGroundAttackMaxRange()
    {
        ClientWeapon weapon = GetWeapon(primaryGunnerIdx);
        return weapon != null && weapon.CanAttackGround() ? weapon.MaxRange : 0f;
    }

    /// <summary>
    /// Find max torpedo launch range By TORPEDO ammo(Ignores torpedo guns!)
    /// </summary>
    /// <returns> Max range in meter of torpedo launchers </returns>
    internal float GetTorpedoLaunchMaxRange()
    {
        float result = 0;

        for (int i = 0, count = prototype.moduleMap.Length; i < count; ++i)
        {
            if (prototype.moduleMap[i].module.gunners.Length > 0 &&
                prototype.moduleMap[i].module.gunners[0].weapon.projectiles.Length > 0 &&
                prototype.moduleMap[i].module.gunners[0].weapon.projectiles[0].ammo == AmmoType.Torpedo)
            {
                result = prototype.moduleMap[i].module.gunners[0].weapon.projectiles[0].maxEffectivenessDistance * 2;
                break;
            }
        }

        return result;
    }

    internal bool IsFighting()
    {
        ClientWeapon weapon = GetWeapon(primaryGunnerIdx);
        return weapon != null && weapon.IsFighting();
    }

    internal bool IsHealing()
    {
        ClientWeapon weapon = GetWeapon(primaryGunnerIdx);
        return weapon != null && weapon.IsHealing();
    }

    /// <summary>
    /// Infantry ask the primary weapon. Other units scan gunner slots for a RepairManager with a
    /// valid command while the Reinforce flag is clear, so state.gunners must line up with
    /// prototype.gunners.
    /// </summary>
    internal bool IsRepairing()
    {
        if (prototype.type == UnitType.Infantry)
        {
            ClientWeapon weapon = GetWeapon(primaryGunnerIdx);
            return weapon != null && weapon.IsRepairing();
        }

        // Repair manager?

        for (int i = 0, count = state.gunners.Length; i < count; ++i)
        {
            if (state.gunners[i].isCommandValid &&
                prototype.gunners[i].weapon.gunnerType == GunnerType.RepairManager &&
                    !Utils.HasFlag(state.currentCommandFlags, CommandFlags.Reinforce))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Same slot scan as IsRepairing, but it looks for a ReinforceManager with the Reinforce flag
    /// set; infantry never reinforce.
    /// </summary>
    internal bool IsReinforcing()
    {
        if (prototype.type == UnitType.Infantry)
        {
            return false;
        }

        // Reinforce manager?

        for (int i = 0, count = state.gunners.Length; i < count; ++i)
        {
            if (state.gunners[i].isCommandValid &&
                prototype.gunners[i].weapon.gunnerType == GunnerType.ReinforceManager &&
                    Utils.HasFlag(state.currentCommandFlags, CommandFlags.Reinforce))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only engineer infantry can medicine-heal. It looks for a MedicineKit gunner slot with a
    /// valid command.
    /// </summary>
    internal bool IsMedicineHealing()
    {
        if (prototype.type != UnitType.Infantry || prototype.subtype != Subtype.Engineer)
            return false;

        for (int i = 0, count = state.gunners.Length; i < count; ++i)
        {
            if (state.gunners[i].isCommandValid &&
                prototype.gunners[i].weapon.gunnerType == GunnerType.MedicineKit)
                return true;
        }

        return false;
    }

    internal bool IsAmmoLoading()
    {
        if (prototype.type == UnitType.Infantry)
        {
            ClientWeapon weapon = GetWeapon(primaryGunnerIdx);
            return weapon != null && weapon.IsAmmoLoading();
        }

        // Supply manager?

        for (int i = 0, count = state.gunners.Length; i < count; ++i)
        {
            if (state.gunners[i].isCommandValid &&
                prototype.gunners[i].weapon.gunnerType == GunnerType.AmmoSupplyManager)
                return true;
        }

        return false;
    }

    internal bool IsFuelLoading()
    {
        if (prototype.type == UnitType.Infantry)
        {
            ClientWeapon weapon = GetWeapon(primaryGunnerIdx);
            return weapon != null && weapon.IsFuelLoading();
        }

        // Supply manager?

        for (int i = 0, count = state.gunners.Length; i < count; ++i)
        {
            if (state.gunners[i].isCommandValid &&
                prototype.gunners[i].weapon.gunnerType == GunnerType.FuelSupplyManager)
                return true;
        }

        return false;
    }

    internal bool IsBanzaiAttack()
    {
        ClientWeapon weapon = GetWeapon(primaryGunnerIdx);
        return weapon != null && weapon.IsBanzaiAttack();
    }

    /// <summary>
    /// Requires all of these: a BanzaiCharge primary weapon, a target (-1 means none), and a valid
    /// command on the primary gunner.
    /// </summary>
    internal bool IsBanzaiCharge()
    {
        return GetPrimaryWeapon() != null && GetPrimaryWeapon().weaponInfo.gunnerType == GunnerType.BanzaiCharge && state.targetUnit != -1 && state.gunners[state.primaryGunnerIndex].isCommandValid;
    }

    /// <summary>
    /// A negative next index means no weapon switch is pending.
    /// </summary>
    internal GameObject GetNextWeaponModel()
    {
        if (state.nextPrimaryGunnerIndex >= 0)
        {
            ClientWeapon weapon = GetWeapon(state.nextPrimaryGunnerIndex);
            if (weapon != null)
                return weapon.weaponInfo.customModel;
        }
        return null;
    }

    internal GameObject GetPrimaryWeaponModel()
    {
        ClientWeapon weapon = GetWeapon(state.primaryGunnerIndex);
        if (weapon != null)
            return weapon.weaponInfo.customModel;
        return null;
    }

    internal bool IsInStealth()
    {
        return state.isInStealth;
    }

    /// <summary>
    /// Zeppelins are always visible. Own and allied units, or any unit during a cutscene with
    /// hidden UI that reveals all enemies, need only the level limits; airborne aircraft skip even
    /// those. For other viewers, aircraft and mines under the alternative projectile system depend
    /// only on the team flag, while other units must also be on a point the viewer can see.
    /// </summary>
    internal bool IsVisible(PlayerId otherPlayer)
    {
        if (IsZeppelin())
            return true;

        UnitAlignment alignment = GetUnitAlignment(otherPlayer);
        if (alignment == UnitAlignment.Own || alignment == UnitAlignment.Allied ||
            (MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode && MetaGameSingleton<InGameUI>.instance.hideInCutsceneCanvasGroup.alpha == 0 && MonoBehaviourSingleton<Mission>.instance.cutsceneCamera.isAllEnemyUnitVisible))
        {
            if (IsAirborneAircraft())
                return true;

            return LevelLimits.Instance.IsInside((Vec2)ServerPosition) ||
                (MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode && MonoBehaviourSingleton<Mission>.instance.cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits);
        }
        else
        {
            if (GetUnitType() == UnitType.Aircraft || (GetUnitType() == UnitType.Mine && GameLogic.IsAlternativeProjectileSystemEnabled()))
                return UnitProximitySystem.CheckTeamIdFlag(state.canBeSeenByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(otherPlayer));

            // Locked children are tested at their owner's position.
            var unitPosition = IsLockedChild() ? ownerUnit.ServerPosition : ServerPosition;
            if (!VisibilitySystem.Instance.IsPointVisibleByPlayer((Vec2)unitPosition, otherPlayer))
                return false;

            return UnitProximitySystem.CheckTeamIdFlag(state.canBeSeenByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(otherPlayer));
        }
    }

    /// <summary>
    /// Structures and huge units skip the visibility test entirely.
    /// </summary>
    internal bool IsVisibleByLocalPlayer()
    {
        return IsStructure() || IsHugeUnit() || IsVisible(GameLogic.instance.localPlayer);
    }

    /// <summary>
    /// Only the local player's result is cached, once per frame. Other players are recomputed on
    /// every call.
    /// </summary>
    internal UnitAlignment GetUnitAlignment(PlayerId otherPlayer)
    {
        if (otherPlayer == GameLogic.instance.localPlayer)
        {
            if (!alignmentToLocalPlayerCalculatedThisFrame)
            {
                alignmentToLocalPlayer = CalculateUnitAlignment(GameLogic.instance.localPlayer);
                alignmentToLocalPlayerCalculatedThisFrame = true;
            }

            return alignmentToLocalPlayer;
        }
        return CalculateUnitAlignment(otherPlayer);
    }

    /// <summary>
    /// Neutral cases are checked before ownership, so an abandoned or uncaptured unit reads as
    /// Neutral even to its owner unless it is flagged PlayerOwned. Enemy buildings that are not
    /// shooting stay Neutral until the viewer can see them and its team has identified them.
    /// </summary>
    private UnitAlignment CalculateUnitAlignment(PlayerId otherPlayer)
    {
        // Infantry supply is always visible
        if (IsInfantrySupplyDepot() || prototype.auxType == AuxiliaryType.HiddenReserveCave)
            return UnitAlignment.Neutral;

        if (IsCarrier() && state.isCargoUnloaded)
            return UnitAlignment.Neutral;

        if (IsBridgeOrObstacle() || IsAbandoned() || IsDestroyableObject() || (IsCaptureable() && state.captureState <= 0))
        {
            if (!Utils.HasFlag(prototype.auxType, AuxiliaryType.PlayerOwned))
                return UnitAlignment.Neutral;
        }

        if (state.player == otherPlayer)
        {
            return UnitAlignment.Own;
        }

        else if (GameLogic.instance.IsAlly(state.player, otherPlayer))
        {
            return UnitAlignment.Allied;
        }
        else
        {
            // Some enemy buildings can be hidden from other teams then observing team)
            if(IsBuilding() && !state.isShooting)
            {
                if(!((BuildingServerModel)serverUnit.serverModel).isVisibleByPlayer(otherPlayer) ||
                    !UnitProximitySystem.CheckTeamIdFlag(state.identifiedByTeams, GameLogic.instance.GetPlayerTeam(otherPlayer)))
                    return UnitAlignment.Neutral;
            }

            return UnitAlignment.Enemy;
        }
    }

    /// <summary>
    /// Plays a detection report when another unit is an enemy of this unit's owner. Stealthy units
    /// stay silent when the local player sees them as enemy or neutral, and warships and their
    /// modules are left to the warship's own reporting.
    /// </summary>
    internal void OnUnitDetected(Unit unit)
    {
        UnitAlignment localPlayerAl = GetUnitAlignment(GameLogic.instance.localPlayer);
        if (unit.GetUnitAlignment(state.player) == UnitAlignment.Enemy)
        {
            if (localPlayerAl == UnitAlignment.Enemy || localPlayerAl == UnitAlignment.Neutral)
            {
                if (IsInStealth())
                    return;
            }

            // Warship detection is played by the warship, until the warship is destroyed (then play it from its cargo if it can still attack)
            if (unit.IsWarship() || unit.IsWarshipModule())
                return;

            GameLogic.instance.voiceSystem.PlayVoice(this, VoiceLibrary.ReportType.Detection,
                GetVariableChannel(), VoiceLibrary.ReportCause.Acknowledge, IsInStealth() ? 1 : 0);
        }
    }

    /// <summary>
    /// Checked in priority order: suffering, then tracks and engine for drivers, then weapon damage
    /// for gunners. Engine damage yields Acknowledge, the same as no damage.
    /// </summary>
    internal VoiceLibrary.ReportCause GetDefaultStatusReport(bool driver, bool gunner)
    {
        VoiceLibrary.ReportCause cause = VoiceLibrary.ReportCause.Acknowledge;

        if (state.isSuffering)
            cause = VoiceLibrary.ReportCause.StatusSuffer;
        else if (state.trackDamaged && driver)
            cause = VoiceLibrary.ReportCause.StatusTracks;
        else if (state.engineDamaged && driver)
            cause = VoiceLibrary.ReportCause.Acknowledge;
        else if (state.gunDamaged && gunner)
            cause = VoiceLibrary.ReportCause.StatusWeapon;

        return cause;
    }

    internal VoiceLibrary.ReportChannel GetVariableChannel()
    {
        return state.player == GameLogic.instance.localPlayer ? VoiceLibrary.ReportChannel.Live : VoiceLibrary.ReportChannel.Transmission;
    }

    /// <summary>
    /// The DefaultDriver and DefaultGunner placeholders are replaced with the unit's current
    /// status. The naval block relies on the enum order of VoiceCategory between AircraftAttack and
    /// NavalAttackDestroyed.
    /// </summary>
    internal void OnVoiceOver(OnVoiceOverEvent voice)
    {
        var report = voice.report;
        var cause = voice.cause;
        var channel = voice.channel;

        if (cause == VoiceLibrary.ReportCause.DefaultDriver || cause == VoiceLibrary.ReportCause.DefaultGunner)
        {
            cause = GetDefaultStatusReport(cause == VoiceLibrary.ReportCause.DefaultDriver, cause == VoiceLibrary.ReportCause.DefaultGunner);
        }

        // Naval unit packs share visual feedback, play aa destroyed or attack report from the pack leader
        if(prototype.feedback.voiceCategory >= VoiceCategory.AircraftAttack && prototype.feedback.voiceCategory <= VoiceCategory.NavalAttackDestroyed)
        {
            // Tests the event's original cause, not the resolved one.
            if(voice.cause == VoiceLibrary.ReportCause.StatusDead && GetAliveSquadMembers() == 0)
            {
                return; // all other members have died
            }

            if (report == VoiceLibrary.ReportType.Attack)
            {
                report = VoiceLibrary.ReportType.NavalAttack;
            }

            // Spy channel for naval aircraft
            channel = GetVariableChannel();
        }

        // A successful banzai report produces no new voice. It fades the running charge voice over
        // 0.3 seconds and forgets it; any other banzai report stores its voice for that fade.
        if (report == VoiceLibrary.ReportType.BanzaiCharge && voice.cause == VoiceLibrary.ReportCause.Success)
        {
            if (banzaiVoice != null)
                banzaiVoice.FadeOut(0.3f);
            banzaiVoice = null;
        }
        else
        {
            VoiceSystem.VoiceInProgress voiceInProgress = GameLogic.instance.voiceSystem.PlayVoice(this, report, channel,
                cause, voice.allowStealth && IsInStealth() ? 1 : 0);

            if (report == VoiceLibrary.ReportType.BanzaiCharge)
                banzaiVoice = voiceInProgress;
        }
    }

    /// <summary>
    /// Selection moves from this unit to the new tractor only when that tractor can be selected. A
    /// rescue towing rod, if present, is shown while a tractor is attached.
    /// </summary>
    internal void OnSetTractor(Unit newTractor)
    {
        if (isSelected)
        {
            isSelected = false;

            if (newTractor != null && newTractor.IsSelectable())
                newTractor.isSelected = true;
        }

        VehicleFeedback vehicle = feedback as VehicleFeedback;
        if (vehicle != null)
        {
            if (vehicle.unit.prototype.HasRescueTowingRod())
            {
                if (vehicle.rescueTowingRod != null)
                {
                    vehicle.rescueTowingRod.Activate(newTractor != null);
                }
            }
        }
    }

    internal void OnSetTrailer(Unit newTrailer)
    {

    }

    /// <summary>
    /// Only for local-player units: every active unit is deselected first, which also removes it
    /// from the selected list, then this one is selected, playing its selection voice.
    /// </summary>
    internal void OnTransferSelectionEvent()
    {
        if (state.player == GameLogic.instance.localPlayer)
        {
            foreach (Unit u in GameLogic.instance.activeClientUnits)
            {
                u.isSelected = false;
            }

            this.isSelected = true;
        }
    }

    // Properties
    public int AmmoBullet
    {
        // ExtraMagazine adds a percentage, truncated. For example, ammoBullet 30 with
        // extraMagazine 20 gives 36.
        get
        {
            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.ExtraMagazine, prototype.subtype))
                return (int)(prototype.ammoBullet * (1 + SkillSystemPrototype.instance.skillParams.extraMagazine * 0.01f));
            else
                return prototype.ammoBullet;
        }
    }

    /// <summary>
    /// Resource ammo is stored as fractions scaled by prototype capacities. For example, ammoAP 0.5
    /// of 20 plus ammoAPBomb 0 of 4 gives 10, out of GetMaxAPAmmo 24.
    /// </summary>
    internal float GetAPAmmoCount()
    {
        return state.resources.ammoAP * prototype.ammoAP + state.resources.ammoAPBomb * prototype.ammoAPBomb;
    }

    /// <summary>
    /// Mines report zero armour-piercing capacity.
    /// </summary>
    internal int GetMaxAPAmmo()
    {
        // Mines appear as armor ammo

        if (prototype.type == UnitType.Mine) return 0;
        return prototype.ammoAP + prototype.ammoAPBomb;
    }

    internal float GetHEAmmoCount()
    {
        return state.resources.ammoHE * prototype.ammoHE + state.resources.ammoBomb * prototype.ammoBomb;
    }

    internal int GetMaxtHEAmmo()
    {
        return prototype.ammoHE + prototype.ammoBomb;
    }

    /// <summary>
    /// Taken from the first crew member, recursively, when one is set. If that crew index is no
    /// longer registered the result is Country.NONE instead of the prototype's country.
    /// </summary>
    internal Country GetUnitCountry()
    {
        if (state.crewState.Length > 0 && state.crewState[0].unit >= 0)
        {
            Unit crew;
            if (GameLogic.instance.clientUnitByIndex.TryGetValue(state.crewState[0].unit, out crew) && crew)
                return crew.GetUnitCountry();
            return Country.NONE;
        }
        return prototype.feedback.country;
    }

    /// <summary>
    /// Compares auxType for exact equality, so the owner must have DiggedHole as its only flag.
    /// </summary>
    internal bool IsInDiggedHole()
    {
        return null != ownerUnit && AuxiliaryType.DiggedHole == ownerUnit.prototype.auxType;
    }
}
