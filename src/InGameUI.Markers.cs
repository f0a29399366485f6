/*
 * Handles the in-game command markers for the current selection and cursor: blocked-ground cursor
 * checks, direction arrows, the formation drag line, air strike and torpedo markers, range cones
 * for heavy guns, the enemy player-name label, mission chatter and movement ghosts. UpdateDecals
 * is the per-update entry point. It picks markers from the drag mode and selected command, creates
 * decals through the Add* methods, positions and rotates them with UpdateDirectionArrows, and
 * finally refreshes the heavy-gun range cones. Markers persist across calls in directionArrows and
 * are mostly created only while that list is empty. ResetDirectionArrows removes their decals and
 * clears both arrow lists.
 */
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;
using UnityEngine.UI;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
	/// <summary>
	/// Builds a block-flag mask from the selection counts and tests the cursor's terrain position
	/// against it. When that ground is blocked, it sets a blocking cursor, clears
	/// needWatercraftLandingGhosts and returns true. It returns false otherwise and leaves the
	/// cursor unchanged.
	/// </summary>
	public bool CheckMapEdgeOrRestrictingSurfaceHit(bool landingCraftCheck, BlockMap.EBlockFlag referenceFlag = BlockMap.EBlockFlag.None)
	{
		// Infantry restriction is always in the mask, so any ground that blocks infantry also
		// blocks the whole selection.
		referenceFlag |= BlockMap.EBlockFlag.RestrictInfantry;
		// For an unload order the stored selection counts are overwritten to look like one
		// vehicle. selectedUnitCount is not changed, so the DeepWater test below compares 0 with
		// it.
		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.UnloadToPoint && landingCraftCheck)
		{
			selectedVehicleCount = 1;
			selectedArmorCount = (selectedAmphibianCount = (selectedWatercraftCount = 0));
			needWatercraftLandingGhosts = true;
		}
		if (selectedVehicleCount > 0)
		{
			referenceFlag |= BlockMap.EBlockFlag.RestrictVehicle;
		}
		if (selectedArmorCount > 0)
		{
			referenceFlag |= BlockMap.EBlockFlag.RestrictHeavyVehicle;
		}
		// If the selection is not made up only of watercraft and amphibians, some unit needs land,
		// so water is rejected. Example: 3 units with 1 watercraft and 1 amphibian gives 2 != 3,
		// so DeepWater is added.
		if (selectedWatercraftCount + selectedAmphibianCount != selectedUnitCount)
		{
			referenceFlag |= BlockMap.EBlockFlag.DeepWater;
		}
		// Watercraft reject land. Example: 2 units, 1 watercraft and 1 infantry. The DeepWater
		// test gives 1 != 2, and this adds Land, so the mask carries both flags.
		if (selectedWatercraftCount > 0)
		{
			referenceFlag |= BlockMap.EBlockFlag.Land;
		}
		// blocksSelection is true when the cursor ground blocks the full selection; blocksInfantry is
		// true when it blocks even infantry.
		bool blocksSelection = !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsSurfaceWalkable(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, referenceFlag);
		// Tested with the infantry flag alone, so the BlockVehicle case can tell ground that only
		// vehicles can't use.
		bool blocksInfantry = !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsSurfaceWalkable(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, BlockMap.EBlockFlag.RestrictInfantry);
		// On naval levels only the map edge or outer area blocks; surface walkability is not
		// consulted.
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
		{
			if (MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit || MonoBehaviourSingleton<GameInput>.instance.mapOuterHit)
			{
				SetCursor(CursorState.Block, false);
				needWatercraftLandingGhosts = false;
				return true;
			}
		}
		else
		{
			// The infantry-only case is checked before the general block so a mixed selection
			// shows the more specific BlockVehicle cursor.
			if (!blocksInfantry && blocksSelection && selectedInfantryUnitCount > 0 && (selectedVehicleCount > 0 || selectedArmorCount > 0))
			{
				SetCursor(CursorState.BlockVehicle, false);
				needWatercraftLandingGhosts = false;
				return true;
			}
			if (MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit || blocksSelection)
			{
				SetCursor(CursorState.Block, false);
				needWatercraftLandingGhosts = false;
				return true;
			}
		}
		return false;
	}

	private bool CanReinforce(Unit targetUnit)
	{
		// A missing target counts as reinforceable.
		return targetUnit == null || targetUnit.prototype.IsReinforcable();
	}

	private void UpdatePlayerNameLabel()
	{
		// Outside multiplayer the label is never touched, so it keeps whatever state it had.
		if (!Multiplayer.instance.IsMultiplayerGame)
		{
			return;
		}
		Unit targetUnit = MonoBehaviourSingleton<GameInput>.instance.targetUnit;
		if (!targetUnit)
		{
			playerNameLabel.SetActive(false);
			return;
		}
		Unit.UnitAlignment unitAlignment = targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		// Names are shown only for allied or enemy units; own and neutral units hide the label.
		if (unitAlignment == Unit.UnitAlignment.Own || unitAlignment == Unit.UnitAlignment.Neutral)
		{
			playerNameLabel.SetActive(false);
			return;
		}
		// In developer mode, skirmish-AI units show a debug tooltip in place of the player name.
		if (MetaGameSingleton<PlayerProfile>.instance.isDeveloperMode && targetUnit.unitGroup != null && targetUnit.unitGroup.IsSkirmishAI())
		{
			playerNameText.text = targetUnit.unitGroup.GetDebugUnitTooltip(targetUnit);
		}
		else
		{
			playerNameText.text = Multiplayer.instance.GetPlayerOrComputerName(targetUnit.state.player);
		}
		// The label follows the unit on screen, raised by an offset that depends on the unit kind.
		Vector2 labelPosition = RectTransformUtility.WorldToScreenPoint(CameraControl.main, targetUnit.ServerPosition);
		Vector2 labelOffset;
		if (targetUnit.prototype.type == UnitType.Infantry)
		{
			labelOffset = FeedbackPrototype.instance.ui.infantryPlayerNameLabelOffset;
		}
		else if (targetUnit.IsBuilding())
		{
			labelOffset = FeedbackPrototype.instance.ui.buildingPlayerNameLabelOffset;
		}
		else
		{
			labelOffset = FeedbackPrototype.instance.ui.vehiclePlayerNameLabelOffset;
		}
		// Offsets are authored for a 1080-pixel-high screen and scaled to the camera's height.
		// Example: at 720 pixels the scale is 0.667, so an offset of (0, 30) becomes (0, 20).
		float screenScale = CameraControl.main.pixelHeight / 1080f;
		labelPosition += labelOffset * screenScale;
		playerNameLabel.transform.position = labelPosition;
		playerNameLabel.SetActive(true);
	}

	/// <summary>
	/// With the formation line on and no arrows yet, only the line is drawn. Otherwise every arrow
	/// except the heavy-gun range cones gets a position and a rotation of dir degrees, and the line
	/// is drawn again inside the loop.
	/// </summary>
	private void UpdateDirectionArrows(float dir, float maxLineLength = -1f)
	{
		if (formationLineMode != 0 && directionArrows.Count <= 0)
		{
			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
			{
				// The controller's left stick is rotated by the camera yaw, so the line runs from
				// the cursor in the stick's on-screen direction for the maximum drag length.
				Vector3 stickDirection = Vec2.Rotate(MonoBehaviourSingleton<Controller>.instance.lStickDir, MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees);
				DrawFormationDirectionLine(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos + MovementGroup.GetMaximumFormationDragLength() * stickDirection, maxLineLength);
			}
			else
			{
				DrawFormationDirectionLine(MonoBehaviourSingleton<GameInput>.instance.terrainStartPos, MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, maxLineLength);
			}
			return;
		}
		foreach (DirectionArrow directionArrow in directionArrows)
		{
			// Heavy-gun range cones are placed by UpdateRangeConeOfHighlightedDeployedHeavyGuns,
			// so they are left alone here.
			if (rangeConeArrowOfHighlightedDeployedHeavyGuns.Contains(directionArrow))
			{
				continue;
			}
			bool isCommandAttackTurnWithDir = false;
			Vector3 startPos;
			Vector3 targetPos;
			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
			{
				isCommandAttackTurnWithDir = MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurnWithDir;
				Vector3 stickDirection = Vec2.Rotate(MonoBehaviourSingleton<Controller>.instance.lStickDir, MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees);
				startPos = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
				targetPos = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos + MovementGroup.GetMaximumFormationDragLength() * stickDirection;
			}
			else
			{
				startPos = MonoBehaviourSingleton<GameInput>.instance.terrainStartPos;
				targetPos = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
			}
			directionArrow.marker.position = GetDirectionArrowMarkerPosition(directionArrow, isCommandAttackTurnWithDir);
			if (formationLineMode != 0)
			{
				DrawFormationDirectionLine(startPos, targetPos, maxLineLength);
			}
			// Torpedo arrows are clamped to the firing limits of the first module whose first
			// gunner fires torpedoes. The angle is taken relative to the hull, clamped, then
			// turned back to world yaw. If no module matches, the rotation is left unchanged.
			if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.LaunchTorpedoes)
			{
				int moduleIndex = 0;
				int moduleCount = directionArrow.owner.prototype.moduleMap.Length;
				while (moduleIndex < moduleCount)
				{
					UnitPrototype module = directionArrow.owner.prototype.moduleMap[moduleIndex].module;
					if (module.gunners.Length != 0 && module.gunners[0].weapon.projectiles.Length != 0 && module.gunners[0].weapon.projectiles[0].ammo == AmmoType.Torpedo)
					{
						Angle angle = Angle.FromDegrees(dir) - directionArrow.owner.ServerYaw;
						Gunner.ClampAngleToLimitsWithExclusion(ref angle, module.gunners[0].properties, null);
						directionArrow.marker.rotation = directionArrow.owner.ServerYaw + angle;
						break;
					}
					moduleIndex++;
				}
			}
			else
			{
				directionArrow.marker.rotation = Angle.FromDegrees(dir);
			}
		}
	}

	/// <summary>
	/// Runs in three passes. First it finds deployed heavy guns that should show a cone and creates
	/// missing cones. Next it snaps all arrows owned by those guns to the gun's position and yaw.
	/// Last it walks the cone list backwards, so RemoveAt skips nothing, dropping null entries and
	/// cones whose owner is gone, dead or no longer shown.
	/// </summary>
	private void UpdateRangeConeOfHighlightedDeployedHeavyGuns()
	{
		List<Unit> highlightedHeavyGuns = new List<Unit>();
		List<Unit> deployedHeavyGuns = (from u in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits
			where u != null && u.prototype.auxType == AuxiliaryType.DeployedHeavyGun
			select u).ToList();
		foreach (Unit deployedMGUnit in deployedHeavyGuns)
		{
			// Only the first crew unit is used; a gun without crew gets no cone.
			Unit crewUnit = ((deployedMGUnit.GetCrewUnits().Count > 0) ? deployedMGUnit.GetCrewUnits()[0] : null);
			// Cones show while Alt is held or the gun is highlighted, but only for guns the local
			// player can see.
			bool isShown = (MonoBehaviourSingleton<GameInput>.instance.altKeyPressed || deployedMGUnit.isHighlighted) && deployedMGUnit.IsVisibleByLocalPlayer();
			bool needsCone = isShown && crewUnit != null;
			DirectionArrow gunArrow = directionArrows.Find((DirectionArrow d) => d.owner == deployedMGUnit);
			DirectionArrow crewArrow = directionArrows.Find((DirectionArrow d) => d.owner == crewUnit);
			if (!needsCone)
			{
				continue;
			}
			highlightedHeavyGuns.Add(deployedMGUnit);
			if (gunArrow == null && crewArrow == null)
			{
				// The cone is built from the crew unit but owned by the crew's ownerUnit. If it
				// returns null, the null entry is added here and removed by the backwards pass in
				// this same call.
				gunArrow = AddRangeConeMarkerToHeavyGun(crewUnit);
				rangeConeArrowOfHighlightedDeployedHeavyGuns.Add(gunArrow);
			}
		}
		foreach (DirectionArrow arrow in directionArrows.Where((DirectionArrow d) => highlightedHeavyGuns.Contains(d.owner)))
		{
			arrow.marker.position = arrow.owner.ServerPosition;
			arrow.marker.rotation = arrow.owner.ServerYaw;
		}
		for (int i = rangeConeArrowOfHighlightedDeployedHeavyGuns.Count - 1; i >= 0; i--)
		{
			DirectionArrow coneArrow = rangeConeArrowOfHighlightedDeployedHeavyGuns[i];
			if (coneArrow == null)
			{
				rangeConeArrowOfHighlightedDeployedHeavyGuns.RemoveAt(i);
			}
			else if (coneArrow.owner == null || coneArrow.owner.serverUnit.IsDeadOrDestroyed || !highlightedHeavyGuns.Contains(coneArrow.owner))
			{
				rangeConeArrowOfHighlightedDeployedHeavyGuns.RemoveAt(i);
				directionArrows.Remove(coneArrow);
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(coneArrow.marker);
			}
		}
	}

	/// <summary>
	/// Picks where an arrow sits. While deploying a heavy gun, a ghost position stored for the
	/// owner's server unit wins. Otherwise the arrow sits on its owner, or, with no owner, on the
	/// drag start or cursor. In mouse mode it also writes the result into the marker itself.
	/// </summary>
	private Vec2 GetDirectionArrowMarkerPosition(DirectionArrow arrow, bool isCommandAttackTurnWithDir = false)
	{
		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun && heavyMGGhostPositions.ContainsKey(arrow.owner.serverUnit))
		{
			return heavyMGGhostPositions[arrow.owner.serverUnit];
		}
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			// In controller mode, an ownerless arrow sits at the drag start only for
			// attack-turn-with-direction; otherwise it sits on the cursor.
			return arrow.owner ? arrow.owner.ServerPosition : (isCommandAttackTurnWithDir ? MonoBehaviourSingleton<GameInput>.instance.terrainStartPos : MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
		}
		return arrow.marker.position = (arrow.owner ? arrow.owner.ServerPosition : MonoBehaviourSingleton<GameInput>.instance.terrainStartPos);
	}

	/// <summary>
	/// Draws the drag line as a Lines-topology mesh with one vertex per unit of distance, laid on
	/// ground or water and capped at maxLength. A negative maxLength means the maximum formation
	/// drag length. Nothing is drawn until the mesh exists, and AddDirectionArrow creates it.
	/// </summary>
	private void DrawFormationDirectionLine(Vector3 startPos, Vector3 targetPos, float maxLength = -1f)
	{
		if (formationLineMaterial && formationLineMesh)
		{
			if (maxLength < 0f)
			{
				maxLength = MovementGroup.GetMaximumFormationDragLength();
			}
			// Reverse mode swaps the ends, so the fades and the texture run from the cursor back
			// to the drag start.
			Vector3 lineStart = ((formationLineMode == FormationLineMode.Reverse) ? targetPos : startPos);
			Vector3 lineEnd = ((formationLineMode == FormationLineMode.Reverse) ? startPos : targetPos);
			List<Vector3> vertices = new List<Vector3>();
			List<Color> colors = new List<Color>();
			List<Vector2> uvs = new List<Vector2>();
			List<int> indices = new List<int>();
			Vector3 line = lineEnd - lineStart;
			Vector3 direction = line.normalized;
			float length = Mathf.Min(line.magnitude, maxLength);
			int step = 0;
			while (true)
			{
				float distance = step * 1f;
				bool reachedEnd = false;
				// The step past the end is clamped to the exact length and ends the loop. Example:
				// length 4.5 gives vertices at 0, 1, 2, 3, 4 and 4.5, which is 6 vertices and 5
				// segments.
				if (distance > length)
				{
					reachedEnd = true;
					distance = length;
				}
				Vector3 point = TerrainManager.AlignToGroundOrWater(lineStart + direction * distance, 0.1f);
				vertices.Add(point);
				float distanceToEnd = Vector3.Distance(lineEnd, point);
				// Fades to zero within 1 unit of the end and within 2 units of the start, with
				// full alpha 11 and 12 units in. Example: 3 units along and 1.5 from the end gives
				// 0.05 × 0.1 = 0.005.
				float alpha = Mathf.Clamp01((distanceToEnd - 1f) * 0.1f);
				alpha *= Mathf.Clamp01((distance - 2f) * 0.1f);
				colors.Add(new Color(1f, 1f, 1f, alpha));
				// V grows by 1 per unit of distance, so the texture repeats once per unit along
				// the line.
				uvs.Add(new Vector2(0.5f, distance));
				if (step > 0)
				{
					// Each vertex after the first closes a segment with the previous one.
					indices.Add(step - 1);
					indices.Add(step);
				}
				if (reachedEnd)
				{
					break;
				}
				step++;
			}
			formationLineMesh.Clear();
			formationLineMesh.SetVertices(vertices);
			formationLineMesh.SetColors(colors);
			formationLineMesh.SetUVs(0, uvs);
			formationLineMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
			formationLineMesh.UploadMeshData(false);
			// Drawn through Graphics.DrawMesh each call with the property block that
			// AddDirectionArrow creates.
			Graphics.DrawMesh(formationLineMesh, Matrix4x4.identity, formationLineMaterial, 0, null, 0, materialProperties);
		}
	}

	private void UpdateDecals()
	{
		// Reset on every call, so the drag line shows only when a branch below sets Normal.
		formationLineMode = FormationLineMode.None;
		switch (MonoBehaviourSingleton<GameInput>.instance.dragMode)
		{
		case GameInput.DragMode.CommandAttackTurn:
		case GameInput.DragMode.CommandAttackTurnWithDir:
		{
			float maxLineLength = -1f;
			if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun)
			{
				UpdateHeavyGunDeploymentArrows();
			}
			else
			{
				// Air-support and naval-deploy commands get no direction arrow here. Artillery
				// support gets a hidden-centre arrow, meaning no visible decal but the mesh setup.
				if (!UnitCommand.IsAirSupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand) && !UnitCommand.IsNavalDeployCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand))
				{
					AddDirectionArrow(UnitCommand.IsArtillerySupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand));
					formationLineMode = FormationLineMode.Normal;
				}
				else if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployBomber || MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployFighter)
				{
					// Bomber and fighter deployment clear all markers and skip arrow updates
					// entirely.
					ResetDirectionArrows();
					break;
				}
				float commandDirectionForCommandAttackTurn = MonoBehaviourSingleton<GameInput>.instance.GetCommandDirectionForCommandAttackTurn();
				UpdateDirectionArrows(commandDirectionForCommandAttackTurn, maxLineLength);
			}
			break;
		}
		case GameInput.DragMode.CommandMoveTurn:
		case GameInput.DragMode.CommandTurn:
			// No arrow is added for air support or when every target unit is being towed, but
			// existing arrows are still updated.
			if (!UnitCommand.IsAirSupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand) && !MonoBehaviourSingleton<GameLogic>.instance.AreAllTargetUnitsBeingTowedOrRescueTowed())
			{
				AddDirectionArrow(UnitCommand.IsArtillerySupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand));
				formationLineMode = FormationLineMode.Normal;
			}
			UpdateDirectionArrows(MonoBehaviourSingleton<GameInput>.instance.GetCommandDirection());
			break;
		case GameInput.DragMode.Command:
		{
			bool showMarker = false;
			// COUNT means no aircraft type was chosen.
			AircraftType aircraftType = AircraftType.COUNT;
			// When the cursor hits the map edge, showMarker stays false and markers are cleared. Air
			// calls other than torpedo bombers are also refused inside caves.
			if (!MonoBehaviourSingleton<GameInput>.instance.mapEdgeHit)
			{
				switch (MonoBehaviourSingleton<GameInput>.instance.selectedCommand)
				{
				case UnitCommandType.AttackMoveToPointWithDir:
				case UnitCommandType.DeployHeavyGun:
					showMarker = true;
					break;
				case UnitCommandType.CallTacBomber:
					aircraftType = AircraftType.TacBomber;
					showMarker = !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit;
					break;
				case UnitCommandType.CallRecon:
					aircraftType = AircraftType.Recon;
					showMarker = !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit;
					break;
				case UnitCommandType.DeployTorpedoBomber:
					aircraftType = AircraftType.NavalTorpedoBomber;
					showMarker = true;
					break;
				case UnitCommandType.CallHeavyBomber:
					aircraftType = AircraftType.HeavyBomber;
					showMarker = !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit;
					break;
				case UnitCommandType.CallParatroopers:
					aircraftType = AircraftType.ParatrooperPlane;
					showMarker = !MonoBehaviourSingleton<GameInput>.instance.insideCaveHit;
					break;
				}
			}
			if (showMarker)
			{
				if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun)
				{
					UpdateHeavyGunDeploymentArrows();
					break;
				}
				AddAirStrikeMarker(aircraftType, null);
				if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber)
				{
					// Torpedo-bomber markers stop turning once the drag has started.
					if (!MonoBehaviourSingleton<GameInput>.instance.dragStarted)
					{
						UpdateDirectionArrows(MonoBehaviourSingleton<GameInput>.instance.GetCommandDirectionForCommandAttackTurn());
					}
				}
				else if (aircraftType != AircraftType.COUNT)
				{
					UpdateDirectionArrows(MonoBehaviourSingleton<GameInput>.instance.GetCommandDirectionForCommandAttackTurn());
				}
				// Command-mode markers are then snapped to the cursor, whatever
				// UpdateDirectionArrows placed.
				foreach (DirectionArrow directionArrow in directionArrows)
				{
					directionArrow.marker.position = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
				}
			}
			else if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.LaunchTorpedoes)
			{
				// One range marker per selected unit that still has torpedo ammo, sized by its
				// launch range and created only while no markers exist.
				if (directionArrows.Count == 0)
				{
					foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
					{
						if (selectedClientUnit.state.resources.ammoTorpedo > 0)
						{
							AddAirStrikeMarker(torpedoLaunchMarker, selectedClientUnit, selectedClientUnit.GetTorpedoLaunchMaxRange(), true);
						}
					}
				}
				UpdateDirectionArrows(MonoBehaviourSingleton<GameInput>.instance.GetCommandDirectionForCommandAttackTurn());
			}
			else
			{
				ResetDirectionArrows();
			}
			break;
		}
		default:
			ResetDirectionArrows();
			break;
		}
		// Runs for every drag mode, including after a reset, so highlighted heavy-gun cones can
		// reappear.
		UpdateRangeConeOfHighlightedDeployedHeavyGuns();
	}

	/// <summary>
	/// Creates one range cone per selected unit carrying a heavy gun, but only when no markers
	/// exist and the cursor is not over UI. Then all arrows are turned to the deploy direction for
	/// the cursor position.
	/// </summary>
	private void UpdateHeavyGunDeploymentArrows()
	{
		float heavyMGDeployDirection = MonoBehaviourSingleton<GameInput>.instance.GetHeavyMGDeployDirection(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
		if (directionArrows.Count == 0 && !CheckUIHit())
		{
			foreach (Unit heavyGunCrew in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Where((Unit u) => u.serverUnit.state.resources.heavyGun != HeavyGunType.None))
			{
				AddRangeConeMarkerToHeavyGunCrew(heavyGunCrew);
			}
		}
		UpdateDirectionArrows(heavyMGDeployDirection);
	}

	/// <summary>
	/// The cone is sized by the max range of the first gunner's weapon on the deployable prototype
	/// and owned by the crew unit itself. It returns null when the unit has no deployer or no
	/// deployable prototype.
	/// </summary>
	private DirectionArrow AddRangeConeMarkerToHeavyGunCrew(Unit unit)
	{
		ServerHeavyGunDeployer serverHeavyGunDeployer = unit.serverUnit.TryGetHeavyGunDeployerWeapon();
		if (serverHeavyGunDeployer == null || serverHeavyGunDeployer.GetDeployableUnitPrototype() == null)
		{
			return null;
		}
		float maxRange = serverHeavyGunDeployer.GetDeployableUnitPrototype().gunners[0].weapon.maxRange;
		return AddRangeConeMarker(GetRangeConeMarkerMaterialByAlignment(unit), unit, maxRange, true);
	}

	/// <summary>
	/// Same sizing as the crew variant, but the cone is owned by unit.ownerUnit so it follows that
	/// unit's position and yaw.
	/// </summary>
	private DirectionArrow AddRangeConeMarkerToHeavyGun(Unit unit)
	{
		ServerHeavyGunDeployer serverHeavyGunDeployer = unit.serverUnit.TryGetHeavyGunDeployerWeapon();
		if (serverHeavyGunDeployer == null || serverHeavyGunDeployer.GetDeployableUnitPrototype() == null)
		{
			return null;
		}
		float maxRange = serverHeavyGunDeployer.GetDeployableUnitPrototype().gunners[0].weapon.maxRange;
		return AddRangeConeMarker(GetRangeConeMarkerMaterialByAlignment(unit), unit.ownerUnit, maxRange, true);
	}

	private Material GetRangeConeMarkerMaterialByAlignment(Unit unit)
	{
		Unit.UnitAlignment unitAlignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		// Own and allied units get the friendly cone; every other alignment, neutral included,
		// gets the enemy cone.
		if (unitAlignment == Unit.UnitAlignment.Allied || unitAlignment == Unit.UnitAlignment.Own)
		{
			return heavyGunRangeConeMarker;
		}
		return heavyGunEnemyRangeConeMarker;
	}

	private void AddDirectionArrow(bool hiddenCenter)
	{
		// The default arrow angle is -90 degrees.
		AddDirectionArrow(hiddenCenter, Angle.FromDegrees(-90f));
	}

	private void AddDirectionArrow(bool hiddenCenter, Angle angle)
	{
		// The visible arrow is made only for the first arrow and never for hidden-centre calls.
		// Making it also resets ghostFormationMode.
		if (!hiddenCenter && directionArrows.Count == 0)
		{
			ghostFormationMode = MovementGroup.FormationMode.None;
			primaryDirectionArrow = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(directionArrowMaterial, Vec2.zero, angle, hiddenCenter ? 0.0001f : 2.5f, false, 120f, false, true, true);
			directionArrows.Add(new DirectionArrow(primaryDirectionArrow));
		}
		// The formation line mesh is made once and reused; a new property block is made on every
		// call, even when no arrow is added.
		if (!formationLineMesh)
		{
			formationLineMesh = new Mesh();
			formationLineMesh.name = "FormationLineMesh";
		}
		materialProperties = new MaterialPropertyBlock();
		materialProperties.SetFloat("_Alpha", 1f);
	}

	/// <summary>
	/// Ownerless markers are created once: if any arrow exists and no owner is given, nothing
	/// happens. Beacons of selected aircraft are hidden, and ResetDirectionArrows shows them again.
	/// The main decal and, if present, the first stage marker each become an arrow for the same
	/// owner.
	/// </summary>
	private void AddAirStrikeMarker(AircraftType aircraftType, Unit owner)
	{
		if (directionArrows.Count != 0 && !owner)
		{
			return;
		}
		foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (selectedClientUnit.GetUnitType() == UnitType.Aircraft)
			{
				((AircraftFeedback)selectedClientUnit.feedback).ShowBeacon(false);
			}
		}
		if (airStrikeMarkers[(int)aircraftType].marker != null)
		{
			Decal2 marker = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(airStrikeMarkers[(int)aircraftType].marker, 4.3f, false, 120f, false, true, true);
			directionArrows.Add(new DirectionArrow(marker, owner));
			if (airStrikeMarkers[(int)aircraftType].stageMarkers != null && airStrikeMarkers[(int)aircraftType].stageMarkers.Length > 0)
			{
				marker = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(airStrikeMarkers[(int)aircraftType].stageMarkers[0], 4.3f, false, 120f, false, true, true);
				directionArrows.Add(new DirectionArrow(marker, owner));
			}
		}
	}

	/// <summary>
	/// Same ownerless guard as the air markers; it returns the new arrow, or null when the guard
	/// rejects the call.
	/// </summary>
	private DirectionArrow AddRangeConeMarker(Material markerMaterial, Unit owner, float baseScale = 4.3f, bool ignoreTextureSize = false)
	{
		if (directionArrows.Count != 0 && !owner)
		{
			return null;
		}
		DirectionArrow directionArrow = new DirectionArrow(MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(markerMaterial, baseScale, ignoreTextureSize, 120f, false, true, true), owner);
		directionArrows.Add(directionArrow);
		return directionArrow;
	}

	/// <summary>
	/// Like the typed overload but takes the marker set, scale and texture-size flag directly. The
	/// main decal's last creation flag is turned off on naval levels.
	/// </summary>
	private void AddAirStrikeMarker(AircraftMarker aircraftMarker, Unit owner, float baseScale = 4.3f, bool ignoreTextureSize = false)
	{
		if (directionArrows.Count != 0 && !owner)
		{
			return;
		}
		foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (selectedClientUnit.GetUnitType() == UnitType.Aircraft)
			{
				((AircraftFeedback)selectedClientUnit.feedback).ShowBeacon(false);
			}
		}
		if (aircraftMarker.marker != null)
		{
			Decal2 marker = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(aircraftMarker.marker, baseScale, ignoreTextureSize, 120f, false, true, !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel);
			directionArrows.Add(new DirectionArrow(marker, owner));
			if (aircraftMarker.stageMarkers != null && aircraftMarker.stageMarkers.Length > 0)
			{
				marker = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(aircraftMarker.stageMarkers[0], baseScale, false, 120f, false, true, true);
				directionArrows.Add(new DirectionArrow(marker, owner));
			}
		}
	}

	internal void DisableCursorUpdate()
	{
		// Sets the flag that stops cursor updates and puts the cursor back to default.
		isUpdateDisabled = true;
		SetCursor(CursorState.Default, false);
	}

	/// <summary>
	/// Removes every marker decal and clears both arrow lists. It always re-enables beacons on
	/// selected aircraft, even when there were no markers.
	/// </summary>
	internal void ResetDirectionArrows()
	{
		if (directionArrows.Count > 0)
		{
			foreach (DirectionArrow directionArrow in directionArrows)
			{
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(directionArrow.marker);
			}
			directionArrows.Clear();
			rangeConeArrowOfHighlightedDeployedHeavyGuns.Clear();
		}
		foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (selectedClientUnit.GetUnitType() == UnitType.Aircraft)
			{
				((AircraftFeedback)selectedClientUnit.feedback).ShowBeacon(true);
			}
		}
	}

	internal void MissionChatter(Portrait portrait, string vo, MissionVoiceMode mode, float preDelay, bool lastChatter, float postDelay)
	{
		// Without a Localization instance the chatter is dropped and none of its parameters are
		// stored.
		if (MonoBehaviourSingleton<Localization>.instance)
		{
			this.portrait = portrait;
			this.vo = vo;
			chatterMode = mode;
			this.preDelay = preDelay;
			this.lastChatter = lastChatter;
			this.postDelay = postDelay;
			// With a pre-delay the parameters are only stored here.
			if (preDelay == 0f)
			{
				StartMissionChatter();
			}
		}
	}

	internal void OnShout(string vo, MissionVoiceMode mode)
	{
		// Plays the line with the stored chatterMode field.
		MonoBehaviourSingleton<GameLogic>.instance.voiceSystem.PlayMissionVoice(vo, chatterMode, false);
	}

	private void StartMissionChatter()
	{
		// A chatter still running only logs an error, except in autotest; the new chatter replaces
		// it anyway.
		if (missionChatterTimer > 0f && !MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
		{
			Debug.LogError("StartMissionChatter: Still running");
		}
		preDelay = 0f;
		// The portrait sprite is loaded by name from under UI/Portraits in Resources.
		Sprite sprite = Resources.Load<Sprite>("UI/Portraits/" + portrait);
		missionChatterPanel.transform.Find("Hero").GetComponent<Image>().sprite = sprite;
		// The setting only hides the panel; text, voice and timer are still set.
		if (GameplaySettings.missionChattersEnabled)
		{
			missionChatterPanel.SetActive(true);
		}
		string localizedText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(vo);
		missionChatterPanel.transform.Find("Text").GetComponent<Text>().text = localizedText;
		// The timer is the voice length plus postDelay. A voice length of zero falls back to 3
		// seconds. Example: postDelay 1 with no voice gives 4; a 2.5-second voice gives 3.5.
		missionChatterTimer = MonoBehaviourSingleton<GameLogic>.instance.voiceSystem.PlayMissionVoice(vo, chatterMode, false) + postDelay;
		if (missionChatterTimer == postDelay)
		{
			missionChatterTimer = 3f + postDelay;
		}
	}

	internal void AddGhost(CommandQueue.Command command)
	{
		// Only move, turn and heavy-gun-deploy commands produce ghosts; any other command is
		// ignored.
		if (command.commandType != UnitCommandType.MoveToPoint && command.commandType != UnitCommandType.MoveToPointWithDir && command.commandType != UnitCommandType.AttackMoveToPoint && command.commandType != UnitCommandType.AttackMoveToPointWithDir && command.commandType != UnitCommandType.BackMoveToPoint && command.commandType != UnitCommandType.TurnToDir && command.commandType != UnitCommandType.TurnToDirInPlace && command.commandType != UnitCommandType.DeployHeavyGun)
		{
			return;
		}
		UnitCommand ghostCommand = new UnitCommand(command.commandType);
		ghostCommand.targetPoint = command.targetPoint;
		ghostCommand.inputReleasePoint = command.inputReleasePoint;
		ghostCommand.intParam = command.intParam;
		ghostCommand.direction = command.direction;
		if (command.commandType == UnitCommandType.BackMoveToPoint)
		{
			// Back-move ghosts are forced to drive in reverse.
			ghostCommand.reverseMode = ReverseMode.ForceReverse;
		}
		if (command.commandType == UnitCommandType.TurnToDir)
		{
			// Turn orders become one ghost group per unit: a move to that unit's own position
			// facing the command's target point. Indices not found in unitsByIndex are skipped.
			foreach (int index in command.unitIndices)
			{
				if (MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(index, out var unit))
				{
					List<int> unitIndexList = new List<int>();
					// A unit that maps to null gets an empty index list; unit is still read on
					// the next lines.
					if (unit != null)
					{
						unitIndexList.Add(index);
					}
					ghostCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
					ghostCommand.targetPoint = unit.ServerPosition;
					ghostCommand.direction = Angle.FromDir(command.targetPoint - unit.ServerPosition).degrees;
					MovementGroup ghosts = MovementGroup.CreateGhosts(unitIndexList, ghostCommand, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
					ghostInfos.Add(new GhostInfo(ghosts));
				}
			}
		}
		else
		{
			// All other commands produce one ghost group covering every unit index in the command.
			MovementGroup ghosts = MovementGroup.CreateGhosts(command.unitIndices, ghostCommand, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
			ghostInfos.Add(new GhostInfo(ghosts));
		}
	}
}
