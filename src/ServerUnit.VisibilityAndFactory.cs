/*
 * Decides how this unit appears to other players, which covers alignment, visibility, detection
 * and hearing ranges, and stealth. It also handles terrain effects such as trampling, ice
 * breaking, foxhole placement and watercraft landings, and runs a unit factory that sells units
 * for prestige. Factory purchases flow from PrepareItemToBuy (prestige taken up front) to
 * ConfirmBuying and TryToBuyOrder, which either buys and delivers at once or queues the order in
 * buyingOrders. UpdateFactory later drains that queue into batched deliveries. DeliverOrder sends
 * a train or landing craft and records it in unitDeliveries until OnBoughtUnitArrived hands the
 * units to their group. The Update methods count their timers down by a fixed 0.05 per call, and
 * the per-player arrays are indexed by PlayerId cast to int.
 */
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;
public partial class ServerUnit
{
    /// <summary>
    /// The radius for every check is the deployable foxhole prototype's unitSize, not this unit's
    /// own size.
    /// </summary>
    private bool CanDig(Vec2 target)
    {
        float unitSize = DamageSystemPrototype.instance.deployableFoxholePrototype.unitSize;
        bool onField = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetTerrainType((Vector3)target) == SurfaceTypes.TerrainType.Field;
        bool blockFree = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree(target, unitSize, BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Ice);
        bool deployableFree = MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.IsBlockFree(this, target, unitSize);
        // Digging is allowed only when all four checks pass: no deployable overlaps, the block map
        // has none of the listed flags, no infantry stands within the radius, and the target is
        // Field terrain.
        return deployableFree && blockFree && ((MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetAllUnitsAroundFiltered(target, unitSize, UnitType.Infantry, Subtype.None, AuxiliaryType.None).Count == 0) && onField);
    }

    /// <summary>
    /// Buildings unload their crew standing at the target. Watercraft instead sail to a landing
    /// point and deploy cargo on arrival. Any other unit type returns without doing anything.
    /// </summary>
    private void ExecuteUnloadToPoint(Vector3 target)
    {
        if (IsBuilding())
        {
            crewManager.UnloadAllUnit(target, null, UnitState.Stance.Standing);
            return;
        }

        if (!IsWatercraft())
        {
            return;
        }

        // Targets the terrain reports as deep water are ignored, so the craft is given no command.
        if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsDeepWater(target, true))
        {
            return;
        }
        SplineData shoreSplineData = MonoBehaviourSingletonEditMode<Ocean>.Instance.shoreSplineData;
        Vec2 landingPoint;
        Vec2 landingDir;
        // With a shore spline, the landing point is the spline point nearest the target, shifted
        // by FindNearestValidPoint within radius 2 under the listed flags. The facing is the rib
        // of the nearest node, with the node index clamped to the last vertebra index.
        if (shoreSplineData != null)
        {
            landingPoint = shoreSplineData.GetClosestPoint2D((Vec2)target);
            Path path = new Path();
            landingPoint = path.FindNearestValidPoint(landingPoint, 2f, BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Land, null);
            landingDir = (Vec2)shoreSplineData.GetVertebra(Mathf.Min(shoreSplineData.GetClosestNode((Vector3)landingPoint), shoreSplineData.GetVertebraCount() - 1)).rib;
        }
        else
        {
            Path path = new Path();
            landingPoint = path.FindNearestValidPoint((Vec2)target, 2f, BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Land, null);
            // Without a spline, the craft faces from the landing point toward the target. If the
            // two are closer than sqrt(5), about 2.24 units apart, the direction from the craft's
            // current position to the landing point is used instead.
            landingDir = (Vec2)target - landingPoint;
            if (landingDir.sqrMagnitude < 5f)
            {
                landingDir = landingPoint - (Vec2)ServerPosition;
            }
        }
        UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir, (Vector3)landingPoint, Angle.FromDir(landingDir), 5f);
        // The arrival range is half the unit size; a unitSize of 20 gives a range of 10.
        moveCommand.range = this.prototype.unitSize * 0.5f;

        // The delegate runs for the unit that finished the move, and cargo is deployed only if
        // that unit has a cargo manager that reports it can unload.
        moveCommand.CompletionDelegate = delegate(ServerUnit unit, UnitCommand command)
        {
            if (unit.cargoManager != null && unit.cargoManager.CanUnload())
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.DeployCargo), true);
            }
        };
        ExecuteCommand(moveCommand, true);
    }

    internal bool IsStopped()
    {
        return !state.currentDriverState.isMoving;
    }

    /// <summary>
    /// The checks run in a fixed order. Structures, huge units, and own or allied units are always
    /// visible. Smoke then hides the unit from everyone else, even airborne aircraft and mines,
    /// because it is tested before them. Aircraft and mines depend on proximity alone. Modules with
    /// an owner copy the owner's answer. Everything else must pass both the visibility map and
    /// proximity.
    /// </summary>
    internal bool IsVisible(PlayerId otherPlayer)
    {
        if (IsStructure() || IsHugeUnit())
        {
            return true;
        }

        Unit.UnitAlignment unitAlignment = GetUnitAlignment(otherPlayer);
        if (unitAlignment == Unit.UnitAlignment.Own || unitAlignment == Unit.UnitAlignment.Allied)
        {
            return true;
        }

        if (state.smokeAffectionTimer > 0f)
        {
            return false;
        }

        if (IsAirborneAircraft() || isMine2Unit)
        {
            return proximity.CanBeSeenByPlayer(otherPlayer);
        }

        if (IsModule() && HasOwner())
        {
            return ownerUnit.IsVisible(otherPlayer);
        }

        // A locked child is tested at its owner's position, not its own.
        Vector3 visiblePosition = IsLockedChild() ? ownerUnit.ServerPosition : ServerPosition;
        if (!MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByPlayer((Vec2) visiblePosition,
            otherPlayer))
        {
            return false;
        }

        return proximity.CanBeSeenByPlayer(otherPlayer);
    }

    internal bool IsHeard(PlayerId otherPlayer)
    {
        return proximity.CanBeHeardByPlayer(otherPlayer);
    }

    internal bool CanBeHeardForFeedback(PlayerId otherPlayer)
    {
        return proximity.CanBeHeardForFeedbackByPlayer(otherPlayer);
    }

    /// <summary>
    /// The neutral cases are tested before ownership, so a hidden reserve cave or a neutral target
    /// reports Neutral even to its own player. An unloaded carrier also reports Neutral.
    /// </summary>
    internal Unit.UnitAlignment GetUnitAlignment(PlayerId otherPlayer)
    {
        if (prototype.auxType == AuxiliaryType.HiddenReserveCave || state.isNeutralTarget)
        {
            return Unit.UnitAlignment.Neutral;
        }

        if (IsCarrier() && state.isCargoUnloaded)
        {
            return Unit.UnitAlignment.Neutral;
        }

        // Bridges, obstacles, abandoned units, destroyable objects, and captureable units with
        // captureState at or below 0 are Neutral unless the prototype has the PlayerOwned flag.
        // With that flag they fall through to the player checks below.
        if (IsBridgeOrObstacle() || IsAbandoned() || IsDestroyableObject() || (IsCaptureable() && state.captureState <= 0f))
        {
            if (!Utils.HasFlag<AuxiliaryType>(prototype.auxType, AuxiliaryType.PlayerOwned))
            {
                return Unit.UnitAlignment.Neutral;
            }
        }
        if (state.player == otherPlayer)
        {
            return Unit.UnitAlignment.Own;
        }
        if (MonoBehaviourSingleton<GameLogic>.instance.IsAlly(state.player, otherPlayer))
        {
            return Unit.UnitAlignment.Allied;
        }
        // An enemy building that is not shooting reads as Neutral unless its building model is
        // visible to that player and proximity has identified it. Shooting always exposes it as
        // Enemy.
        if (IsBuilding() && !state.isShooting &&
            (!(serverModel as BuildingServerModel).isVisibleByPlayer(otherPlayer) ||
             !proximity.IsIdentifiedByPlayer(otherPlayer)))
        {
            return Unit.UnitAlignment.Neutral;
        }

        return Unit.UnitAlignment.Enemy;
    }

    /// <summary>
    /// A negative result means the unit is not stealthed, as IsInStealth treats it. Zero hides
    /// units that are inside a building away from a window, or inside an aircraft. The weather
    /// sight multiplier is applied only to mines and to the final computed path; the early -1 and 0
    /// returns are not scaled.
    /// </summary>
    internal float GetDetectionRange()
    {
        float sightRangeMultiplier = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.sightRangeMultiplier;
        if (IsStructure())
        {
            return -1f;
        }

        if (GetUnitType() == UnitType.Mine)
        {
            return 25f * sightRangeMultiplier;
        }
        if (IsInBuilding())
        {
            if (IsAtBuildingWindow())
            {
                return -1f;
            }
            return 0f;
        }
        else
        {
            if (IsInAircraft())
            {
                return 0f;
            }

            if (IsAirborneAircraft() && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
            {
                return -1f;
            }
            // An owned unit that is not in a building or aircraft reports its owner's range,
            // recursively.
            if (HasOwner())
            {
                return ownerUnit.GetDetectionRange();
            }
            DetectionType detectionType = prototype.detectionType;
            // An uncamouflaged vehicle whose driver breaks stealth gets -1 and is not stealthed. A
            // camouflaged vehicle switches to a camouflaged detection type, choosing the moving
            // variant when the driver breaks stealth.
            if (detectionType == DetectionType.Vehicle)
            {
                bool breaksStealth = currentDriver != null && currentDriver.BreaksVehicleStealth();

                if (!state.camouflage)
                {

                    if (breaksStealth)
                    {
                        return -1f;
                    }
                }
                else
                {
                    detectionType = ((!breaksStealth) ? DetectionType.VehicleCamoufluaged : DetectionType.VehicleCamoufluagedMoving);
                }
            }
            // Camouflaged infantry always get the terrain camouflage bonus. Other camouflaged
            // units get it only with the ExtendedCamouflage skill, while not moving and out of
            // combat.
            bool camouflageBonus = state.camouflage && (prototype.type == UnitType.Infantry ||
                (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.ExtendedCamouflage, prototype.subtype) && !state.currentDriverState.isMoving && state.isOutOfCombat));
            float detectionRange = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetDetectionRange(ServerPosition, detectionType, camouflageBonus);
            float detectionCap = -1f;

            // The caps apply only when the unit is out of combat and no enemy has detected it.
            // Lying infantry are capped at 22 while snow is below its maximum and at 18 once fully
            // covered. Ground vehicles have no cap (-1) until the snow reaches its maximum, then
            // 35. A hidden reserve cave overrides either case with 10.
            if (state.isOutOfCombat && !proximity.IsDetectedByEnemy())
            {
                if (IsInfantry() && state.stance == UnitState.Stance.Lying)
                {
                    float maxSnow = ServerModel.GetMaxSnow(this);
                    detectionCap = state.snowLayerStrength < maxSnow - float.Epsilon ? 22f : 18f;
                }
                else if (IsGroundVehicle())
                {
                    float maxSnow = ServerModel.GetMaxSnow(this);
                    detectionCap = state.snowLayerStrength < maxSnow - float.Epsilon ? -1f : 35f;
                }

                if (Utils.HasFlag<AuxiliaryType>(prototype.auxType, AuxiliaryType.HiddenReserveCave))
                {
                    detectionCap = 10f;
                }
            }

            // With a positive multiplier, a -1 stays negative and still means "absent". When both
            // values are present, the smaller wins: range 30, cap 22 and multiplier 0.5 give 15
            // and 11, so the result is 11.
            detectionRange *= sightRangeMultiplier;
            detectionCap *= sightRangeMultiplier;
            if (detectionCap < 0f)
            {
                return detectionRange;
            }
            if (detectionRange < 0f)
            {
                return detectionCap;
            }
            return Mathf.Min(detectionRange, detectionCap);
        }
    }

    /// <summary>
    /// Suffering units and owned units, such as passengers or crew, never hear. Infantry always
    /// hear. Buildings, and vehicles that are towable, hear only while they hold crew.
    /// </summary>
    internal bool CanHearForFeedback()
    {
        if (state.isSuffering)
        {
            return false;
        }
        if (HasOwner())
        {
            return false;
        }
        if (prototype.type == UnitType.Infantry)
        {
            return true;
        }
        if (IsBuilding())
        {
            return crewManager.units.Count > 0;
        }
        return prototype.type == UnitType.Vehicle && prototype.towingMode != TowingMode.NotTowable &&
               crewManager.units.Count > 0;
    }

    /// <summary>
    /// Only the listener is inspected. It must be non-suffering infantry that is not inside an
    /// owner whose towing mode is NotTowable.
    /// </summary>
    internal bool CanBeHeardForFeedbackByUnit(ServerUnit listenerUnit)
    {
        if (listenerUnit.prototype.type != UnitType.Infantry)
        {
            return false;
        }
        if (listenerUnit.state.isSuffering)
        {
            return false;
        }
        if (listenerUnit.HasOwner() && listenerUnit.ownerUnit.prototype.towingMode == TowingMode.NotTowable)
        {
            return false;
        }
        return true;
    }

    internal bool IsInStealth(float detectionRange)
    {
        // Airborne aircraft and zeppelins are never stealthed; any other unit is stealthed when
        // its range is zero or more.
        return !(IsAirborneAircraft() || IsZeppelin()) && detectionRange >= 0f;
    }

    /// <summary>
    /// Units inside a building follow the building's behaviour setting instead of their own.
    /// </summary>
    internal bool IsDefensive()
    {
        if (IsInBuilding())
        {
            return ownerUnit.state.behaviour == UnitState.Behaviour.Defensive;
        }
        return state.behaviour == UnitState.Behaviour.Defensive;
    }

    internal float GetIdentificationRange()
    {
        // Defensive buildings use a fixed entry from the detection range table. Everything else
        // has no identification limit.
        if (IsBuilding() && state.behaviour == UnitState.Behaviour.Defensive)
        {
            return GameParams.UnitParams.detectionRangesArray[2][2];
        }
        return float.PositiveInfinity;
    }

    internal bool BreaksIce()
    {
        // Only Armor units break ice, and the listed light, towed, anti-air and recon subtypes are
        // excluded.
        return prototype.type == UnitType.Armor && prototype.subtype != Subtype.LightTank &&
               prototype.subtype != Subtype.AA && prototype.subtype != Subtype.TowedAntiTank &&
               prototype.subtype != Subtype.TowedArtillery && !(prototype.subtype == Subtype.ReconCar);
    }

    /// <summary>
    /// Terrain is trampled only after the unit moves more than 0.5 units (squared distance above
    /// 0.25) since the last trample. Once timeToIceBreak has reached zero, every such move also
    /// breaks ice in a radius of 0.75 times unitSize; a unitSize of 8 gives a radius of 6.
    /// </summary>
    private void ServerUpdateTrample()
    {
        if (((Vec2)ServerPosition - lastTerrainEffectPos).sqrMagnitude > 0.25f)
        {
            if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance)
            {
                MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ServerTrample(new InteractionInfo(ServerPosition, prototype.trampleRadius, interactionClass), null, null, false);
            }
            lastTerrainEffectPos = (Vec2)ServerPosition;

            if (state.timeToIceBreak <= 0f)
            {
                // brokenIce is passed before being set, so the first ice break of this unit passes
                // false and later ones pass true.
                MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ServerTrample(new InteractionInfo(ServerPosition, 0.5f * prototype.unitSize * 1.5f, PropInteractionClass.IceBreaker), null, null, brokenIce);
                brokenIce = true;
            }
        }

        // An ice-breaking unit on Ice or Riverbed counts timeToIceBreak down by 0.05 per call.
        // From 5 it reaches zero after 100 calls and breaks the ice. Standing on any other terrain
        // resets the timer to 5.
        if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance && BreaksIce())
        {
            SurfaceTypes.TerrainType terrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetTerrainType(ServerPosition);

            if (terrainType == SurfaceTypes.TerrainType.Ice || terrainType == SurfaceTypes.TerrainType.Riverbed)
            {
                if (state.timeToIceBreak > 0f)
                {
                    state.timeToIceBreak -= 0.05f;
                    if (state.timeToIceBreak <= 0f)
                    {
                        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ServerTrample(new InteractionInfo(ServerPosition, 0.5f * prototype.unitSize * 1.5f, PropInteractionClass.IceBreaker), null, null, brokenIce);
                        brokenIce = true;
                    }
                }
            }
            else
            {
                state.timeToIceBreak = 5f;
            }
        }
    }

    /// <summary>
    /// With the ExtraMagazine skill, magazine size is scaled by the skill percentage and truncated.
    /// For example, 30 bullets with extraMagazine 25 gives 37.5, which becomes 37.
    /// </summary>
    public int AmmoBullet
    {
        get
        {
            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.ExtraMagazine, prototype.subtype))
            {
                return (int)((float)prototype.ammoBullet * (1f + 0.01f * SkillSystemPrototype.instance.skillParams.extraMagazine));
            }
            return prototype.ammoBullet;
        }
    }

    /// <summary>
    /// Re-evaluated only when nextWaitCheck runs out. Fighting units stop waiting at once. Fighters
    /// always pass true to the group query, while others pass true only while not already waiting.
    /// The next check comes after 3 while waiting, or 1.5 otherwise, and this covers the convoy
    /// flag too.
    /// </summary>
    private void UpdateSelfPreservation()
    {
        if (movementGroup == null)
        {
            return;
        }
        if (nextWaitCheck > 0f)
        {
            nextWaitCheck -= 0.05f;
        }
        if (nextWaitCheck <= 0f)
        {
            if (IsFighting())
            {
                _waitForGroup = false;
                return;
            }
            if (IsFighter())
            {
                _waitForGroup = movementGroup.IsInFrontOfGroupFighters(this, true);
            }
            else
            {
                _waitForGroup = movementGroup.IsInFrontOfGroupFighters(this, !isWaitingForGroup);
            }
            nextWaitCheck = isWaitingForGroup ? 3f : 1.5f;
        }
    }

    /// <summary>
    /// Write-only; it is read back only through isWaitingForGroup.
    /// </summary>
    internal bool waitForConvoy
    {
        set
        {
            _waitForConvoy = value;
        }
    }

    internal bool isWaitingForGroup
    {
        get
        {
            return _waitForGroup || _waitForConvoy;
        }
    }

    /// <summary>
    /// This clears the group flag and zeroes the timer so the next UpdateSelfPreservation
    /// re-evaluates at once. The convoy flag is left as it is.
    /// </summary>
    internal void ResetWaitingForGroup()
    {
        _waitForGroup = false;
        nextWaitCheck = 0f;
    }

    internal bool IsWaitingForSupport
    {
        get
        {
            // True only while an incoming support unit exists, is operational, targets this unit
            // and has support in progress.
            return state.incomingSkirmishSupportUnit != null && this.state.incomingSkirmishSupportUnit.IsOperational && this.state.incomingSkirmishSupportUnit.Target == this &&
                this.state.incomingSkirmishSupportUnit.IsSupportInProgress;
        }
    }

    internal bool IsWaitingForTowingUnit
    {
        get
        {
            // True while an incoming towing unit exists, is not dead or destroyed, and can move.
            return this.state.incomingTowingUnit != null && !this.state.incomingTowingUnit.IsDeadOrDestroyed &&
                this.state.incomingTowingUnit.CanMove();
        }
    }

    internal bool IsBuyingPossible(PlayerId playerId)
    {
        // A player can buy again only once their own per-player cooldown has counted down to zero.
        return this.state.factoryCooldownCurrentTimeByPlayer[(int)playerId] <= 0f;
    }

    private void PrepareItemToBuy(PlayerId playerId, int index)
    {
        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(playerId);
        // The index is into the cached factory list of the player's general, and the bool result
        // of the overload is discarded.
        List<MultiplayerPrototype.FactoryItem> cachedFactory = MultiplayerPrototype.instance.generals[player.safeGeneralIndex].GetCachedFactory();
        this.PrepareItemToBuy(player, cachedFactory[index]);
    }

    /// <summary>
    /// The checks run in order, and prestige is taken as soon as an item is prepared, so every
    /// queued item is already paid for. RemoveItemFromBuying and CancelBuying refund it. A train
    /// factory holds at most maxUnitsByTrain items and a boat factory holds one.
    /// </summary>
    internal bool PrepareItemToBuy(Player player, MultiplayerPrototype.FactoryItem factoryItem)
    {
        List<MultiplayerPrototype.FactoryItem> items = this.state.preparedOrderByPlayer[(int)player.ident].items;

        if (factoryItem.price > player.PrestigeAvailable)
        {
            return false;
        }
        if (this.prototype.factoryType == FactoryType.CTFArmor && items.Count >= MultiplayerPrototype.instance.maxUnitsByTrain)
        {
            return false;
        }
        if (this.prototype.factoryType == FactoryType.CTFArmorBoat && items.Count > 0)
        {
            return false;
        }
        if (factoryItem.prototype == null)
        {
            return false;
        }
        // The unit limit counts the units already prepared plus this item's base crew and extra
        // crew prototypes.
        int preparedItemsUnitCount = GameLogic.GetPreparedItemsUnitCount(this.state, player.ident);

        if (!MonoBehaviourSingleton<GameLogic>.instance.ServerCheckAgainstUnitLimit(player.ident, preparedItemsUnitCount + factoryItem.prototype.crewNumber + factoryItem.crewPrototypes.Length))
        {
            return false;
        }

        // Computer players in a multiplayer game are checked against PrestigeAvailable. Everyone
        // else is checked against raw prestige.
        if (Multiplayer.instance.IsMultiplayerGame && player.control == Player.ControlType.Computer)
        {
            if (player.PrestigeAvailable < factoryItem.price)
            {
                return false;
            }
        }
        else
        {
            if (player.prestige < factoryItem.price)
            {
                return false;
            }
        }

        player.prestige -= factoryItem.price;
        items.Add(factoryItem);
        return true;
    }

    private void RemoveItemFromBuying(PlayerId playerId, int index)
    {
        if (state.preparedOrderByPlayer[(int)playerId] == null)
        {
            return;
        }
        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(playerId);
        List<MultiplayerPrototype.FactoryItem> factoryItemQueue = state.preparedOrderByPlayer[(int)playerId].items;

        // Indices at or beyond the queue length are ignored. A valid index refunds that item's
        // price and removes it.
        if (index < factoryItemQueue.Count)
        {
            player.prestige += factoryItemQueue[index].price;
            this.state.preparedOrderByPlayer[(int) playerId].items.RemoveAt(index);
        }
    }

    /// <summary>
    /// The order is marked processed and remembers the group its units should join. If
    /// TryToBuyOrder refuses it, CancelBuying refunds every item.
    /// </summary>
    internal void ConfirmBuying(PlayerId playerId, UnitGroup groupToAddAfterUnload = null) 
    {
        if (this.state.preparedOrderByPlayer[(int)playerId] == null)
        {
            return;
        }
        this.state.preparedOrderByPlayer[(int)playerId].isProcessed = true;
        this.state.preparedOrderByPlayer[(int)playerId].groupToAddAfterUnload = groupToAddAfterUnload;

        if (!this.TryToBuyOrder(this.state.preparedOrderByPlayer[(int)playerId]))
        {
            this.CancelBuying(playerId);
        }
    }

    private void CancelBuying(PlayerId playerId)
    {
        if (this.state.preparedOrderByPlayer[(int)playerId] == null)
        {
            return;
        }
        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(playerId);
        List<MultiplayerPrototype.FactoryItem> items = this.state.preparedOrderByPlayer[(int)playerId].items;
        // Every prepared item is refunded, then the list is emptied and the order is marked
        // unprocessed.
        foreach (MultiplayerPrototype.FactoryItem factoryItem in items)
        {
            player.prestige += factoryItem.price;
        }
        items.Clear();
        this.state.preparedOrderByPlayer[(int)playerId].isProcessed = false;
    }

    internal bool TryToBuyOrder(BuyingOrder buyingOrder)
    {
        // Buying needs a fully captured factory (captureState of at least 1) and a buyer allied
        // with the factory's owner.
        if (this.state.captureState < 1f)
        {
            return false;
        }
        if (!MonoBehaviourSingleton<GameLogic>.instance.IsAlly(this.state.player, buyingOrder.playerId))
        {
            return false;
        }
        float trainCooldownTime = MultiplayerPrototype.instance.trainCooldownTime;
        // While the factory is busy, the order is queued. The buyer's cooldown grows by one train
        // cooldown per already-queued order plus the factory's remaining cooldown; two queued
        // orders, trainCooldownTime 10 and 4 left on the factory add 24. Full time is set to
        // match.
        if (this.factoryCooldownCurrentTime > 0f || this.state.factoryCooldownCurrentTimeByPlayer[(int)buyingOrder.playerId] > 0f ||
            this.buyingPlayers.Count > 0)
        {
            this.state.factoryCooldownCurrentTimeByPlayer[(int)buyingOrder.playerId] +=
                (float)this.buyingOrders.Count * trainCooldownTime + this.factoryCooldownCurrentTime;
            this.state.factoryCooldownFullTimeByPlayer[(int)buyingOrder.playerId] =
                this.state.factoryCooldownCurrentTimeByPlayer[(int)buyingOrder.playerId];
            this.buyingOrders.Add(buyingOrder);
            return true;
        }
        // When idle, the order is bought and delivered at once, and the buyer's cooldown starts at
        // one train cooldown.
        this.state.factoryCooldownCurrentTimeByPlayer[(int)buyingOrder.playerId] = trainCooldownTime;
        this.state.factoryCooldownFullTimeByPlayer[(int)buyingOrder.playerId] = trainCooldownTime;
        DeliveredUnitInfo deliveredUnitInfo = this.BuyOrder(buyingOrder);
        if (deliveredUnitInfo != null)
        {
            DeliveryInfo deliveryInfo = new DeliveryInfo();
            deliveryInfo.playerId = buyingOrder.playerId;
            deliveryInfo.deliveries.Add(deliveredUnitInfo);
            this.DeliverOrder(deliveryInfo);
        }
        return true;
    }

    /// <summary>
    /// Every item must pass the unit limit, and the item count must fit the remaining slots. From
    /// UpdateFactory, deliveryTeam is the team of orders already batched (COUNT before any), so
    /// orders from a second team are refused.
    /// </summary>
    private bool CheckBuyOrder(BuyingOrder buyingOrder, TeamId orderTeam, TeamId deliveryTeam, int remainingSlots)
    {
        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(buyingOrder.playerId);
        if (player == null)
        {
            return false;
        }

        foreach (MultiplayerPrototype.FactoryItem factoryItem in buyingOrder.items)
        {
            UnitPrototype prototype = factoryItem.prototype;
            if (!MonoBehaviourSingleton<GameLogic>.instance.ServerCheckAgainstUnitLimit(buyingOrder.playerId,
                prototype.crewNumber + factoryItem.crewPrototypes.Length))
            {
                return false;
            }
        }
        return buyingOrder.items.Count <= remainingSlots && (deliveryTeam == TeamId.COUNT || orderTeam == deliveryTeam);
    }

    /// <summary>
    /// Units are created at the factory's position, counted against the buyer's Personnel limit,
    /// and given their extra crew. Returns null when nothing was created. The order's items are
    /// cleared and isProcessed is reset either way.
    /// </summary>
    private DeliveredUnitInfo BuyOrder(BuyingOrder buyingOrder)
    {
        Vector3 serverPosition = this.ServerPosition;
        List<ServerUnit> boughtUnits = new List<ServerUnit>();
        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(buyingOrder.playerId);
        if (player != null)
        {
            foreach (MultiplayerPrototype.FactoryItem factoryItem in buyingOrder.items)
            {
                UnitPrototype prototype = factoryItem.prototype;
                // The limit is checked again for each item at creation time. Reaching it stops the
                // remaining items, and prestige already taken for them is returned here.
                if (!MonoBehaviourSingleton<GameLogic>.instance.ServerCheckAgainstUnitLimit(buyingOrder.playerId, prototype.crewNumber + factoryItem.crewPrototypes.Length))
                {
                    // Skip starts at the item that failed, so with three items and the limit
                    // reached on the second, the second and third prices are refunded.
                    player.prestige += buyingOrder.items.Skip(boughtUnits.Count).Sum((MultiplayerPrototype.FactoryItem f) => f.price);
                    break;
                }
                ServerUnit serverUnit = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(prototype, serverPosition, this.ServerRotation, buyingOrder.playerId);
                player.RegisterUnits(UnitLimitType.Personnel, prototype.crewNumber + factoryItem.crewPrototypes.Length);
                for (int i = 0; i < factoryItem.crewPrototypes.Length; i++)
                {
                    // Extra crew are created for the buyer and are loaded into the vehicle right
                    // away.
                    ServerUnit crewUnit = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(factoryItem.crewPrototypes[i], serverUnit.ServerPosition, serverUnit.ServerRotation, buyingOrder.playerId);
                    serverUnit.crewManager.AddUnit(crewUnit);
                    serverUnit.AddEvent(new OnLoadUnit(crewUnit));
                    MonoBehaviourSingleton<SkillSystem>.instance.UnitCreated(crewUnit);
                }
                boughtUnits.Add(serverUnit);
            }
        }
        DeliveredUnitInfo deliveredUnitInfo = null;
        if (boughtUnits.Count > 0)
        {
            deliveredUnitInfo = new DeliveredUnitInfo(boughtUnits)
            {
                groupToAddAfterUnload = buyingOrder.groupToAddAfterUnload,
                OrderTime = GameLogic.serverTime,
                Price = buyingOrder.items.Sum((MultiplayerPrototype.FactoryItem i) => i.price)
            };
        }
        buyingOrder.items.Clear();
        buyingOrder.isProcessed = false;
        return deliveredUnitInfo;
    }

    /// <summary>
    /// The transport's routes are named from the factory name, a route string and the postfix from
    /// GetNextSplineNamePostfix. Train factories use in and out routes, while boat factories add a
    /// turn route. Other factory types call no transport and set a zero cooldown.
    /// </summary>
    private void DeliverOrder(DeliveryInfo delivery)
    {
        float cooldownTime = 0f;
        Vector3 spawnPoint = this.ServerPosition;
        string nextSplineNamePostfix = GetNextSplineNamePostfix();
        string inRouteName = name + routeInString + nextSplineNamePostfix;
        SplineData path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(inRouteName);
        if (path != null && path.spine.Count > 0)
        {
            spawnPoint = path.spine[0].point;
        }
        List<ServerUnit> deliveredUnits = new List<ServerUnit>();
        foreach (DeliveredUnitInfo deliveredUnitInfo in delivery.deliveries)
        {
            deliveredUnits.AddRange(deliveredUnitInfo.units);
        }
        ServerUnit serverUnit = null;
        if (this.prototype.factoryType == FactoryType.CTFArmor)
        {
            serverUnit =
                MonoBehaviourSingleton<Mission>.instance.CallTrain(MultiplayerPrototype.instance.trainSetup, inRouteName, name + routeOutString + nextSplineNamePostfix,
                    delivery.playerId, deliveredUnits, Player.DeliveryFlags.DestroyOnDone | Player.DeliveryFlags.TeamShare, null,
                    new UnitCommand.UnitCommandDelegate(this.OnBoughtUnitArrived));
            // Factory cooldown is only set in multiplayer. Otherwise cooldownTime stays 0 and the
            // next queued order can go on the next update.
            if (Multiplayer.instance.IsMultiplayerGame)
            {
                cooldownTime = MultiplayerPrototype.instance.trainCooldownTime;
            }
        }
        else if (this.prototype.factoryType == FactoryType.CTFArmorBoat)
        {
            serverUnit = MonoBehaviourSingleton<Mission>.instance.CallLandingCraft(MultiplayerPrototype.instance.heavyLandingCraft, inRouteName,
                name + routeTurnString + nextSplineNamePostfix, name + routeOutString + nextSplineNamePostfix, delivery.playerId, deliveredUnits,
                Player.DeliveryFlags.DestroyOnDone, null, new UnitCommand.UnitCommandDelegate(this.OnBoughtUnitArrived));
            if (Multiplayer.instance.IsMultiplayerGame)
            {
                cooldownTime = MultiplayerPrototype.instance.boatCooldownTime;
            }
        }
        // The factory cooldown is always overwritten here, which is what holds back
        // UpdateFactory's next batch.
        this.factoryCooldownCurrentTime = cooldownTime;
        this.factoryCooldownFullTime = cooldownTime;
        // The transport is the key OnBoughtUnitArrived later uses to find this delivery.
        if (serverUnit != null)
        {
            this.unitDeliveries.Add(serverUnit, delivery);
        }
    }

    /// <summary>
    /// Transports not in unitDeliveries are ignored. Units are added to their target group between
    /// BeginAddUnits and EndAddUnits. A Defender group that is still empty, with no joining units,
    /// is first given a DefensePoint command. The entry is then removed, so a second callback for
    /// the same transport does nothing.
    /// </summary>
    internal void OnBoughtUnitArrived(ServerUnit transportUnit, UnitCommand unitCommand)
    {
        if (!this.unitDeliveries.ContainsKey(transportUnit))
        {
            return;
        }
        DeliveryInfo deliveryInfo = this.unitDeliveries[transportUnit];
        foreach (DeliveredUnitInfo deliveredUnitInfo in deliveryInfo.deliveries)
        {
            if (!(deliveredUnitInfo.groupToAddAfterUnload == null))
            {
                deliveredUnitInfo.groupToAddAfterUnload.BeginAddUnits();
                for (int i = 0; i < deliveredUnitInfo.units.Count; i++)
                {
                    if (deliveredUnitInfo.groupToAddAfterUnload.units.Count == 0 &&
                        deliveredUnitInfo.groupToAddAfterUnload.joiningUnits.Count == 0 &&
                        deliveredUnitInfo.groupToAddAfterUnload.type == UnitGroup.UnitGroupType.Defender)
                    {
                        deliveredUnitInfo.groupToAddAfterUnload.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.DefensePoint), true, false);
                    }
                    deliveredUnitInfo.groupToAddAfterUnload.AddUnit(deliveredUnitInfo.units[i], true);
                }
                deliveredUnitInfo.groupToAddAfterUnload.EndAddUnits();
            }
        }
        this.unitDeliveries.Remove(transportUnit);
    }

    /// <summary>
    /// The index advances while the in and out splines exist for it, plus the turn spline for boat
    /// factories. Otherwise it falls back to _0 without checking. With splines _1 and _2 present,
    /// calls yield _1, _2, _0, _1 and so on.
    /// </summary>
    private string GetNextSplineNamePostfix()
    {
        this.factorySplineIdx++;
        string postfix = "_" + this.factorySplineIdx;
        if (MonoBehaviourSingleton<GameLogic>.instance.splines.ContainsKey(name + routeInString + postfix) &&
            (this.prototype.factoryType != FactoryType.CTFArmorBoat ||
             MonoBehaviourSingleton<GameLogic>.instance.splines.ContainsKey(name + routeTurnString + postfix)) &&
            MonoBehaviourSingleton<GameLogic>.instance.splines.ContainsKey(name + routeOutString + postfix))
        {
            return postfix;
        }
        this.factorySplineIdx = 0;
        return "_" + this.factorySplineIdx;
    }

    /// <summary>
    /// Creates an empty prepared order for each PlayerId from Player1 to Player8. The other factory
    /// methods index into preparedOrderByPlayer and rely on these entries.
    /// </summary>
    private void InitFactory()
    {
        for (PlayerId playerId = PlayerId.Player1; playerId <= PlayerId.Player8; playerId++)
        {
            List<MultiplayerPrototype.FactoryItem> factoryItemQueue = new List<MultiplayerPrototype.FactoryItem>();
            this.state.preparedOrderByPlayer[(int)playerId] = new BuyingOrder(playerId, factoryItemQueue);
        }
    }

    private void UpdateFactory()
    {
        if (prototype.factoryType == FactoryType.None)
        {
            return;
        }
        if (this.factoryCooldownCurrentTime > 0f)
        {
            // The cooldown is clamped to exactly 0, which the equality test below relies on.
            this.factoryCooldownCurrentTime -= 0.05f;
            if (this.factoryCooldownCurrentTime <= 0f)
            {
                this.factoryCooldownCurrentTime = 0f;
            }
        }
        if (this.factoryCooldownCurrentTime == 0f && this.buyingOrders.Count > 0)
        {
            // A train batch holds maxUnitsByTrain units and a boat batch holds one.
            int remainingSlots = this.prototype.factoryType == FactoryType.CTFArmor ? MultiplayerPrototype.instance.maxUnitsByTrain : 1;
            int i = 0;
            TeamId orderTeam = TeamId.COUNT;
            DeliveryInfo deliveryInfo = new DeliveryInfo();
            // Refused orders stay queued and i moves past them. Accepted orders are removed, so i
            // already points at the next one. Slots shrink by the units actually created, and the
            // batch locks to the first accepted team. For example, with 4 slots and queued orders
            // A (team 1, 2 items), B (team 2, 1 item) and C (team 1, 3 items), only A ships: B is
            // the wrong team and C exceeds the 2 slots left.
            while (remainingSlots > 0 && i < this.buyingOrders.Count)
            {
                BuyingOrder buyingOrder = this.buyingOrders[i];
                TeamId playerTeam = MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(buyingOrder.playerId);
                if (!this.CheckBuyOrder(buyingOrder, playerTeam, orderTeam, remainingSlots))
                {
                    i++;
                }
                else
                {
                    DeliveredUnitInfo deliveredUnitInfo = this.BuyOrder(buyingOrder);
                    if (deliveredUnitInfo != null && deliveredUnitInfo.units.Count > 0)
                    {
                        // When several players' orders share a batch, the delivery keeps the id of
                        // the last one accepted.
                        deliveryInfo.playerId = buyingOrder.playerId;
                        deliveryInfo.deliveries.Add(deliveredUnitInfo);
                        remainingSlots -= deliveredUnitInfo.units.Count;
                        orderTeam = playerTeam;
                    }
                    this.buyingOrders.RemoveAt(i);
                }
            }
            if (deliveryInfo.deliveries.Count > 0)
            {
                this.DeliverOrder(deliveryInfo);
            }
        }
        // Each player's cooldown ticks down independently and is clamped at zero.
        for (int j = 0; j < 8; j++)
        {
            if (this.state.factoryCooldownCurrentTimeByPlayer[j] > 0f)
            {
                this.state.factoryCooldownCurrentTimeByPlayer[j] -= 0.05f;
                if (this.state.factoryCooldownCurrentTimeByPlayer[j] <= 0f)
                {
                    this.state.factoryCooldownCurrentTimeByPlayer[j] = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Pays out only when a MultiplayerPrototype exists and the factory is fully captured
    /// (captureState exactly 1). Once the timer runs out, each non-neutral player on this unit's
    /// team gets prestigeAmount, and the timer restarts at prestigeTime.
    /// </summary>
    private void UpdatePrestige()
    {
        if (!MultiplayerPrototype.instance)
        {
            return;
        }
        if (this.state.captureState != 1f)
        {
            return;
        }
        if (this.prestigeTimer > 0f)
        {
            this.prestigeTimer -= 0.05f;
            return;
        }
        this.prestigeTimer = MultiplayerPrototype.instance.captureTheFlag.prestigeTime;
        using (IEnumerator<Player> enumerator = (from p in MonoBehaviourSingleton<GameLogic>.instance.players
            where p.control != Player.ControlType.Neutral && p.team == this.team
            select p).GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                enumerator.Current.AddPrestige(prototype.prestigeAmount);
            }
        }
    }
}
