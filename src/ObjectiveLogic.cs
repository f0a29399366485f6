/*
 * Serves as a base class for objective scripts. It has two halves: virtual event hooks with empty
 * bodies, which a subclass overrides to react to mission events, and protected or internal
 * helpers, which the subclass calls to issue orders. Every helper forwards its arguments to the
 * Mission object captured in the constructor and adds no logic of its own. The overloads without
 * an Objective argument act on the shared objective field. That field has to be set before those
 * calls, or they pass null on to the mission.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unity serializes this class's public fields. The private mission field is neither public nor
/// marked SerializeField, so Unity does not serialize it; only the constructor fills it.
/// </summary>
[System.Serializable]
public class ObjectiveLogic
{
	/// <summary>
	/// Mission that every helper below forwards to. It is read once from the singleton in the
	/// constructor, so a later change to MonoBehaviourSingleton&lt;Mission&gt;.instance does not
	/// reach an existing instance.
	/// </summary>
	Mission mission;
	/// <summary>
	/// Objective this logic acts on when a helper is called without an explicit Objective. It
	/// starts as null and nothing in this class assigns it, so it must be set from outside before
	/// DeleteObjective(), HideObjective(), UpdateObjectiveText(string, ...), DestroyObjective(),
	/// SetObjectiveSuccess() or SetObjectiveFailed() run.
	/// </summary>
	public Objective objective = null;

	/// <summary>
	/// This parameterless constructor is what the new() constraint on CreateObjective&lt;T&gt;
	/// relies on. A subclass that declares only constructors with parameters can no longer be
	/// passed as T.
	/// </summary>
	public ObjectiveLogic()
	{
		mission = MonoBehaviourSingleton<Mission>.instance;
	}

    /// <summary>
    /// Every hook in this class has an empty body, so a subclass overrides only the events it cares
    /// about. Calling base from an override has no effect.
    /// </summary>
    public virtual void OnStart()
    {
    }

    /// <summary>
    /// Per-unit hooks receive the ServerUnit involved. Capture, building and vehicle events also
    /// pass the second unit taking part.
    /// </summary>
    public virtual void OnUnitDied(ServerUnit unit)
    {
    }

    public virtual void OnUnitGotInCombat(ServerUnit unit)
    {
    }

    public virtual void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
    {
    }

    public virtual void OnUnitAbandoned(ServerUnit unit)
    {
    }

	/// <summary>
	/// Locations are identified by name here, the same string form that the string overloads of
	/// MoveToLocation and GetLocation take.
	/// </summary>
	public virtual void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
	}

	public virtual void OnUnitEnteredBuilding(ServerUnit buildingUnit, ServerUnit unit)
	{
	}

	public virtual void OnUnitEnteredGroundVehicle(ServerUnit vehicleUnit, ServerUnit unit)
	{
	}

    public virtual void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {
    }

    /// <summary>
    /// Group-level hooks receive the UnitGroup itself, not its name, so overrides can pass it
    /// straight to the UnitGroup overloads below.
    /// </summary>
    public virtual void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
    }

    public virtual void OnUnitGroupRetreated(UnitGroup unitGroup)
    {
    }

    public virtual void OnUnitGroupSurrendered(UnitGroup unitGroup)
    {
    }

    public virtual void OnUnitGroupStartedHelping(UnitGroup unitGroup)
    {
    }

    public virtual void OnUnitGroupFinishedHelping(UnitGroup helperGroup)
    {
    }

    /// <summary>
    /// Hook for periodic server-side updates. It has no arguments, so any state an override needs
    /// between calls must live in subclass fields.
    /// </summary>
    public virtual void OnServerUpdate()
    {
    }

    public virtual void OnChatterEnded()
    {
    }

    public virtual void OnAirCalled(ServerUnit unit)
    {
    }

    public virtual void OnUnitGroupCalledAirSupport(UnitGroup callerGroup)
    {
    }

    public virtual void OnSkipObjective()
    {
    }

    /// <summary>
    /// Declared internal virtual, so only subclasses in the same assembly can override these
    /// tutorial and aircraft hooks.
    /// </summary>
    virtual internal void OnTutorialEvent(TutorialType type)
    {
    }

    virtual internal void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
    }

    virtual internal void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
    }

    public virtual void OnSetControllerMode(bool state)
    {
    }

    public virtual void OnTimerEnded(string name)
    {
    }

    virtual internal void OnAircraftCalledBack(ServerUnit unit)
    {
    }

    /// <summary>
    /// Each MoveToLocation overload forwards unchanged. The group forms take a
    /// UnitGroup.CommandDelegate and a formation row limit whose default of -1 is passed through as
    /// is; the single-unit forms take a UnitCommand.UnitCommandDelegate and have no formation
    /// limit.
    /// </summary>
    protected void MoveToLocation(string group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null, int maxUnitsInARowInFormation = -1)
	{
		mission.MoveToLocation(group, locationName, moveMode, completionDelegate, maxUnitsInARowInFormation);
	}

	/// <summary>
	/// The UnitGroup and Location form skips the name lookup that the string form leaves to the
	/// mission.
	/// </summary>
	protected void MoveToLocation(UnitGroup group, Location location, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null, int maxUnitsInARowInFormation = -1)
	{
		mission.MoveToLocation(group, location, moveMode, completionDelegate, maxUnitsInARowInFormation);
	}

	protected void MoveToLocation(ServerUnit unit, string locationName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.MoveToLocation(unit, locationName, moveMode, completionDelegate);
	}

	protected void MoveToLocation(ServerUnit unit, Location location, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.MoveToLocation(unit, location, moveMode, completionDelegate);
	}

	/// <summary>
	/// MoveToPoint mirrors MoveToLocation, but targets a world position and has no formation limit
	/// parameter.
	/// </summary>
	protected void MoveToPoint(string group, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.MoveToPoint(group, targetPoint, moveMode, completionDelegate);
	}

    protected void MoveToPoint(UnitGroup group, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
    {
        mission.MoveToPoint(group, targetPoint, moveMode, completionDelegate);
    }

    protected void MoveToPoint(ServerUnit unit, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.MoveToPoint(unit, targetPoint, moveMode, completionDelegate);
	}

	/// <summary>
	/// MoveOnPath always names the path as a string, while the mover can be a unit, a group name or
	/// a group.
	/// </summary>
	protected void MoveOnPath(ServerUnit unit, string pathName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.MoveOnPath(unit, pathName, moveMode, completionDelegate);
	}

	protected void MoveOnPath(string group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.MoveOnPath(group, pathName, moveMode, completionDelegate);
	}

	protected void MoveOnPath(UnitGroup group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.MoveOnPath(group, pathName, moveMode, completionDelegate);
	}

	/// <summary>
	/// SetBasePath and SetBaseLocation come only in group forms, given by name or by UnitGroup.
	/// </summary>
	protected void SetBasePath(string group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.SetBasePath(group, pathName, moveMode, completionDelegate);
	}

	protected void SetBasePath(UnitGroup group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.SetBasePath(group, pathName, moveMode, completionDelegate);
	}

	protected void SetBaseLocation(string group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.SetBaseLocation(group, locationName, moveMode, completionDelegate);
	}

	protected void SetBaseLocation(UnitGroup group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.SetBaseLocation(group, locationName, moveMode, completionDelegate);
	}

	/// <summary>
	/// Teleport forms take a group name with a location name, or a UnitGroup with either a Location
	/// or a raw position. None of them takes a completion delegate.
	/// </summary>
	protected void TeleportGroupInFormation(string group, string locationName)
	{
		mission.TeleportGroupInFormation(group, locationName);
	}

	protected void TeleportGroupInFormation(UnitGroup unitGroup, Location location)
	{
		mission.TeleportGroupInFormation(unitGroup, location);
	}

	protected void TeleportGroupInFormation(UnitGroup unitGroup, Vector3 position)
	{
		mission.TeleportGroupInFormation(unitGroup, position);
	}

	/// <summary>
	/// The attack-move variants follow the move variants' pattern of a unit, group name or group,
	/// with the matching delegate type for each.
	/// </summary>
	protected void AttackMoveOnPath(ServerUnit unit, string pathName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.AttackMoveOnPath(unit, pathName, moveMode, completionDelegate);
	}

	protected void AttackMoveOnPath(UnitGroup group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.AttackMoveOnPath(group, pathName, moveMode, completionDelegate);
	}

	protected void AttackMoveOnPath(string group, string pathName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.AttackMoveOnPath(group, pathName, moveMode, completionDelegate);
	}

	protected void AttackMoveToLocation(string group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.AttackMoveToLocation(group, locationName, moveMode, completionDelegate);
	}

	protected void AttackMoveToLocation(UnitGroup group, string locationName, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.AttackMoveToLocation(group, locationName, moveMode, completionDelegate);
	}

	protected void AttackMoveToLocation(ServerUnit unit, string locationName, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.AttackMoveToLocation(unit, locationName, moveMode, completionDelegate);
	}

	protected void AttackMoveToPoint(string group, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.AttackMoveToPoint(group, targetPoint, moveMode, completionDelegate);
	}

	protected void AttackMoveToPoint(UnitGroup group, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitGroup.CommandDelegate completionDelegate = null)
	{
		mission.AttackMoveToPoint(group, targetPoint, moveMode, completionDelegate);
	}

	protected void AttackMoveToPoint(ServerUnit unit, Vector3 targetPoint, MoveMode moveMode = MoveMode.Normal, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.AttackMoveToPoint(unit, targetPoint, moveMode, completionDelegate);
	}

	/// <summary>
	/// The convoy overloads come in path and location pairs, in three widths: no range, range, and
	/// range plus minRange. All take only a group name and report through leaderArriveDelegate, not
	/// a group delegate.
	/// </summary>
	protected void StartConvoyOnPath(string group, string pathName, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
	{
		mission.StartConvoyOnPath(group, pathName, moveMode, options, leaderArriveDelegate);
	}

	protected void StartConvoyToLocation(string group, string locationName, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
	{
		mission.StartConvoyToLocation(group, locationName, moveMode, options, leaderArriveDelegate);
	}

	protected void StartConvoyOnPath(string group, string pathName, float range, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
	{
		mission.StartConvoyOnPath(group, pathName, range, moveMode, options, leaderArriveDelegate);
	}

	protected void StartConvoyToLocation(string group, string locationName, float range, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
	{
		mission.StartConvoyToLocation(group, locationName, range, moveMode, options, leaderArriveDelegate);
	}

	protected void StartConvoyOnPath(string group, string pathName, float range, float minRange, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
	{
		mission.StartConvoyOnPath(group, pathName, range, minRange, moveMode, options, leaderArriveDelegate);
	}

	protected void StartConvoyToLocation(string group, string locationName, float range, float minRange, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
	{
		mission.StartConvoyToLocation(group, locationName, range, minRange, moveMode, options, leaderArriveDelegate);
	}

	/// <summary>
	/// DisbandConvoy accepts the group by name or as a UnitGroup.
	/// </summary>
	protected void DisbandConvoy(string group)
	{
		mission.DisbandConvoy(group);
	}

	protected void DisbandConvoy(UnitGroup group)
	{
		mission.DisbandConvoy(group);
	}

	/// <summary>
	/// Hitch takes the towing unit first and the towed unit second. UnHitch takes only the towing
	/// unit.
	/// </summary>
	protected void Hitch(ServerUnit unit, ServerUnit towedUnit, HitchOptions options = HitchOptions.None, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.Hitch(unit, towedUnit, options, completionDelegate);
	}

	protected void UnHitch(ServerUnit unit)
	{
		mission.UnHitch(unit);
	}

	/// <summary>
	/// TurnToPoint accepts either a world position or a location name.
	/// </summary>
	protected void TurnToPoint(ServerUnit unit, Vector3 targetPoint)
	{
		mission.TurnToPoint(unit, targetPoint);
	}

	protected void TurnToPoint(ServerUnit unit, string locationName)
	{
		mission.TurnToPoint(unit, locationName);
	}

	protected void LoadUnit(ServerUnit unit, ServerUnit targetUnit)
	{
		mission.LoadUnit(unit, targetUnit);
	}

	protected void AttackUnit(ServerUnit unit, ServerUnit targetUnit)
	{
		mission.AttackUnit(unit, targetUnit);
	}

    protected void RamUnit(ServerUnit unit, ServerUnit targetUnit)
    {
        mission.RamUnit(unit, targetUnit);
    }

	/// <summary>
	/// This is the only attack helper that takes a completion delegate.
	/// </summary>
	protected void AttackGroundToLocation(ServerUnit unit, string locationName, UnitCommand.UnitCommandDelegate completionDelegate = null)
	{
		mission.AttackGroundToLocation(unit, locationName, completionDelegate);
	}

    protected void StopUnit(ServerUnit unit)
    {
        mission.StopUnit(unit);
    }

	protected void FollowUnit(ServerUnit unit, ServerUnit targetUnit)
	{
		mission.FollowUnit(unit, targetUnit);
	}

	/// <summary>
	/// UnloadAllUnit and UnloadPassengers are separate mission calls; this class does not define
	/// how they differ.
	/// </summary>
	protected void UnloadAllUnit(ServerUnit unit)
	{
		mission.UnloadAllUnit(unit);
	}

	protected void UnloadPassengers(ServerUnit unit)
	{
		mission.UnloadPassengers(unit);
	}

	protected void BanzaiChargeUnit(ServerUnit unit, ServerUnit targetUnit)
	{
		mission.BanzaiChargeUnit(unit, targetUnit);
	}

	protected void AttackMoveWithBanzaiCharge(ServerUnit unit, Vector3 position, MoveMode moveMode = MoveMode.Normal)
	{
		mission.AttackMoveWithBanzaiCharge(unit, position, moveMode);
	}

	/// <summary>
	/// The aircraft listener and the aircraft action listener each have a Set and Reset pair that
	/// forward to separate mission methods, so resetting one leaves the other in place.
	/// </summary>
	internal void SetAircraftListener(AircraftListenerDelegate listenerDelegate)
	{
		mission.SetAircraftListener(listenerDelegate);
	}

	internal void ResetAircraftListener()
	{
		mission.ResetAircraftListener();
	}

	internal void SetAircraftActionListener(AircraftListenerDelegate listenerDelegate)
	{
		mission.SetAircraftActionListener(listenerDelegate);
	}

	internal void ResetAircraftActionListener()
	{
		mission.ResetAircraftActionListener();
	}

	/// <summary>
	/// Returns the ServerUnit that the mission gives back for the strike. The optional dropUnits
	/// list and startLocationName default to null and are forwarded as null.
	/// </summary>
	protected ServerUnit CallAirStrike(AircraftType type, string locationName, PlayerId player, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, string startLocationName = null)
	{
		return mission.CallAirStrike(type, locationName, player, completionDelegate, crewLandedDelegate, dropUnits, startLocationName);
	}

	/// <summary>
	/// The position form adds dir and drops the target location name. All its other parameters
	/// match the location form.
	/// </summary>
	protected ServerUnit CallAirStrike(AircraftType type, Vector3 targetPosition, float dir, PlayerId player, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, string startLocationName = null)
	{
		return mission.CallAirStrike(type, targetPosition, dir, player, completionDelegate, crewLandedDelegate, dropUnits, startLocationName);
	}

	/// <summary>
	/// SetAirSupport passes explicit reserve and supply values. AddAirSupport defaults both to 1,
	/// so AddAirSupport(p, t) forwards reserve 1 and supply 1.
	/// </summary>
	protected void SetAirSupport(PlayerId player, AircraftType type, int reserve, int supply)
	{
		mission.SetAirSupport(player, type, reserve, supply);
	}

	protected void AddAirSupport(PlayerId player, AircraftType type, int reserve = 1, int supply = 1)
	{
		mission.AddAirSupport(player, type, reserve, supply);
	}

	/// <summary>
	/// Artillery support and artillery barrage each have Configure, Set and Add helpers that
	/// forward to distinct mission methods. Configure takes reserve, shotCount and the Unit array,
	/// while Set and Add take only supply.
	/// </summary>
	internal void ConfigureArtillerySupport(PlayerId player, int reserve, int shotCount, Unit[] artilleryUnits)
	{
		mission.ConfigureArtillerySupport(player, reserve, shotCount, artilleryUnits);
	}

	internal void SetArtillerySupport(PlayerId player, int supply)
	{
		mission.SetArtillerySupport(player, supply);
	}

	internal void AddArtillerySupport(PlayerId player, int supply)
	{
		mission.AddArtillerySupport(player, supply);
	}

	internal void ConfigureArtilleryBarrage(PlayerId player, int reserve, int shotCount, Unit[] artilleryUnits)
	{
		mission.ConfigureArtilleryBarrage(player, reserve, shotCount, artilleryUnits);
	}

	internal void SetArtilleryBarrage(PlayerId player, int supply)
	{
		mission.SetArtilleryBarrage(player, supply);
	}

	internal void AddArtilleryBarrage(PlayerId player, int supply)
	{
		mission.AddArtilleryBarrage(player, supply);
	}

    /// <summary>
    /// Public, unlike most helpers, and defaults flags to Player.DeliveryFlags.DestroyOnDone. It
    /// returns the ServerUnit the mission returns.
    /// </summary>
    public ServerUnit CallTrain(TrainSetup trainProto, string introPathName, string outroPathName, PlayerId player, List<ServerUnit> dropUnits = null, Player.DeliveryFlags flags = Player.DeliveryFlags.DestroyOnDone, UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null)
    {
        return mission.CallTrain(trainProto, introPathName, outroPathName, player, dropUnits, flags, arriveDelegate, unloadDelegate);
    }

	/// <summary>
	/// Builds the landing craft from a prototype and returns the resulting unit.
	/// </summary>
	public ServerUnit CallLandingCraft(UnitPrototype watercraft, string introPathName, string turnPathName, string outroPathName, PlayerId player, List<ServerUnit> dropUnits = null, Player.DeliveryFlags flags = Player.DeliveryFlags.DestroyOnDone, UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null)
    {
        return mission.CallLandingCraft(watercraft, introPathName, turnPathName, outroPathName, player, dropUnits, flags, arriveDelegate, unloadDelegate);
    }

    /// <summary>
    /// Uses an existing watercraft unit, so this overload returns nothing.
    /// </summary>
    public void CallLandingCraft(ServerUnit watercraft, string introPathName, string turnPathName, string outroPathName, PlayerId player, List<ServerUnit> dropUnits = null, Player.DeliveryFlags flags = Player.DeliveryFlags.DestroyOnDone, UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null)
    {
        mission.CallLandingCraft(watercraft, introPathName, turnPathName, outroPathName, player, dropUnits, flags, arriveDelegate, unloadDelegate);
    }

    protected void ExecuteExistingGroupCommand(ServerUnit unit)
	{
		mission.ExecuteExistingGroupCommand(unit);
	}

	protected void LoadGroupIntoUnit(string unitGroup, ServerUnit targetUnit)
	{
		mission.LoadGroupIntoUnit(unitGroup, targetUnit);
	}

	/// <summary>
	/// Always passes false as the mission call's third argument, so callers cannot choose it; the
	/// same holds for TeleportGroupInUnit.
	/// </summary>
	protected void TeleportUnitInUnit(ServerUnit unit, ServerUnit targetUnit)
	{
		mission.TeleportUnitInUnit(unit, targetUnit, false);
	}

	protected void TeleportGroupInUnit(string unitGroup, ServerUnit targetUnit)
	{
		mission.TeleportGroupInUnit(unitGroup, targetUnit, false);
	}

	/// <summary>
	/// Returns whatever the mission's lookup returns for the name.
	/// </summary>
	protected ServerUnit GetUnitByName(string name)
	{
		return mission.GetUnitByName(name);
	}

	protected void SetUnitSecondaryAttackTableType(ServerUnit unit, SecondaryAttackTableType type)
	{
		mission.SetUnitSecondaryAttackTableType(unit, type);
	}

	protected void SetPlayerTeam(PlayerId player, TeamId team)
	{
		mission.SetPlayerTeam(player, team);
	}

	protected void SetPlayerNation(PlayerId player, Nation nation)
	{
		mission.SetPlayerNation(player, nation);
	}

	protected void SetPlayerCountry(PlayerId player, Country country)
	{
		mission.SetPlayerCountry(player, country);
	}

	/// <summary>
	/// The CreateUnit overloads with a group take either a group name with a location name or a
	/// UnitGroup with a Location, plus flags that default to None. The overloads without a group
	/// accept a location name, a Location, a position, or a position with rotation.
	/// </summary>
	protected ServerUnit CreateUnit(UnitPrototype proto, string locationName, PlayerId player, string groupName, Mission.CreateUnitFlags flags = Mission.CreateUnitFlags.None)
	{
		return mission.CreateUnit(proto, locationName, player, groupName, flags);
	}

	protected ServerUnit CreateUnit(UnitPrototype proto, Location locationName, PlayerId player, UnitGroup group, Mission.CreateUnitFlags flags = Mission.CreateUnitFlags.None)
	{
		return mission.CreateUnit(proto, locationName, player, group, flags);
	}

	protected ServerUnit CreateUnit(UnitPrototype proto, string locationName, PlayerId player)
	{
		return mission.CreateUnit(proto, locationName, player);
	}

	protected ServerUnit CreateUnit(UnitPrototype proto, Location location, PlayerId player)
	{
		return mission.CreateUnit(proto, location, player);
	}

	protected ServerUnit CreateUnit(UnitPrototype proto, Vector3 position, PlayerId player)
	{
		return mission.CreateUnit(proto, position, player);
	}

	protected ServerUnit CreateUnit(UnitPrototype proto, Vector3 position, Quaternion dir, PlayerId player)
	{
		return mission.CreateUnit(proto, position, dir, player);
	}

	protected void RemoveUnit(ServerUnit unit)
	{
		mission.RemoveUnit(unit);
	}

    protected void RemoveGroup(string unitGroup)
    {
        mission.RemoveGroup(unitGroup);
    }

	/// <summary>
	/// Resolves a name to a Location, which then suits the Location overloads of the move, teleport
	/// and camera helpers.
	/// </summary>
	protected Location GetLocation(string locationName)
	{
		return mission.GetLocation(locationName);
	}

	protected void MoveCameraToLocation(string locationName)
    {
        mission.MoveCameraToLocation(locationName);
    }

    protected void MoveCameraToLocation(Location location)
    {
        mission.MoveCameraToLocation(location);
    }

	protected void MoveCameraToLocation(Vector3 position)
	{
		mission.MoveCameraToLocation(position);
	}

	/// <summary>
	/// Victory and Defeat take no arguments and act on the captured mission as a whole.
	/// </summary>
	protected void Victory()
	{
		mission.Victory();
	}

	protected void Defeat()
	{
		mission.Defeat();
	}

	protected int GetPlayerUnitCount(PlayerId player)
	{
		return mission.GetPlayerUnitCount(player);
	}

	/// <summary>
	/// This second form adds a location name to the count request for the player.
	/// </summary>
	protected int GetPlayerUnitCount(PlayerId player, string locationName)
	{
		return mission.GetPlayerUnitCount(player, locationName);
	}

	protected UnitGroup GetUnitGroup(string group)
	{
		return mission.GetUnitGroup(group);
	}

	/// <summary>
	/// Groups can be assigned by name or by UnitGroup, and the move, show, set-player and
	/// change-type helpers that follow come in both forms too.
	/// </summary>
	protected void SetUnitGroup(ServerUnit unit, string unitGroup)
	{
		mission.SetUnitGroup(unit, unitGroup);
	}

	protected void SetUnitGroup(ServerUnit unit, UnitGroup unitGroup)
	{
		mission.SetUnitGroup(unit, unitGroup);
	}

	protected void MoveUnitsToAnotherGroup(string sourceUnitGroup, string destinationUnitGroup)
	{
		mission.MoveUnitsToAnotherGroup(sourceUnitGroup, destinationUnitGroup);
	}

	protected void MoveUnitsToAnotherGroup(UnitGroup sourceUnitGroup, UnitGroup destinationUnitGroup)
	{
		mission.MoveUnitsToAnotherGroup(sourceUnitGroup, destinationUnitGroup);
	}

	/// <summary>
	/// state defaults to true, so ShowUnitGroup(g) forwards true and an explicit false must be
	/// passed to hide.
	/// </summary>
	protected void ShowUnitGroup(string unitGroup, bool state = true)
	{
		mission.ShowUnitGroup(unitGroup, state);
	}

	protected void ShowUnitGroup(UnitGroup unitGroup, bool state = true)
	{
		mission.ShowUnitGroup(unitGroup, state);
	}

	protected void SetPlayerForUnitGroup(string unitGroup, PlayerId player)
	{
		mission.SetPlayerForUnitGroup(unitGroup, player);
	}

	protected void SetPlayerForUnitGroup(UnitGroup unitGroup, PlayerId player)
	{
		mission.SetPlayerForUnitGroup(unitGroup, player);
	}

	protected void ChangeUnitGroupType(string unitGroup, UnitGroup.UnitGroupType groupType)
	{
		mission.ChangeUnitGroupType(unitGroup, groupType);
	}

	protected void ChangeUnitGroupType(UnitGroup unitGroup, UnitGroup.UnitGroupType groupType)
	{
		mission.ChangeUnitGroupType(unitGroup, groupType);
	}

	protected void IncreaseLevelLimits()
	{
		mission.IncreaseLevelLimits();
	}

	protected void DisableLocation(string locationName)
	{
		mission.DisableLocation(locationName);
	}

	/// <summary>
	/// The new() constraint matches the parameterless constructor above. text and the params list
	/// are forwarded as a pair, and the Objective the mission returns is handed back.
	/// </summary>
	protected Objective CreateObjective<T>(string text, params object[] list) where T : ObjectiveLogic, new()
	{
		return mission.CreateObjective<T>(text, list);
	}

	protected void DeleteObjective(Objective objective)
	{
		mission.DeleteObjective(objective);
	}

	/// <summary>
	/// The overloads without an Objective argument in this section use the objective field.
	/// </summary>
	protected void DeleteObjective()
	{
		mission.DeleteObjective(objective);
	}

	protected void HideObjective(Objective objective)
	{
		mission.HideObjective(objective);
	}

	protected void HideObjective()
	{
		mission.HideObjective(objective);
	}

	protected void UpdateObjectiveText(Objective objective, string text, params object[] list)
	{
		mission.UpdateObjectiveText(objective, text, list);
	}

	protected void UpdateObjectiveText(string text, params object[] list)
    {
        mission.UpdateObjectiveText(objective, text, list);
    }

    protected void SetObjectiveSuccess(Objective objective)
	{
		mission.SetObjectiveSuccess(objective);
	}

	protected void SetObjectiveFailed(Objective objective)
	{
		mission.SetObjectiveFailed(objective);
	}

    protected void ShowFrontLine(string pathName)
    {
        mission.ShowFrontLine(pathName);
    }

    protected void HideFrontLine(string pathName)
    {
        mission.HideFrontLine(pathName);
    }

    /// <summary>
    /// DestroyObjective, SetObjectiveSuccess() and SetObjectiveFailed() are public, unlike their
    /// protected counterparts that take an Objective. Code outside the subclass can therefore
    /// finish this logic's own objective.
    /// </summary>
    public void DestroyObjective()
	{
		mission.DestroyObjective(objective);
	}

	public void SetObjectiveSuccess()
	{
		mission.SetObjectiveSuccess(objective);
	}

	public void SetObjectiveFailed()
	{
		mission.SetObjectiveFailed(objective);
	}

	protected GeneralType GetSelectedGeneral()
	{
		return mission.GetSelectedGeneral();
	}

	protected bool GotSkill(SkillType skill)
	{
		return mission.GotSkill(skill);
	}

    internal GameType GetMultiplayerGameType()
    {
        return mission.GetMultiplayerGameType();
    }

    /// <summary>
    /// delay defaults to 0 and duration to 2, so MissionChatter(p, vo) forwards 0, 2 and
    /// MissionVoiceMode.Normal.
    /// </summary>
    protected void MissionChatter(Portrait portrait, string vo, float delay = 0, float duration = 2, MissionVoiceMode voiceMode = MissionVoiceMode.Normal)
	{
		mission.MissionChatter(portrait, vo, delay, duration, voiceMode);
	}

	protected void Shout(string vo, MissionVoiceMode voiceMode = MissionVoiceMode.Normal)
	{
		mission.Shout(vo, voiceMode);
	}

	protected void SendMinimapWarning(MinimapWarningType type, string locationName)
	{
		mission.SendMinimapWarning(type, locationName);
	}

	protected void SendMinimapWarning(MinimapWarningType type, Vector3 position)
	{
		mission.SendMinimapWarning(type, position);
	}

	/// <summary>
	/// Starts a named timer of length time with an optional endDelegate. DelayCall takes no name.
	/// </summary>
	protected void StartTimer(string name, float time, Mission.TimeEvent.EndDelegate endDelegate = null)
	{
		mission.StartTimer(name, time, endDelegate);
	}

	protected void DelayCall(float time, Mission.TimeEvent.EndDelegate endDelegate = null)
	{
		mission.DelayCall(time, endDelegate);
	}

	/// <summary>
	/// Takes no time value, only the delegate to run.
	/// </summary>
	protected void DelayCallNextFrame(Mission.TimeEvent.EndDelegate endDelegate = null)
	{
		mission.DelayCallNextFrame(endDelegate);
	}
}

/// <summary>
/// Bundles the data for one chatter line: portrait, chatter code, voice mode and delays around it.
/// The defaults for preDelay (0) and postDelay (2) match MissionChatter's defaults for delay and
/// duration.
/// </summary>
class VoiceChatter
{
	internal Portrait portraitType;
	internal string chatterCode;
    internal MissionVoiceMode voiceMode;
    internal float preDelay;
    internal float postDelay;

	/// <summary>
	/// Sets only the portrait. chatterCode stays null, voiceMode takes the enum's zero value, and
	/// both delays stay 0, not the 0 and 2 defaults of the other constructor.
	/// </summary>
	internal VoiceChatter()
	{
		this.portraitType = Portrait.GE_Commander;
	}

    /// <summary>
    /// Copies each argument into its field unchanged. For example, VoiceChatter(p, "x", m) stores
    /// preDelay 0 and postDelay 2.
    /// </summary>
    internal VoiceChatter(Portrait portraitType, string chatterCode, MissionVoiceMode voiceMode, float preDelay = 0, float postDelay = 2)
    {
        this.portraitType = portraitType;
        this.chatterCode = chatterCode;
        this.voiceMode = voiceMode;
        this.preDelay = preDelay;
        this.postDelay = postDelay;
    }
}
