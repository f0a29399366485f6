/*
 * Decides each frame which cursor the in-game screen shows, and keeps the command buttons in step
 * with their logical state. UpdateCursor works through a fixed priority order: ping and
 * help-request drags, then UI or non-gameplay blockers, then camera drags and screen-edge scroll
 * zones, then the selected command, and last a context cascade over the unit under the pointer.
 * The Can… helpers answer that cascade. They read the target unit from GameInput and the selected
 * client units from GameLogic, and return true as soon as one selected unit qualifies.
 * ApplyNewStates separately copies each CommandButton's stuck, visible and type data onto its
 * toggle and images.
 */
using System;
using System.Linq;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Kite;

/// <summary>
/// In game UI. Contains all the game-screen binding with the logic
/// </summary>
public partial class InGameUI : MetaGameSingleton<InGameUI>
{
	/// <summary>
	/// The current* fields hold the type and prototype last applied to the game object. Together
	/// with activeSelf and isOn, they let the heavier graphic work run only when visibility, stuck
	/// state, type or prototype has changed since the last call.
	/// </summary>
	private void ApplyNewStates()
	{
		foreach( CommandButton button in this.buttons )
		{
			// The stuck state is looked up by the button's type cast to int, so buttonsStucked
			// needs an entry for every type value used by a button.
			button.stuck = this.buttonsStucked[(int)button.type];

			// Apply state into game object
			if( button.visible != button.button.gameObject.activeSelf || button.stuck != button.button.isOn || button.currentType != button.type || button.currentPrototype != button.prototype )
			{
				// Writing isOn, the active flag and the cached type and prototype makes the
				// comparison above false on the next call, unless something changes again.
				button.button.isOn = button.stuck;
				button.button.gameObject.SetActive( button.visible );

				button.currentType = button.type;
				button.currentPrototype = button.prototype;
				
				// Disable button events when disabled
				if(!button.visible)
				{
					// Hiding the button whose tooltip is open also hides the tooltip panel, so no
					// tooltip stays open for a button that is no longer shown.
					if( button.button == this.selectedTooltip )
					{
						this.tooltipPanel.gameObject.SetActive( false );
					}
				}

				// Factory buttons show the extra image and use it as the target graphic, with
				// imageDefault as the checked graphic. Other buttons hide that image, use
				// imageDefault as the target and imagePressed as the checked graphic. The image's
				// enabled flag records which setup is current, so each swap happens only once.
				if( button.image )
				{
					if( IsFactoryButton( button.type ) )
					{
						// The object is deactivated around the graphic swap and activated again
						// afterwards, so the toggle picks up its new graphics when it is enabled.
						if( !button.image.enabled )
						{
							// description from http://answers.unity3d.com/questions/422365/my-toggle-button-doesnt-change-color-if-it-is-sele.html
							button.button.gameObject.SetActive( false );
							
							button.image.enabled = true;

							button.button.targetGraphic = button.image;
							button.button.graphic = button.imageDefault;

							button.button.gameObject.SetActive( true );
						}
					}
					else
					{
						if( button.image.enabled )
						{
							// description from http://answers.unity3d.com/questions/422365/my-toggle-button-doesnt-change-color-if-it-is-sele.html
							button.button.gameObject.SetActive( false );
							
							button.image.enabled = false;

							button.button.targetGraphic = button.imageDefault;
							button.button.graphic = button.imagePressed;

							button.button.gameObject.SetActive( true );
						}
					}
				}
			}

			// The flash runs outside the change check, so it animates only while this method is
			// called every frame. alpha = (sin(t·π/0.5)+1)·0.5 gives a one-second cycle between 0
			// and 1; at t=0.25 alpha is 1, at t=0.75 it is 0. Unscaled time keeps the flash moving
			// while game time is slowed or paused.
			if( button.visible && button.flash )
			{
				float flashRate = 0.5f; 
				float alpha = ( Mathf.Sin( Time.unscaledTime * Mathf.PI / flashRate ) + 1f ) * 0.5f; 

				// Only the alpha of the toggle's image colour is replaced; the RGB tint is kept.
				Image image = button.button.image;
				Color color = image.color;
				color.a = alpha;
				image.color = color;
			}
		}
	}

    /// <summary>
    /// Places a confirmation decal at the given position, with cutsceneBarsAnimDuration passed as
    /// its lifetime argument, then starts shrinking it to zero size with a 0.5 duration.
    /// </summary>
    internal void CreateConfirmation( Vector3 pos )
    {
        Decal2 decal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal( this.confirmationMaterial, (Vec2)pos, 0.0f, InGameUI.cutsceneBarsAnimDuration, false, 5.0f, /* attachToSurface */ true, /* useTransparencyOverDraw */ true, /* keep dist field updated */ true );

        decal.ScaleTo( Vector2.zero, 0.5f );
    }

	/// <summary>
	/// The target must be infantry and either suffering or below full hp (hp &lt; 1.0). A live
	/// selected unit with a MedicineHealManager gunner then qualifies in both cases. A Medkit
	/// gunner qualifies only when the target is suffering. Example: the target is at hp 0.6 and not
	/// suffering, and the selection has only Medkit units, so the result is false.
	/// </summary>
	private Boolean CanTargetUnitBeHealedOrMedicineHealed()
	{		
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;

		if ( !targetUnit.prototype.IsInfantry() )
			return false;

		// isUnSuffering is true when the target is suffering.
		Boolean isUnSuffering = targetUnit.state.isSuffering;
		Boolean isDecreasedHP = targetUnit.state.hp < 1.0f;

		if ( !targetUnit || (!isUnSuffering && !isDecreasedHP) )
			return false;

		foreach( Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits )
		{
			if( !selectedUnit || selectedUnit.state.isDead )
				continue;

			if( isDecreasedHP && selectedUnit.HasGunner( GunnerType.MedicineHealManager ) )
                return true;

			if( (isUnSuffering && selectedUnit.HasGunner( GunnerType.Medkit )) || selectedUnit.HasGunner( GunnerType.MedicineHealManager ) )
				return true;
		}

		return false;
	}

	/// <summary>
	/// True when a target that needs repair is under the cursor and any live selected unit carries
	/// a Repairkit or RepairManager gunner.
	/// </summary>
	private Boolean CanTargetUnitRepaired()
	{
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;

		if( !targetUnit || !targetUnit.NeedRepair() )
			return false;

		foreach( Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits )
		{
			if( !selectedUnit || selectedUnit.state.isDead )
				continue;

			if( selectedUnit.HasGunner( GunnerType.Repairkit ) || selectedUnit.HasGunner( GunnerType.RepairManager ) )
				return true;
		}

		return false;
	}

	/// <summary>
	/// Alignment None means no unit is under the cursor, so the resupply cursor is allowed on open
	/// ground. Own targets pass in either direction: the selection can supply the target, or the
	/// target can supply the selection. Allied targets pass only when the selection supplies them.
	/// Enemy targets never pass.
	/// </summary>
	private Boolean CanResupply(Unit.UnitAlignment targetAlign)
	{
		if( Unit.UnitAlignment.None == targetAlign )
			return true;

		if( Unit.UnitAlignment.Own == targetAlign && ( CanTargetUnitBeResupplied() || CanTargetUnitResupply() ) )
			return true;

		if( Unit.UnitAlignment.Allied == targetAlign && CanTargetUnitBeResupplied() )
			return true;

		return false;
	}

	/// <summary>
	/// The target must still need ammo (required supply &gt; 0). A selected supplier that is an
	/// infantry supply depot is skipped for non-infantry targets. Example: a tank target with only
	/// an infantry depot selected gives false.
	/// </summary>
	private Boolean CanTargetUnitBeResupplied()
	{
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;

		if( targetUnit.GetRequiredAmmoSupply() <= 0 )
			return false;

		foreach( Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits )
		{
			if( !selectedUnit || selectedUnit.state.isDead )
				continue;

			if( selectedUnit.HasGunner( GunnerType.AmmoSupplyManager ) )
			{
				if( UnitType.Infantry != targetUnit.prototype.type && selectedUnit.IsInfantrySupplyDepot() )
					continue;

				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The reverse direction: the target must carry an AmmoSupplyManager gunner, and some live,
	/// non-abandoned selected unit must need ammo. Non-infantry selected units are skipped when the
	/// target is an infantry supply depot.
	/// </summary>
	private Boolean CanTargetUnitResupply()
	{
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;

		if( ! targetUnit.HasGunner( GunnerType.AmmoSupplyManager ) )
			return false;

		foreach( Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits )
		{
			if( !selectedUnit || selectedUnit.state.isDead || selectedUnit.IsAbandoned() )
				continue;

			if( UnitType.Infantry != selectedUnit.prototype.type && targetUnit.IsInfantrySupplyDepot() )
				continue;

			if( selectedUnit.GetRequiredAmmoSupply() > 0 )
				return true;	
		}

		return false;
	}

	private Boolean CanFuelResupply(Unit.UnitAlignment targetAlign)
	{
		if( Unit.UnitAlignment.None == targetAlign )
			return true;

		if( Unit.UnitAlignment.Own == targetAlign && ( CanTargetUnitBeFuelResupplied() || CanTargetUnitFuelResupply() ) ) 
			return true;

		if( Unit.UnitAlignment.Allied == targetAlign && CanTargetUnitBeFuelResupplied() ) 
			return true; 

		return false;
	}

	/// <summary>
	/// The fuel version of the ammo check. It has no depot rule, and it skips the target itself if
	/// it is selected, so a unit never counts as refuelling itself.
	/// </summary>
	private Boolean CanTargetUnitBeFuelResupplied()
	{
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;

		if( targetUnit.GetRequiredFuelSupply() <= 0 )
			return false;

		foreach( Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits )
		{
			if( selectedUnit == targetUnit )
				continue;

			if( !selectedUnit || selectedUnit.state.isDead )
				continue;

			if( selectedUnit.HasGunner( GunnerType.FuelSupplyManager ) )
				return true;
		}

		return false;
	}

	/// <summary>
	/// True when the target carries a FuelSupplyManager gunner and another live selected unit still
	/// needs fuel.
	/// </summary>
	private Boolean CanTargetUnitFuelResupply()
	{
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;

		if( ! targetUnit.HasGunner( GunnerType.FuelSupplyManager ) )
			return false;

		foreach( Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits )
		{
			if( selectedUnit == targetUnit )
				continue;

			if( !selectedUnit || selectedUnit.state.isDead )
				continue;

			if( selectedUnit.GetRequiredFuelSupply() > 0 )
				return true;
		}

		return false;
	}

	/// <summary>
	/// The prototype's extra passenger seats count only when the owning player has the
	/// TravelOnVehicles skill for this unit's subtype; otherwise the result is 0.
	/// </summary>
	private int GetExtraPassengerNumber(Unit unit)
	{
		if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.TravelOnVehicles, unit.prototype.subtype)) {
			return unit.prototype.extraPassengerNumber;
		}
		return 0;
	}

	/// <summary>
	/// The SupportGunner skill adds one operator seat. A deployed heavy gun whose crew number is 0
	/// gets none.
	/// </summary>
	private int GetExtraOperatorNumber(Unit unit)
	{
		if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && unit.GetCrewNumber() == 0) {
			return 0;
		}
        return MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SupportGunner) ? 1 : 0;
    }

	/// <summary>
	/// Capacity = crew + passengers + skill passengers + skill operator. Example: 2 + 4 + 2 + 1 =
	/// 9, so storing is refused once storedCrewMember reaches 9.
	/// </summary>
	internal Boolean CanStoreUnit(Unit unit)
	{
		if( unit.state.storedCrewMember >= unit.GetCrewNumber() + unit.prototype.passengerNumber + this.GetExtraPassengerNumber(unit) + this.GetExtraOperatorNumber(unit) ) // Max capacity of storage reached
			return false;

		if ( !unit.state.canStoreUnits )
			return false;

		return true;
	}

    /// <summary>
    /// Checks one candidate against one container. Infantry go through the crew and seat rules
    /// below. Any other unit type is passed to the server unit's cargo manager.
    /// </summary>
    internal static Boolean CanStoreThisUnit(Unit unit, Unit crewMember)
    {
		if (crewMember.prototype.type == UnitType.Infantry)
		{
			if ( !unit.state.canStoreUnits )
				return false;

			// A deployed heavy gun needs crew number + 1 with the SupportGunner skill, otherwise
			// just its crew number. It refuses once the stored count equals that number, or when
			// the infantry already carries a heavy gun.
			if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun)
			{
				int requiredCrew = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.SupportGunner) ?
					unit.GetCrewNumber() + 1 : unit.GetCrewNumber();

				if (unit.state.storedCrewMember == requiredCrew || crewMember.prototype.type != UnitType.Infantry ||
					crewMember.state.resources.heavyGun != HeavyGunType.None)
				{
					return false; // Deployable heavy gun needs exactly 1 empty infantry gunner
				}
			}


			// For the local player's own units with any crew or passenger seats, storage is
			// accepted here. This skips the server crew manager, ownership and crew-type checks
			// that follow.
			Unit.UnitAlignment align = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
			if ((align == Unit.UnitAlignment.Own) && (unit.GetCrewNumber() + unit.prototype.passengerNumber > 0))
				return true;

			// Mixed ownership is refused. A container already holding units refuses a different
			// player's infantry, and so does one towed by another player's master unit.
			if (!unit.serverUnit.crewManager.CanStoreUnit(true))
				return false;

            if (unit.state.storedCrewMember > 0 && (unit.state.player != crewMember.state.player))
                return false;

            if (unit.IsBeingTowedOrRescueTowed() && unit.HasMasterUnit() && (unit.state.masterUnit.state.player != crewMember.state.player))
                return false;
            
			// When the prototype names a crew type, only its UnitType is compared with the
			// candidate's, not the exact prototype.
			if (unit.prototype.crewType != null)
			{
				UnitPrototype requiredCrewPrototype = unit.prototype.crewType;
				if (crewMember.prototype.type != requiredCrewPrototype.type)
				{
					return false; // Currently only crew infantry allowed, further differentiation with following conditions
				}
			}
		}
		else
		{
			if(!unit.serverUnit.cargoManager.CanStoreThisUnit(crewMember.serverUnit, false))
			{
				return false;
			}
		}

		return true;
    }

    /// <summary>
    /// Digging needs all of the following: Field terrain at the cursor, no listed block flag within
    /// the foxhole's unitSize, no deployable unit blocking that spot, and either no unit under the
    /// cursor or an infantry one.
    /// </summary>
    internal Boolean CanDig()
	{
		Vec2 curTerrainPos = (Vec2)MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;

		float unitSize = DamageSystemPrototype.instance.deployableFoxholePrototype.unitSize;

		bool isFieldTerrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetTerrainType(curTerrainPos) == SurfaceTypes.TerrainType.Field;
				

		bool isLineOfTranspBlockMapFree = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree( curTerrainPos, unitSize, 
																																									BlockMap.EBlockFlag.RestrictInfantry
																																									| BlockMap.EBlockFlag.RestrictLightVehicle
																																									| BlockMap.EBlockFlag.RestrictHeavyVehicle
																																									| BlockMap.EBlockFlag.DeepWater
																																									| BlockMap.EBlockFlag.MapEdge
																																									| BlockMap.EBlockFlag.Ice );
		bool isDeployableUnitMapFree = MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.IsBlockFree( null, /* blockingUnitAbove */
																															curTerrainPos, 
																															unitSize );


		return ( isDeployableUnitMapFree && isLineOfTranspBlockMapFree && isFieldTerrain
				&& ( ( null == MonoBehaviourSingleton<GameInput>.instance.targetUnit ) || ( UnitType.Infantry == MonoBehaviourSingleton<GameInput>.instance.targetUnit.GetUnitType() ) ) );
	}
	
	/// <summary>
	/// block is set when the target is a watercraft or critically damaged. It stays set even when
	/// DenyBlock makes the method return false at once. Without DenyBlock the search continues, and
	/// the caller decides what block means. With no target, the result is true unless DenyEmpty is
	/// given. For example, the LoadUnit command allows loading on open ground.
	/// </summary>
	internal static Boolean CanTargetUnitStoreAnySelectedUnit(InGameUI.StorageOptions options, out Boolean block)
	{
        block = false;
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;

        if (!targetUnit)
		{
			return !Utils.HasFlag<StorageOptions>( options, StorageOptions.DenyEmpty );
		}

		if ( targetUnit.isDead )
			return false;

		if ( targetUnit.IsWatercraft() )
        {
            block = true;

            if (Utils.HasFlag<StorageOptions>(options, StorageOptions.DenyBlock))
            {
                return false;
            }
        }

        if ( targetUnit.state.isCriticalDamaged )
        {
            block = true;

            if (Utils.HasFlag<StorageOptions>(options, StorageOptions.DenyBlock))
            {
                return false;
            }
        }

		// One selected unit that the target can store is enough.
		foreach( Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits )
		{
			if( !selectedUnit )
				continue;

			if (CanStoreThisUnit(targetUnit, selectedUnit))
			{                
				return true;
			}
		}

		return false;
	}


	/// <summary>
	/// With no target, towing stays allowed. Otherwise it is allowed when the check below finds no
	/// target or finds a pairing that can tow right now. A pairing that only has potential gives
	/// Block.
	/// </summary>
	private Boolean CanTargetUnitTowAnySelectedUnit(Unit targetUnit)
	{
		if( null == targetUnit )
			return true;

        InGameUI.CursorState cursorState = InGameUI.CursorState.Default;
        TowingCursorResult result = GetCursorTypeByRescueTowPotential(out cursorState);
        return result == TowingCursorResult.NoTarget || cursorState == InGameUI.CursorState.Tow;
	}

    /// <summary>
    /// Two passes. First, each selected unit that is not highlighted and can tow or rescue-tow is
    /// tried as the tower, with the target as the towed unit. The first pairing possible right now
    /// sets Tow and stops. A pairing with only potential sets Block and the search goes on. Only
    /// when no pairing had potential are the roles swapped, with the target as the tower. The
    /// result is Towing if any potential was found, Default if none, and NoTarget when the target
    /// is missing or dead.
    /// </summary>
    private TowingCursorResult GetCursorTypeByRescueTowPotential(out InGameUI.CursorState state)
    {
        state = CursorState.Default;

        Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
		if (!targetUnit || targetUnit.isDead)
        {
            state = CursorState.Default;
            return TowingCursorResult.NoTarget;
        }

		Boolean anyPotential = false;

		foreach( Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits
            .Where(cu => !cu.isHighlighted && (cu.CanRescueTow() || cu.CanTow())))
		{
            if (Unit.CheckTowingOrRescueTowingPotential(selectedUnit, targetUnit))
            {
                anyPotential = true;

                if (Unit.CheckTowingOrRescueTowing(selectedUnit, targetUnit))
                {
                    state = CursorState.Tow;
                    break;
                }
                else
                {
                    state = CursorState.Block;
                }
            }            
		}

        if (!anyPotential)
        {
            if (targetUnit.CanRescueTow() || targetUnit.CanTow())
            {
                foreach (Unit selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits
                    .Where(cu => !cu.isHighlighted))
                {
                    if (!selectedUnit)
                        continue;

                    if (Unit.CheckTowingOrRescueTowingPotential(targetUnit, selectedUnit))
                    {
                        anyPotential = true;

                        if (Unit.CheckTowingOrRescueTowing(targetUnit, selectedUnit))
                        {
                            state = CursorState.Tow;
                            break;
                        }
                        else
                        {
                            state = CursorState.Block;
                        }
                    }
                }
            }
        }

        return anyPotential ? TowingCursorResult.Towing : TowingCursorResult.Default;
    }
	

	/// <summary>
	/// The first matching branch wins. Ping drags come first. Then UI hits, other menus and
	/// cutscenes force Default. Then camera drags and edge scrolling. After that, an active
	/// command, and last the context cascade over the unit under the pointer.
	/// </summary>
	private void UpdateCursor()
	{
		if( MonoBehaviourSingleton<GameInput>.instance.IsDragModePing() )
		{
            if( MonoBehaviourSingleton<GameInput>.instance.IsDragModeHelpRequest())
            {
                // When the help-request surface check reports a hit, no cursor is set in this
                // branch.
                if (!CheckTeamRequestRestrictingSurfaceHit())
                {
                    Vector3 position;
                    // The request position is the camera position in minimap mode. If the pointer
                    // is over the minimap it is the minimap point, otherwise the terrain point.
                    // The AI's chosen team request action then picks the cursor.
                    if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
                    {
                        position = MonoBehaviourSingleton<CameraControl>.instance.position;
                    }
                    else if (CheckMinimapHit())
                    {
                        position = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
                    }
                    else
                    {
                        position = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
                    }

                    SkirmishAI.CapturableInfo target = null;
                    switch (MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.SkirmishAI.GetTeamRequestDestinationByPosition(position, out target))
                    {
                        case TeamRequestAction.None: SetCursor(CursorState.Attack); break;
                        case TeamRequestAction.DefendLocation: SetCursor(CursorState.DefendCoopAction); break;
                        case TeamRequestAction.AttackAtLocation: SetCursor(CursorState.AttackCoopAction); break;
                        case TeamRequestAction.CaptureLocation: SetCursor(CursorState.CaptureCoopAction); break;
                    }
                }
            }
            else
            {                
                SetCursor( CursorState.Attack );
            }
		}
		else if( CheckUIHit() || CheckHit(this.minimapPanel) || MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.GamePlay
                 || MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive || MonoBehaviourSingleton<LoadingUI>.instance || MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive
                 || MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode )
		{
			SetCursor( CursorState.Default );
		}
		else
		{
			// Edge scroll zones are a 5-pixel band. Unity screen y starts at the bottom, so y < 5
			// means Down. Corners are tested before single sides, so (2, 2) gives
			// ScreenSideDownLeft rather than ScreenSideLeft.
			Vector3 inputPos = MonoBehaviourSingleton<GameInput>.instance.GetInputPosition();

			if ( MonoBehaviourSingleton<GameInput>.instance.isDraggingPosition )
			{
				SetCursor( CursorState.CameraPan );
			}
			else if ( MonoBehaviourSingleton<GameInput>.instance.isDraggingRotation )
			{
				SetCursor( CursorState.CameraRotate );
			}

			else if( inputPos.x < 5 && inputPos.y < 5 )
			{
				SetCursor( CursorState.ScreenSideDownLeft );
			}
			else if( inputPos.x < 5 && inputPos.y >= Screen.height - 5 )
			{
				SetCursor( CursorState.ScreenSideUpLeft );
			}
			else if( inputPos.x >= Screen.width - 5 && inputPos.y < 5 )
			{
				SetCursor( CursorState.ScreenSideDownRight );
			}
			else if( inputPos.x >= Screen.width - 5 && inputPos.y >= Screen.height - 5 )
			{
				SetCursor( CursorState.ScreenSideUpRight );
			}
			else if( inputPos.x < 5 )
			{
				SetCursor( CursorState.ScreenSideLeft );
			}
			else if( inputPos.x >= Screen.width - 5 )
			{
				SetCursor( CursorState.ScreenSideRight );
			}
			else if( inputPos.y < 5 )
			{
				SetCursor( CursorState.ScreenSideDown );
			}
			else if( inputPos.y >= Screen.height - 5 )
			{
				SetCursor( CursorState.ScreenSideUp );
			}
            else
            {
                // Air calls and deploys show Block at the map edge. Call commands are also blocked
                // inside caves. The return skips the rest of the method, including the controller
                // pulse update.
                if( MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Command
                    || MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurn
                    || MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurnWithDir
                    || MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandTurn
                    || MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandMoveTurn )
                {
                    switch( MonoBehaviourSingleton<GameInput>.instance.selectedCommand )
                    {
                        case UnitCommandType.CallFighter:
                        case UnitCommandType.CallTacBomber:
                        case UnitCommandType.CallRecon:
                        case UnitCommandType.CallHeavyBomber:
                        case UnitCommandType.CallParatroopers:
                        case UnitCommandType.CallArtilleryStrike:
					        SetCursor( ( MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit || MonoBehaviourSingleton<GameInput>.instance.insideCaveHit || MonoBehaviourSingleton<GameInput>.instance.mapEdgeHitAtStart ) 
                                        ? CursorState.Block : CursorState.AircraftFlight );
                            return;
                        case UnitCommandType.DeployHeavyGun:
                        case UnitCommandType.DeployFighter:
                        case UnitCommandType.DeployTorpedoBomber:
					        SetCursor( ( MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit || MonoBehaviourSingleton<GameInput>.instance.mapEdgeHitAtStart )
                                        ? CursorState.Block : CursorState.AircraftFlight );
                            return;
                        case UnitCommandType.DeployBomber:
					        SetCursor( ( MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit || MonoBehaviourSingleton<GameInput>.instance.mapEdgeHitAtStart )
                                        ? CursorState.Block : CursorState.Attack);
                            return;
                    }
                }

				// The map-edge and restricting-surface check is skipped only for the AttackGround
				// and LaunchTorpedoes commands. needWatercraftLandingGhosts is reset before each
				// check.
				if ( MonoBehaviourSingleton<GameInput>.instance.dragMode != GameInput.DragMode.Command
                    || (MonoBehaviourSingleton<GameInput>.instance.selectedCommand != UnitCommandType.AttackGround
                    && MonoBehaviourSingleton<GameInput>.instance.selectedCommand != UnitCommandType.LaunchTorpedoes ) )
				{
					this.needWatercraftLandingGhosts = false;
					Boolean landingPotential = selectedAmphibianCount > 0 || selectedWatercraftCount > 0;

					// A restriction is shown only when no unit is under the cursor, unless
					// amphibians or watercraft are selected. This keeps a hovered unit from
					// showing a restricted attack cursor. When the check reports a hit, the method
					// returns without changing the cursor here.
					Boolean showRestrictionOnlyWithoutTargetUnitToEscapeShowingRestrictedAttack = !MonoBehaviourSingleton<GameInput>.instance.targetUnit || landingPotential;

					if ( showRestrictionOnlyWithoutTargetUnitToEscapeShowingRestrictedAttack 
							&& MonoBehaviourSingleton<GameInput>.instance.rayCastSuccess 
							&& CheckMapEdgeOrRestrictingSurfaceHit(landingPotential))
					{
						return;
					}
				}

                // When every target unit is already being towed or rescue-towed, Block overrides
                // any command or hover cursor.
                if (MonoBehaviourSingleton<GameLogic>.instance.AreAllTargetUnitsBeingTowedOrRescueTowed())
                {
                    SetCursor(CursorState.Block);
                    return;
                }					

				Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
				Unit.UnitAlignment targetAlign = Unit.UnitAlignment.None;

				if ( MonoBehaviourSingleton<GameInput>.instance.targetUnit )
				{
					targetAlign = targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
				}

				// In Command drag mode, the selected command alone picks the cursor. The context
				// cascade below is used only outside that mode.
				if ( MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Command )
				{                    
                    switch( MonoBehaviourSingleton<GameInput>.instance.selectedCommand )
					{
					case UnitCommandType.AttackMoveToPoint:
                    case UnitCommandType.AttackMoveToPointWithDir:
					case UnitCommandType.AttackUnitWithAPCR:
					case UnitCommandType.AttackUnitWithImprovedHE:
					case UnitCommandType.AttackUnitWithGrenade:
					case UnitCommandType.AttackUnitWithPanzersfaust:
					case UnitCommandType.AttackUnitWithGrenadeAT:
					case UnitCommandType.AttackGround:
					case UnitCommandType.AttackGroundWithGrenade:
					case UnitCommandType.AttackGroundWithPanzerfaust:
					case UnitCommandType.AttackGroundWithGrenadeAT:
                    case UnitCommandType.Demolish:
                    case UnitCommandType.LayTNT:
                    case UnitCommandType.LayMine:
                    case UnitCommandType.DisarmMine:
					case UnitCommandType.AttackUnitWithSatchelCharge:
					case UnitCommandType.AttackGroundWithSatchelCharge:
					case UnitCommandType.UndeployHeavyGun:
                    case UnitCommandType.AttackUnitWithBanzaiCharge:
                    case UnitCommandType.AttackMoveWithBanzaiCharge:

                    case UnitCommandType.AttackUnitWithFirepower2:         
                    case UnitCommandType.AttackGroundWithSmokeGrenade:
                    case UnitCommandType.AttackUnitWithRAM: 	
                        SetCursor( CursorState.Attack );
						break;
                    // If any selected warship is not an aircraft carrier, the cursor becomes
                    // FocusTarget instead of Attack.
                    case UnitCommandType.AttackUnit:
                        Boolean focusOnly = false;
                        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
                        {
                            if (unit.IsWarship() && !Utils.HasFlag<WatercraftType>(unit.prototype.watercraftType, WatercraftType.AircraftCarrier))
                            {
                                focusOnly = true;
                            }
                        }

                        if (focusOnly)
                        {
                            SetCursor(CursorState.FocusTarget);
                        }
                        else
                        {
                            SetCursor(CursorState.Attack);
                        }
                        break;
                    // A diggable spot reuses the AircraftFlight cursor, otherwise Block.
                    case UnitCommandType.DigIn:
						SetCursor( CanDig() ? CursorState.AircraftFlight : CursorState.Block );
						break;
					case UnitCommandType.MoveToPoint:
					case UnitCommandType.BackMoveToPoint:
						SetCursor( CursorState.Move );
						break;
					case UnitCommandType.Heal:
					case UnitCommandType.MedicineHeal:
						SetCursor( CursorState.Heal );
						break;
					case UnitCommandType.Repair:	
						// Repair is shown on open ground, or on a non-enemy target that some
						// selected unit can repair.
						Boolean showRepairCommand = null == targetUnit || ( targetAlign != Unit.UnitAlignment.Enemy && CanTargetUnitRepaired() );
						SetCursor( showRepairCommand ? CursorState.Repair : CursorState.Block );
						break;
                    case UnitCommandType.ReinforceUnit:
                        SetCursor( CanReinforce(targetUnit) ? CursorState.ReinforceUnit : CursorState.Block );
                        break;
                    case UnitCommandType.DeployBridge:
						SetCursor( CursorState.DeployBridge );
						break;
					case UnitCommandType.AmmoResupply:
						SetCursor( CanResupply(targetAlign) ? CursorState.Resupply : CursorState.Block );
						break;
					case UnitCommandType.FuelResupply:
						SetCursor( CanFuelResupply(targetAlign) ? CursorState.FuelResupply : CursorState.Block );
						break;
					case UnitCommandType.TransferSupply:
						// Only supply-subtype targets with fuel or ammo below 1.0 can receive a
						// transfer; open ground is also allowed.
						Boolean showTransferCommand = null == targetUnit || ( Subtype.Supply == targetUnit.prototype.subtype && ( targetUnit.state.resources.supply.fuel < 1.0f || targetUnit.state.resources.supply.ammo < 1.0f ) );
						SetCursor( showTransferCommand ? CursorState.FuelResupply : CursorState.Block );
						break;
					case UnitCommandType.LoadUnit:
                        Boolean block = false;
						if ( CanTargetUnitStoreAnySelectedUnit(InGameUI.StorageOptions.DenyBlock, out block))
						{
							SetCursor( CursorState.Load );
						}
						else
						{
							SetCursor( CursorState.Block );
						}
						break;
					case UnitCommandType.UnloadToPoint:
						SetCursor( CursorState.UnloadToPoint );
						break;
					case UnitCommandType.TurnToDir:
						SetCursor( CursorState.Move );
						break;
                    // This case sets no cursor. One arrow decal, rotated -90 degrees, is created
                    // the first time. Every arrow is then moved to the selected unit's position
                    // each frame.
                    case UnitCommandType.MoveToPointWithDir:     
                        // Create direction marker
                        if(directionArrows.Count == 0)
                        {
                            ghostFormationMode = MovementGroup.FormationMode.None;
                            primaryDirectionArrow = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal( directionArrowMaterial, Vec2.zero, Angle.FromDegrees(-90.0f), 2.5f, false, 120.0f, /* attachToSurface */ false, /* useTransparencyOverDraw */ true, /* keep dist field updated */ true );
                            directionArrows.Add(new DirectionArrow(primaryDirectionArrow));
                        }

                        foreach(DirectionArrow arrow in this.directionArrows)
                        {
                            arrow.marker.position	= (Vec2)this.selectedUnit.transform.position;
                        }
                        break;
                    case UnitCommandType.RequestTow:
                    case UnitCommandType.RequestRescueTow:
                        SetCursor(CanTargetUnitTowAnySelectedUnit(targetUnit) ? CursorState.Tow : CursorState.Block );
                        break;
					default:
						SetCursor( CursorState.Default );
						break;
					}
				}
				else
				{
					// Order decides the result; the first true test wins. Example: an own damaged
					// infantry unit that could also be loaded shows Heal, not Load.
					if ( targetUnit )
                    {
                        // block receives Tow or Block from the rescue-tow check and is used as the
                        // cursor when towing potential exists.
                        CursorState block = CursorState.Default;
                        Boolean storeBlock = false;
						if ( targetAlign == Unit.UnitAlignment.Enemy ) 
						{
                            Boolean focusOnly = false;
                            foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
                            {
                                if (unit.IsWarship() && !Utils.HasFlag<WatercraftType>(unit.prototype.watercraftType, WatercraftType.AircraftCarrier))
                                {
                                    focusOnly = true;
                                }
                            }

                            if (targetUnit.IsWarship() && focusOnly)
                            {                                
                                SetCursor( CursorState.FocusTarget );
                            }
                            else
                            {
                                SetCursor( CursorState.Enemy );
                            }
						}
                        else if ((targetAlign == Unit.UnitAlignment.Own || targetAlign == Unit.UnitAlignment.Allied) && CanTargetUnitBeHealedOrMedicineHealed())
						{
							SetCursor( CursorState.Heal );
						}
						else if ( (targetAlign != Unit.UnitAlignment.Enemy) && CanTargetUnitRepaired() )
						{
							SetCursor( CursorState.Repair );
						}
						else if( CanTargetUnitStoreAnySelectedUnit(InGameUI.StorageOptions.DenyEmpty, out storeBlock))
						{
                            // A target that could store the selection but is a watercraft or
                            // critically damaged shows Block instead of Load.
                            SetCursor( storeBlock ? CursorState.Block : CursorState.Load );
						}
						else if( (Unit.UnitAlignment.Own == targetAlign) && ( CanTargetUnitBeResupplied() || CanTargetUnitResupply() ) )
						{
							SetCursor( CursorState.Resupply );
						}
						else if (GetCursorTypeByRescueTowPotential(out block) == TowingCursorResult.Towing)
						{
							SetCursor( block );
						}
						else if( CanResupply(targetAlign) )
						{							
							SetCursor( CursorState.Resupply );
						}
						else if( CanFuelResupply(targetAlign) )
						{
							SetCursor( CursorState.FuelResupply );
						}
						else if( targetUnit.IsRepairableBridge() )
						{
							SetCursor( CursorState.Repair );
						}
						else if( Unit.UnitAlignment.Own == targetAlign && targetUnit.isSelected )
						{
							SetCursor( CursorState.Own );
						}
						else if( Unit.UnitAlignment.Allied == targetAlign )
						{
							SetCursor( CursorState.Allied );
						}
						else
						{
							SetCursor( CursorState.Default );
						}
					}
					else
					{
						SetCursor( CursorState.Default );
					}
				}

				// Reached only when no earlier branch returned.
				UpdateControllerCursorPulse();
			}
		}
	}

	/// <summary>
	/// MajorTeamRequest also treats light vehicles, heavy vehicles and ice as restricting. Other
	/// help requests check only infantry restrictions and deep water. Landing potential is always
	/// passed as false.
	/// </summary>
	public Boolean CheckTeamRequestRestrictingSurfaceHit()
	{
		BlockMap.EBlockFlag blockFlags = GameInput.DragMode.MajorTeamRequest == MonoBehaviourSingleton<GameInput>.instance.dragMode
                                       ? BlockMap.EBlockFlag.RestrictInfantry|BlockMap.EBlockFlag.RestrictLightVehicle|BlockMap.EBlockFlag.RestrictHeavyVehicle|BlockMap.EBlockFlag.DeepWater|BlockMap.EBlockFlag.Ice
                                       : BlockMap.EBlockFlag.RestrictInfantry|BlockMap.EBlockFlag.DeepWater;
		return CheckMapEdgeOrRestrictingSurfaceHit(false, blockFlags);
	}
}
