/*
 * Draws aiming feedback for one unit's weapon toward a target point: a ground area decal, a
 * ballistic trajectory line, a move-path line, a ghost of the unit where it would fire from, and,
 * for some types, a square marker. Init picks the weapon by Type and creates the decal and meshes.
 * ClientUpdate is then called repeatedly: it sends warship, naval aircraft and carrier cases to
 * their own update methods, and otherwise sorts the target into shootable, out of angle, too close
 * or out of range. In the warship and generic paths the meshes are rebuilt only when the unit or
 * target moved since the last rebuild. FadeOut starts a shared alpha fade, after which the
 * feedback asks UnitRangeFeedbackManager to remove it, and OnRemove frees the decal and meshes.
 */
using System.Collections.Generic;

using Kite;

using UnityEngine;

public class UnitRangeFeedback {
	/// <summary>
	/// The unit whose weapon is shown; for single-use types ClientUpdate can replace it with the
	/// nearest selected unit that still has the needed resource.
	/// </summary>
	public Unit unit;
	/// <summary>
	/// When false, ClientUpdate's generic path hides the decal and draws nothing, and FadeOut
	/// removes the feedback at once.
	/// </summary>
	bool enabled = true;

	/// <summary>
	/// Aim point: SetTargetPos raises it by aimAltitude and may push it outward for warship
	/// modules, and ClientUpdate overwrites it with targetUnit's position when one is set.
	/// </summary>
	public Vector3 targetPos;
	/// <summary>
	/// Aim point after the altitude offset but before the warship-module shift; it centers the
	/// marker square and the WarshipFlak vertical path.
	/// </summary>
	public Vector3 centerPos;
	/// <summary>
	/// When set, targetPos follows this unit on each update and UpdateDecals keeps the area decal
	/// hidden.
	/// </summary>
	public Unit targetUnit;

	public Type type;
	ClientWeapon weapon;
	Decal2 areaDecal;
	Mesh markerMesh;
	Material markerMaterial;
	Mesh trajectoryMesh;
	Material trajectoryMaterial;
	Material ghostMaterial;
	Mesh movePathMesh;
	Material movePathMaterial;

	/// <summary>
	/// Positions seen at the last rebuild; both start at Vector3.zero, so the first update rebuilds
	/// unless unit and target both sit at the origin.
	/// </summary>
	Vector3 lastUnitPos;
	Vector3 lastTargetPos;
	/// <summary>
	/// Where the unit is assumed to fire from: its own position, an assigned building gunner slot,
	/// a spot at fighting range, or an aircraft's planned position; the ghost is drawn here.
	/// </summary>
	Vector3 expectedUnitPos = Vector3.zero;
	/// <summary>
	/// expectedUnitPos lifted along the terrain normal; the trajectory starts here.
	/// </summary>
	Vector3 launchPos = Vector3.zero;
	/// <summary>
	/// Facing used when drawing the ghost.
	/// </summary>
	Vector3 direction = Vector3.zero;

	/// <summary>
	/// One block shared by every mesh and ghost drawn, so a single _Alpha value fades all of them
	/// together.
	/// </summary>
	MaterialPropertyBlock materialProperties;

	/// <summary>
	/// Zero means no fade is running; unscaledTime keeps the fade going when the game's time scale
	/// is zero.
	/// </summary>
	float fadeStartTime;
	const float fadeDuration = 0.5f;

	/// <summary>
	/// Decides which weapon InitWeapon looks up, which update method ClientUpdate runs, and which
	/// decal and materials are used.
	/// </summary>
	public enum Type {
		GroundAttack,
		Attack,
		ACPR,
		ImprovedHE,
		Grenade,
		GrenadeAT,
		SmokeGrenade,
		Panzerfaust,
		ArtilleryStrike,
		SatchelCharge,
		WarshipModule,
		WarshipFlak,
		NavalFighter,
		NavalBomber,
		NavalTorpedoBomber
	}

	/// <summary>
	/// OutOfAngle means the distance lies within min and max range but the weapon cannot handle the
	/// target without moving; the state decides where the ghost is placed.
	/// </summary>
	enum TargetState {
		CanShoot,
		OutOfAngle,
		TooClose,
		OutOfRange,
	}

	TargetState targetState;

	/// <summary>
	/// Set when neither the shoot-now nor the move-to-shoot case applies; UpdateDecals then shows
	/// the decal at the fixed restricted radius and always enables it.
	/// </summary>
	internal bool isRestricted;

	/// <summary>
	/// These are exactly the types that CanUnitHandleCommand checks against a resource count; for
	/// them ClientUpdate may switch to a closer selected unit.
	/// </summary>
	public bool isSingleType {
		get { return type == Type.Grenade || type == Type.GrenadeAT || type == Type.Panzerfaust || type == Type.SmokeGrenade || type == Type.ACPR || type == Type.ImprovedHE; }
	}

	/// <summary>
	/// Must run after unit and type are set and before ClientUpdate. Without a weapon no decal or
	/// marker is made, but the trajectory and move-path meshes and the property block are always
	/// created, so OnRemove and the draw code can use them.
	/// </summary>
	internal void Init() {
		InitWeapon();

		if(weapon != null) {
			// Only flak and fighters get a marker mesh; marker drawing needs both this mesh and
			// markerMaterial.
			if(type == Type.WarshipFlak || type == Type.NavalFighter) {
				markerMesh = new Mesh();
				markerMesh.name = "MarkerMesh";
			}

			// Fighters get a decal only on carriers, which matches the carrier branch in
			// UpdateNavalFighter; bomber decals start hidden until UpdateCarrier enables them
			// during a drag, and warship modules get none.
			if(type == Type.NavalFighter) {
				if(unit.prototype.watercraftType == WatercraftType.AircraftCarrier) {
					areaDecal = CreateDecal(MetaGameSingleton<InGameUI>.instance.airStrikeMarkers[5].marker, 70, false);
				}
			} else if(type == Type.NavalBomber || type == Type.NavalTorpedoBomber) {
				areaDecal = CreateDecal(MetaGameSingleton<InGameUI>.instance.airStrikeMarkers[2].marker, 60, false);
				SetAreaDecalEnabled(false);
			} else if(type != Type.WarshipModule) {
				// Base size is twice the larger of Scatter and the restricted radius; UpdateDecals
				// divides by that same larger value, so the decal's shown size is twice the radius
				// it computes.
				areaDecal = CreateDecal(MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeAreaDecalMaterial, Mathf.Max(weapon.Scatter * 2, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.restrictedRangeAreaDecalRadius * 2));
			}
		}

		trajectoryMesh = new Mesh();
		trajectoryMesh.name = "TrajectoryMesh";
		movePathMesh = new Mesh();
		movePathMesh.name = "MovePathMesh";
		materialProperties = new MaterialPropertyBlock();
		// Everything starts fully opaque until a fade begins.
		materialProperties.SetFloat("_Alpha", 1);
	}

	/// <summary>
	/// Places the new decal at the current targetPos with zero rotation.
	/// </summary>
	Decal2 CreateDecal(Material material, float baseScale, bool needTerrainTessellation = true) {
		return MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(material, targetPos, Angle.FromDegrees(0), baseScale, true, 120, false, true, needTerrainTessellation);
	}

	/// <summary>
	/// Every Type has a case; a null result is only logged, and the generic ClientUpdate path then
	/// returns early on each call.
	/// </summary>
	void InitWeapon() {
		switch(type) {
			case Type.GroundAttack:
			case Type.ArtilleryStrike:
				weapon = unit.GetFirstGroundAttackingWeapon();
				break;
			case Type.Attack:
				weapon = unit.GetFirstAttackingWeapon();
				break;
			case Type.ACPR:
			case Type.ImprovedHE:
				weapon = unit.GetPrimaryWeapon();
				break;
			case Type.Grenade:
				weapon = unit.GetWeapon(WeaponType.Grenade);
				break;
			case Type.GrenadeAT:
				weapon = unit.GetWeapon(WeaponType.GrenadeAT);
				break;
			case Type.SmokeGrenade:
				weapon = unit.GetWeapon(WeaponType.Smoke);
				break;
			case Type.Panzerfaust:
				weapon = unit.GetWeapon(WeaponType.Panzerfaust);
				break;
			case Type.SatchelCharge:
				weapon = unit.GetWeapon(WeaponType.SatchelCharge);
				break;
			case Type.WarshipModule:
				weapon = unit.GetPrimaryWeapon();
				break;
			case Type.WarshipFlak:
				weapon = unit.GetWeapon(WeaponType.ManualFlak);
				break;
			case Type.NavalFighter:
			case Type.NavalBomber:
			case Type.NavalTorpedoBomber:
				weapon = unit.GetPrimaryWeapon();
				break;
		}

		if(weapon == null) {
			Debug.LogError("UnitRangeFeedback: Could not find weapon for unit: " + unit.name, unit);
		}
	}

	/// <summary>
	/// Example of the warship-module shift: a module offset of +3 on x with Scatter 10 moves
	/// targetPos.x by +10, an offset of -15 moves it by -15, so the aim point is pushed away from
	/// the owner ship by at least Scatter on each horizontal axis.
	/// </summary>
	internal void SetTargetPos(Vector3 targetPos) {
		this.targetPos = targetPos;

		if(weapon != null) {
			this.targetPos.y += weapon.gunnerInfo.aimAltitude;
		}
		// Saved before the module shift, so centerPos stays on the clicked point.
		centerPos = this.targetPos;

		if(weapon != null && weapon.unit && weapon.unit.IsWarshipModule()) {
			var ownerUnit = weapon.unit.ownerUnit;
			if(ownerUnit) {
				var unitOffset = (Vec2)(weapon.unit.ServerPosition - ownerUnit.ServerPosition);
				// Unity's Mathf.Sign returns 1 for zero, so a zero offset on an axis pushes toward
				// positive.
				this.targetPos.x += Mathf.Sign(unitOffset.x) * Mathf.Max(Mathf.Abs(unitOffset.x), weapon.Scatter);
				this.targetPos.z += Mathf.Sign(unitOffset.z) * Mathf.Max(Mathf.Abs(unitOffset.z), weapon.Scatter);
			}
		}
	}

	/// <summary>
	/// Keeps the decal's visibility in step with the flag.
	/// </summary>
	internal void SetEnabled(bool enabled) {
		this.enabled = enabled;
		SetAreaDecalEnabled(enabled);
	}

	internal void SetAreaDecalEnabled(bool enabled) {
		if(areaDecal != null) {
			areaDecal.enabled = enabled;
		}
	}

	/// <summary>
	/// A disabled feedback shows nothing, so it is removed without fading; repeated calls do not
	/// restart a running fade because fadeStartTime is only set while zero.
	/// </summary>
	internal void FadeOut() {
		if(!enabled) {
			MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.RemoveFeedback(this);
			return;
		}

		if(fadeStartTime == 0) {
			fadeStartTime = Time.unscaledTime;
		}
	}

	/// <summary>
	/// Alpha falls linearly from 1 to 0 over fadeDuration: 0.2 s after the start, progress is 0.4
	/// and alpha 0.6. At zero it asks the manager for removal, and the caller still draws once more
	/// in that call.
	/// </summary>
	void UpdateFade() {
		if(fadeStartTime == 0) {
			return;
		}

		var time = Time.unscaledTime;
		var progress01 = Mathf.Clamp01((time - fadeStartTime) / fadeDuration);
		var alpha = 1 - progress01;

		if(areaDecal != null) {
			areaDecal.opacity = alpha;
		}

		materialProperties.SetFloat("_Alpha", alpha);

		if(alpha <= 0) {
			MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.RemoveFeedback(this);
		}
	}

	/// <summary>
	/// The decal is only handed back while a DecalManager instance exists; meshes made with new
	/// Mesh() are not freed by the garbage collector, so they are destroyed here.
	/// </summary>
	internal void OnRemove() {
		if(areaDecal != null && MonoBehaviourSingletonEditMode<DecalManager>.Instance) {
			MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(areaDecal);
		}

		if(trajectoryMesh) Object.Destroy(trajectoryMesh);
		if(movePathMesh) Object.Destroy(movePathMesh);
		if(markerMesh) Object.Destroy(markerMesh);
	}

	/// <summary>
	/// Used only in ClientUpdate's nearest-unit search: ammo-type commands need a positive count of
	/// their resource, and every other type accepts any unit.
	/// </summary>
	bool CanUnitHandleCommand(Unit unit) {
		switch(type) {
			case Type.ACPR: return unit.state.resources.apcrAmmo > 0;
			case Type.Grenade: return unit.state.resources.grenade > 0;
			case Type.GrenadeAT: return unit.state.resources.grenadeAT > 0;
			case Type.ImprovedHE: return unit.state.resources.improvedHEAmmo > 0;
			case Type.Panzerfaust: return unit.state.resources.panzerfaust > 0;
			case Type.SmokeGrenade: return unit.state.resources.smokeGrenade > 0;
			default: return true;
		}
	}

	/// <summary>
	/// Warship modules cannot move on their own, so the range is measured from the owner ship,
	/// anything not shootable gets the out-of-range look, and isRestricted is cleared in both
	/// branches.
	/// </summary>
	internal void UpdateWarship() {
		Unit targetUnit = null;
		// If the owner's focus target does not resolve, targetPos keeps its earlier value.
		MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.ownerUnit.state.focusTarget, out targetUnit);
		if(targetUnit) {
			targetPos = targetUnit.ServerPosition;
			this.targetUnit = targetUnit;
		}

		if(targetPos != lastTargetPos || unit.ServerPosition != lastUnitPos) {
			var max = weapon.MaxRange;
			var min = weapon.weaponInfo.minRange;

			// Distance is taken from the owner ship's position rather than the module's own
			// position.
			var dist = Vector3.Distance(targetPos, unit.IsInBuilding() ? expectedUnitPos : unit.ownerUnit.ServerPosition);
			var targetInAngle = weapon.CanHandleTargetWithoutMove(targetPos);
			var inRange = min <= dist && dist <= max;

			if(inRange && targetInAngle) {
				if(GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.On) {
					trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeTrajectoryMaterial;
				} else {
					trajectoryMaterial = null;
				}
				movePathMaterial = null;
				this.targetState = TargetState.CanShoot;
				isRestricted = false;
			} else {
				if(GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.On) {
					trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeTrajectoryMaterial;
					ghostMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeGhostMaterial;
				} else {
					trajectoryMaterial = null;
					ghostMaterial = null;
				}

				// Same three-way split as the generic path: in range means only the angle failed,
				// and only out-of-range gets a move path.
				if(inRange) {
					targetState = TargetState.OutOfAngle;
					movePathMaterial = null;
				} else if(dist < min) {
					targetState = TargetState.TooClose;
					movePathMaterial = null;
				} else {
					targetState = TargetState.OutOfRange;
					movePathMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeMovePathMaterial;
				}

				isRestricted = false;
			}

			expectedUnitPos = unit.ServerPosition;
			var shootVec = targetPos - expectedUnitPos;
			var shootLength = shootVec.magnitude;
			direction = shootVec.normalized;

			var offsetY = 1.8f;
			launchPos = expectedUnitPos + MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal(expectedUnitPos) * offsetY;

			// Fixed elevation limits are passed here instead of the weapon's gunner info.
			UpdateDecals(shootLength, max, min, -5, 25);

			lastUnitPos = unit.ServerPosition;
			lastTargetPos = targetPos;
		}

		UpdateFade();
		DrawMeshes();
	}

	/// <summary>
	/// Rebuilt on every call without a change check. On a carrier the aim follows the cursor and
	/// the decal is shown; otherwise it uses the aircraft's naval target.
	/// </summary>
	void UpdateNavalFighter() {
		if(markerMesh != null) {
			markerMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.centralMarkerMaterial;
		}

		// This local hides the targetPos field, which this method leaves unchanged.
		var targetPos = unit.state.navalTargetPos;
		if(unit.prototype.watercraftType == WatercraftType.AircraftCarrier) {
			targetPos = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
			SetAreaDecalEnabled(true);
			areaDecal.position = targetPos;
		}

		if(markerMaterial && markerMesh) {
			var vertices = new List<Vector3>();
			var colors = new List<Color>();
			var uvs = new List<Vector2>();
			var indexes = new List<int>();

			// Half-size 85 makes a 170-wide square, placed 120 above the wave-aligned water at the
			// target.
			const float sizeOfBox = 85;
			var startPosition = TerrainManager.AlignToWaterWithWaves(targetPos, 1, 0);
			startPosition += Vector3.up * 120;
			var topLeft = startPosition + new Vector3(-1, 0, -1) * sizeOfBox;
			var topRight = startPosition + new Vector3(1, 0, -1) * sizeOfBox;
			var bottomRight = startPosition + new Vector3(1, 0, 1) * sizeOfBox;
			var bottomLeft = startPosition + new Vector3(-1, 0, 1) * sizeOfBox;

			vertices.Add(topLeft);
			vertices.Add(topRight);
			vertices.Add(bottomRight);
			vertices.Add(bottomLeft);

			uvs.Add(new Vector2(0, 0));
			uvs.Add(new Vector2(0, 1));
			uvs.Add(new Vector2(1, 1));
			uvs.Add(new Vector2(1, 0));

			// Indices run in reverse vertex order, which sets the quad's winding.
			indexes.Add(3);
			indexes.Add(2);
			indexes.Add(1);
			indexes.Add(0);

			markerMesh.Clear();
			markerMesh.SetVertices(vertices);
			markerMesh.SetColors(colors);
			markerMesh.SetUVs(0, uvs);
			markerMesh.SetIndices(indexes.ToArray(), MeshTopology.Quads, 0);
			markerMesh.UploadMeshData(false);
		}

		if(unit.prototype.watercraftType == WatercraftType.AircraftCarrier) {
			// During a drag, the line runs from the first dragged target unit to the cursor.
			if(MonoBehaviourSingleton<GameInput>.instance.dragStarted && MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit != null) {
				DrawLine(MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit.ServerPosition, targetPos, movePathMesh);
			}
		} else if(unit.state.isReturningToCarrier) {
			DrawLineReturnToCarrier();
		} else {
			Unit targetUnit = null;
			MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.state.focusTarget, out targetUnit);
			if(targetUnit != null) {
				DrawLine(targetUnit.ServerPosition, targetPos, movePathMesh);
			}

			// The flight line from the aircraft is skipped while patrolling an area or once the
			// mission is completed.
			if(unit.state.currentCommandType != UnitCommandType.PatrolArea && !Utils.HasFlag(unit.state.currentCommandFlags2, CommandFlags2.MissionCompleted)) {
				if(unit.prototype.drivers.Length > 0) {
					// Raises the end point to the first driver's moveHeight so the line runs at
					// flight altitude.
					targetPos += new Vector3(0, unit.prototype.drivers[0].properties.moveHeight, 0);
				}

				DrawLine(unit.ServerPosition, targetPos, trajectoryMesh);
			}
		}

		UpdateFade();
		DrawMeshes();
	}

	/// <summary>
	/// Lines come from DrawLine, which draws them itself, so this path does not call DrawMeshes;
	/// the ghost is drawn directly as well.
	/// </summary>
	void UpdateNavalBomber() {
		trajectoryMaterial = MetaGameSingleton<InGameUI>.instance.formationLineMaterial;

		var targetPos = unit.state.navalTargetPos;
		var attackPos = unit.state.navalAttackPos;

		targetPos = TerrainManager.AlignToWaterWithWaves(targetPos, 1, 0);
		if(unit.prototype.drivers.Length > 0) {
			targetPos += new Vector3(0, unit.prototype.drivers[0].properties.moveHeight, 0);
		}

		// The ghost is placed at the raised naval target before any swap.
		expectedUnitPos = targetPos;
		if(unit.state.isReturningToCarrier) {
			DrawLineReturnToCarrier();
		} else {
			// Outside an active ground attack, or after completion, the swap makes the line run
			// from the attack point to the raised target instead of the reverse.
			if(unit.state.currentCommandType != UnitCommandType.AttackGround || Utils.HasFlag(unit.state.currentCommandFlags2, CommandFlags2.MissionCompleted)) {
				Utils.Swap(ref targetPos, ref attackPos);
			}

			// For other commands still in progress, an extra line also runs from the aircraft to
			// the raised target.
			if(unit.state.currentCommandType != UnitCommandType.AttackGround && !Utils.HasFlag(unit.state.currentCommandFlags2, CommandFlags2.MissionCompleted)) {
				trajectoryMaterial = MetaGameSingleton<InGameUI>.instance.formationLineMaterial;
				DrawLine(unit.ServerPosition, expectedUnitPos, movePathMesh);
			}

			DrawLine(targetPos, attackPos, trajectoryMesh);
		}

		UpdateFade();
		if(!unit.state.isReturningToCarrier) {
			direction = unit.state.navalTargetDir;
			Ghost.DrawGhostToPosition(unit.serverUnit.prototype, expectedUnitPos, direction, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial, materialProperties);
		}
	}

	/// <summary>
	/// The line runs from the aircraft to the attack point raised by attackHeight; after mission
	/// completion the swap reverses it. expectedUnitPos is only updated when the prototype has
	/// drivers.
	/// </summary>
	void UpdateNavalTorpedoBomber() {
		trajectoryMaterial = MetaGameSingleton<InGameUI>.instance.formationLineMaterial;

		var targetPos = unit.ServerPosition;
		var attackPos = unit.state.navalAttackPos;

		attackPos = TerrainManager.AlignToWaterWithWaves(attackPos, 1, 0);
		if(unit.prototype.drivers.Length > 0) {
			expectedUnitPos = attackPos = attackPos + new Vector3(0, unit.prototype.drivers[0].properties.attackHeight, 0);
		}

		if(Utils.HasFlag(unit.state.currentCommandFlags2, CommandFlags2.MissionCompleted)) {
			Utils.Swap(ref targetPos, ref attackPos);
		}

		if(unit.state.isReturningToCarrier) {
			DrawLineReturnToCarrier();
		} else {
			DrawLine(targetPos, attackPos, trajectoryMesh);
		}

		// After a swap attackPos holds the aircraft's position, so the ghost then faces from the
		// aircraft toward navalTargetPos.
		direction = (unit.state.navalTargetPos - attackPos).normalized;
		UpdateFade();
		if(!unit.state.isReturningToCarrier) {
			Ghost.DrawGhostToPosition(unit.serverUnit.prototype, expectedUnitPos, direction, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial, materialProperties);
		}
	}

	/// <summary>
	/// Writes the carrier position, raised by moveHeight, into the targetPos field; nothing is
	/// drawn if the carrier index does not resolve or there are no drivers.
	/// </summary>
	void DrawLineReturnToCarrier() {
		Unit targetUnit = null;
		MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(unit.state.carrierUnit, out targetUnit);

		if(targetUnit) {
			if(unit.prototype.drivers.Length > 0) {
				this.targetPos = targetUnit.ServerPosition + new Vector3(0, unit.prototype.drivers[0].properties.moveHeight, 0);
				DrawLine(unit.ServerPosition, this.targetPos, trajectoryMesh);
			}
		}
	}

	/// <summary>
	/// Active only while the player drags out a naval aircraft order; otherwise it just hides the
	/// decal. It shows the launch point, the attack line, a ghost and a vertical line down to the
	/// ground.
	/// </summary>
	void UpdateCarrier() {
		if(!MonoBehaviourSingleton<GameInput>.instance.dragStarted || !MonoBehaviourSingleton<GameInput>.instance.IsActiveDraggingForNavalAirCraft()) {
			SetAreaDecalEnabled(false);
			return;
		}

		trajectoryMaterial = MetaGameSingleton<InGameUI>.instance.formationLineMaterial;

		var groundCenterPos = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
		var unitLaunchPos = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
		var targetPos = this.targetPos;

		if(MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployBomber) {
			// Keeps the hit point fixed to the hull as the ship turns: stored yaw 30° and current
			// yaw 40° give a rotation of 10° about up, applied to the hit-point offset.
			var rotadedPosition = Quaternion.AngleAxis(-(MonoBehaviourSingleton<GameInput>.instance.firstTargetUnitServerYaw.degrees - MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit.ServerYaw.degrees), Vector3.up) * MonoBehaviourSingleton<GameInput>.instance.firstTargetUnitHitPoint;
			targetPos = MonoBehaviourSingleton<GameInput>.instance.firstTargetUnit.ServerPosition + rotadedPosition;
			targetPos = TerrainManager.AlignToWaterWithWaves(targetPos, 0.1f, 0);
		} else if(MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber) {
			var maxTorpedoDistance = unit.prototype.navalTorpedoBomber.gunners[0].weapon.projectiles[0].maxEffectivenessDistance;
			// For torpedo bombers the launch point is clamped by GameInput using the projectile's
			// maxEffectivenessDistance.
			unitLaunchPos = MonoBehaviourSingleton<GameInput>.instance.GetTorpedoBomberMaxRange(unitLaunchPos, targetPos, maxTorpedoDistance);
		}

		// The ground marker uses the launch point before it is aligned to water.
		groundCenterPos = unitLaunchPos;
		unitLaunchPos = TerrainManager.AlignToWaterWithWaves(unitLaunchPos, 0.1f, 0);
		if(MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber) {
			if(unit.prototype.navalBomber.drivers.Length > 0) {
				expectedUnitPos = unitLaunchPos + new Vector3(0, unit.prototype.navalBomber.drivers[0].properties.moveHeight, 0);
			}
		} else {
			if(unit.prototype.navalTorpedoBomber.drivers.Length > 0) {
				unitLaunchPos += new Vector3(0, unit.prototype.navalTorpedoBomber.drivers[0].properties.moveHeight, 0);
			}

			expectedUnitPos = unitLaunchPos;
		}

		var unitTargetPos = targetPos;
		if(MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber) {
			var maxTorpedoDistance = MonoBehaviourSingleton<GameInput>.instance.GetTorpedoBomberMaxDistance();
			var dirToTarget = (unitTargetPos - unitLaunchPos).normalized;
			// The line length is fixed at the maximum torpedo distance: with a target 500 away and
			// a maximum of 300, the line ends 300 from launch along that direction.
			unitTargetPos = unitLaunchPos + dirToTarget * maxTorpedoDistance;
		}

		DrawLine(unitLaunchPos, unitTargetPos, trajectoryMesh);

		direction = unit.state.navalTargetDir;
		UpdateFade();
		// This is a unit direction vector from the cursor toward the targetPos field, passed as
		// the ghost's facing.
		var drawPos = (this.targetPos - MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos).normalized;

		if(MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployTorpedoBomber) {
			Ghost.DrawGhostToPosition(unit.prototype.navalTorpedoBomber, expectedUnitPos, drawPos, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial, materialProperties);
		} else {
			Ghost.DrawGhostToPosition(unit.prototype.navalBomber, expectedUnitPos, drawPos, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial, materialProperties);
		}

		if(areaDecal != null) {
			SetAreaDecalEnabled(true);
			areaDecal.position = groundCenterPos;
		}

		// A line from the planned airborne position down to the ground point.
		DrawLine(expectedUnitPos, groundCenterPos, movePathMesh);
		DrawMeshes();
	}

	/// <summary>
	/// Samples every step unit and clamps the last vertex onto the target: length 3.5 gives
	/// vertices at 0, 1, 2, 3 and 3.5. A zero length gives two vertices at startPos. The mesh is
	/// drawn at once with verticalPathMaterial, whatever the mesh's role.
	/// </summary>
	void DrawLine(Vector3 startPos, Vector3 targetPos, Mesh mesh) {
		var vertices = new List<Vector3>();
		var colors = new List<Color>();
		var uvs = new List<Vector2>();
		var indices = new List<int>();

		const float step = 1;

		var unitTargetPos = targetPos - startPos;
		var unitDirection = unitTargetPos.normalized;
		var unitLaunchLength = unitTargetPos.magnitude;

		for(int i = 0; ; i++) {
			var alongEdge = (float)i * step;
			var end = false;
			if(alongEdge > unitLaunchLength) {
				end = true;
				alongEdge = unitLaunchLength;
			}

			var point = startPos + unitDirection * alongEdge;
			vertices.Add(point);

			var distanceFromTarget = Vector3.Distance(targetPos, point);
			// Alpha is 0 within 2 units of either end and reaches 1 beyond 12, which fades both
			// tips; the UV's y is the distance along the line.
			var alpha = Mathf.Clamp01((distanceFromTarget - 2) * 0.1f);
			alpha *= Mathf.Clamp01((alongEdge - 2) * 0.1f);
			colors.Add(new Color(1, 1, 1, alpha));

			uvs.Add(new Vector2(0.5f, alongEdge));

			if(i > 0) {
				indices.Add(i - 1);
				indices.Add(i);
			}

			if(end) {
				break;
			}
		}

		mesh.Clear();
		mesh.SetVertices(vertices);
		mesh.SetColors(colors);
		mesh.SetUVs(0, uvs);
		mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
		mesh.UploadMeshData(false);

		Graphics.DrawMesh(mesh, Matrix4x4.identity, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.verticalPathMaterial, 0, null, 0, materialProperties);
	}

	/// <summary>
	/// Each naval and warship type returns after its own update; the rest falls through to the
	/// generic range check.
	/// </summary>
	internal void ClientUpdate() {
		if(type == Type.WarshipModule) {
			UpdateWarship();
			return;
		}

		if(type == Type.NavalFighter) {
			UpdateNavalFighter();
			return;
		}

		if(type == Type.NavalBomber || type == Type.NavalTorpedoBomber) {
			if(unit.prototype.watercraftType == WatercraftType.AircraftCarrier) {
				UpdateCarrier();
			} else if(type == Type.NavalBomber) {
				UpdateNavalBomber();
			} else if(type == Type.NavalTorpedoBomber) {
				UpdateNavalTorpedoBomber();
			}
			return;
		}

		if(targetUnit) {
			targetPos = targetUnit.ServerPosition;
		}

		// Nothing is shown without a weapon, while disabled, when aiming at the unit's own
		// position, at itself or at its owner, or for neutral units.
		if(weapon == null || !enabled || targetPos == unit.ServerPosition || targetUnit == unit || (unit.ownerUnit && targetUnit == unit.ownerUnit) || unit.IsNeutral()) {
			SetAreaDecalEnabled(false);
			return;
		}

		if(targetPos != lastTargetPos || unit.ServerPosition != lastUnitPos) {
			var adjusted = false;
			// Each feedback for the same building adds itself to the manager's list, and the
			// list's length before that picks the gunner slot: the first gets the nearest usable
			// slot, the second the next. With more feedbacks than slots, adjusted stays false and
			// expectedUnitPos is not updated here.
			if(unit.IsInBuilding()) {
				var buildingFeedback = unit.ownerUnit.feedback as BuildingFeedback;
				if(buildingFeedback.gunners == null || buildingFeedback.gunners.Count == 0) {
					// Returning before the last positions are stored means the rebuild is tried
					// again on the next call, and nothing is drawn in this call.
					return;
				}

				var gunners = new List<BuildingFeedback.GunnerPos>(buildingFeedback.gunners);
				if(buildingFeedback.unit.GetUnitType() != UnitType.Trench) {
					// Outside trenches, slots facing more than 50° away from the target are
					// dropped.
					gunners.RemoveAll(gp => { return Vector3.Angle((Vec2)gp.transform.forward, (Vec2)(targetPos - gp.transform.position)) > 50; });
				}

				gunners.Sort((x, y) => {
					var offset = x.transform.position - targetPos;
					var sqrDist = offset.sqrMagnitude;
					return sqrDist.CompareTo((y.transform.position - targetPos).sqrMagnitude);
				});

				int index = 0;
				List<UnitRangeFeedback> feedback;
				if(MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.buildingCrewFeedbacks.TryGetValue(buildingFeedback, out feedback)) {
					index = feedback.Count;
				} else {
					feedback = new List<UnitRangeFeedback>();
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.buildingCrewFeedbacks.Add(buildingFeedback, feedback);
				}

				BuildingFeedback.GunnerPos gunnerPos = null;
				if(index < gunners.Count) {
					gunnerPos = gunners[index];
					adjusted = true;
				}
				feedback.Add(this);

				if(gunnerPos != null) {
					expectedUnitPos = gunnerPos.transform.position;
				}
			}

			// Starts from the current unit's squared distance and keeps a candidate only if it is
			// strictly closer and has the resource, so ties keep the current unit; crews of
			// selected buildings are tested one by one.
			if(isSingleType) {
				var minDist = (unit.ServerPosition - targetPos).sqrMagnitude;
				foreach(var selectedUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
					List<Unit> unitsToTest = null;
					if(selectedUnit.IsBuilding()) {
						unitsToTest = selectedUnit.GetCrewUnits();
					} else {
						unitsToTest = new List<Unit>();
						unitsToTest.Add(selectedUnit);
					}

					foreach(var unitToTest in unitsToTest) {
						if(!CanUnitHandleCommand(unitToTest)) {
							continue;
						}

						var testDist = (unitToTest.ServerPosition - targetPos).sqrMagnitude;
						if(testDist < minDist) {
							minDist = testDist;
							unit = unitToTest;
						}
					}
				}
			}

			var max = weapon.MaxRange;
			var min = weapon.weaponInfo.minRange;

			var dist = Vector3.Distance(targetPos, unit.IsInBuilding() ? expectedUnitPos : unit.ServerPosition);
			// Infantry always count as able to fire without moving.
			var inRangeWithoutMove = unit.GetUnitType() == UnitType.Infantry || weapon.CanHandleTargetWithoutMove(targetPos);
			var inRange = min <= dist && dist <= max;

			// Three tiers follow: can shoot now, can shoot after moving or turning, or restricted.
			var stateResolved = false;
			if(inRange && inRangeWithoutMove) {
				// Inside a building, the shoot-now look needs an assigned gunner slot.
				if(!unit.IsInBuilding() || adjusted) {
					if(areaDecal != null) {
						if(type == Type.ArtilleryStrike) {
							areaDecal.material = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeAreaArtilleryStrikeDecalMaterial;
						} else if(type == Type.WarshipFlak) {
							areaDecal.material = null;
						} else if(type != Type.Attack) {
							areaDecal.material = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeAreaDecalMaterial;
						} else {
							areaDecal.material = null;
						}
					}


					if(markerMesh != null) {
						markerMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.centralMarkerMaterial;
					}

					if(GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.On) {
						if(type == Type.ArtilleryStrike) {
							trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeArtilleryStrikeTrajectoryMaterial;
						} else if(type == Type.WarshipFlak) {
							trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeFlakTrajectoryMaterial;
						} else {
							trajectoryMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeTrajectoryMaterial;
						}
					} else {
						trajectoryMaterial = null;
					}
					ghostMaterial = null;
					movePathMaterial = type == Type.WarshipFlak ? MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.verticalPathMaterial : null;
					this.targetState = TargetState.CanShoot;
					isRestricted = false;
					stateResolved = true;
				}
			}

			if(!stateResolved && !unit.IsInBuilding()) {
				// canFire is true only when the range fits and just the angle is off, so a turn
				// would be enough and the in-range materials are used.
				if((unit.CanMove() && inRange && !inRangeWithoutMove) || unit.CanIndependentlyMove()) {
					var canFire = inRange && !inRangeWithoutMove;
					if(areaDecal != null) {
						if(type != Type.Attack) {
							areaDecal.material = (canFire ? MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeAreaDecalMaterial : MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeAreaDecalMaterial);
						} else {
							areaDecal.material = null;
						}
					}

					if(GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.On) {
						trajectoryMaterial = (canFire ? MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeTrajectoryMaterial : MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeTrajectoryMaterial);
						ghostMaterial = (canFire ? MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.inRangeGhostMaterial : MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeGhostMaterial);
					} else {
						trajectoryMaterial = null;
						ghostMaterial = null;
					}

					if(inRange) {
						targetState = TargetState.OutOfAngle;
						movePathMaterial = null;
					} else if(dist < min) {
						targetState = TargetState.TooClose;
						movePathMaterial = null;
					} else {
						targetState = TargetState.OutOfRange;
						movePathMaterial = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.outOfRangeMovePathMaterial;
					}

					markerMaterial = null;
					isRestricted = false;
					stateResolved = true;
				}
			}

			// Fallback: all lines and the ghost are hidden and the decal shows the restricted
			// material.
			if(!stateResolved) {
				if(areaDecal != null) {
					areaDecal.material = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.restrictedRangeAreaDecalMaterial;
				}
				trajectoryMaterial = null;
				ghostMaterial = null;
				movePathMaterial = null;
				markerMaterial = null;

				if(inRange) {
					targetState = TargetState.OutOfAngle;
				} else if(dist < min) {
					targetState = TargetState.TooClose;
				} else {
					targetState = TargetState.OutOfRange;
				}

				isRestricted = true;
			}

			// Example: unit at (0,0,0), target at (100,0,0), OutOfRange with FightingRange 60
			// gives a ghost at (40,0,0) before ground alignment; OutOfAngle keeps the current
			// position.
			if(!unit.IsInBuilding()) {
				expectedUnitPos = unit.ServerPosition;
				if(targetState != TargetState.CanShoot) {
					if(targetState == TargetState.TooClose) {
						expectedUnitPos = TerrainManager.AlignToGroundOrWater(targetPos + (unit.ServerPosition - targetPos).normalized * weapon.MinFightingRange, 0);
					} else if(targetState == TargetState.OutOfRange) {
						expectedUnitPos = TerrainManager.AlignToGroundOrWater(targetPos + (unit.ServerPosition - targetPos).normalized * weapon.FightingRange, 0);
					}
				}
			}

			var shootVec = targetPos - expectedUnitPos;
			var shootLength = shootVec.magnitude;
			direction = shootVec.normalized;

			var unitType = unit.GetUnitType();
			var subtype = unit.prototype.subtype;
			var offsetY = 0f;
			// Launch height depends on the unit type, with towed guns lower; unlisted types launch
			// from the ground.
			switch(unitType) {
				case UnitType.Armor:
					if(subtype == Subtype.TowedAntiTank || subtype == Subtype.TowedArtillery) {
						offsetY = 0.7f;
					} else {
						offsetY = 1.8f;
					}
					break;
				case UnitType.Infantry:
				case UnitType.Vehicle:
					offsetY = 1.5f;
					break;
			}

			launchPos = expectedUnitPos + MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal(expectedUnitPos) * offsetY;

			UpdateDecals(shootLength, max, min, weapon.gunnerInfo.elevationMin, weapon.gunnerInfo.elevationMax);

			lastUnitPos = unit.ServerPosition;
			lastTargetPos = targetPos;
		}

		UpdateFade();
		DrawMeshes();
	}

	/// <summary>
	/// Updates the decal and rebuilds the trajectory, move-path and marker meshes; each mesh is
	/// rebuilt only while its material is set.
	/// </summary>
	void UpdateDecals(float shootLength, float maxRange, float minRange, float elevationMin, float elevationMax) {
		if(areaDecal != null) {
			areaDecal.position = (Vec2)targetPos;
			float weaponScatter = weapon.Scatter;
			var scatter = Mathf.Max(weaponScatter, MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.restrictedRangeAreaDecalRadius);
			var shootProgress = Mathf.Max(shootLength - weapon.weaponInfo.minRange, 0) / (maxRange - minRange);
			var decalScatter = Mathf.Min(weapon.weaponInfo.minScatter, weaponScatter);
			float value;
			if(isRestricted) {
				value = MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.restrictedRangeAreaDecalRadius;
				SetAreaDecalEnabled(true);
			} else {
				// The radius grows from the smaller scatter toward Scatter as the shot gets
				// longer: with range 0–100, a shot of 50, minScatter 4 and Scatter 10, value is 7
				// and the scale is 7/10 when the restricted radius is below 10.
				value = Mathf.Max(2, decalScatter + shootProgress * (weaponScatter - decalScatter));
				// The decal is hidden while a unit is targeted.
				SetAreaDecalEnabled(targetUnit == null);
			}
			areaDecal.scale = Vector2.one * (value / scatter);
		}

		if(trajectoryMaterial) {
			var projectile = weapon.weaponInfo.projectiles[0];

			// Uses the first projectile; the result gives the vertical speed and gravity for the
			// arc.
			var trajectory = ServerProjectile.CalculateTrajectory(launchPos, targetPos, elevationMin, elevationMax, projectile.speed, projectile.baseGravity);

			var inverseWindVelocity = ((Vec2)direction).normalized;
			var windVelocity = new Vector3(inverseWindVelocity.x * projectile.speed, trajectory.vSpeed, inverseWindVelocity.z * projectile.speed);

			var offset = 0.05f;
			// Samples every 0.05 s for up to 30 s, at most 600 points, stopping at the first point
			// whose horizontal distance from launch reaches the target's.
			var totaltime = 30f;

			List<Vector3> vertices = new List<Vector3>();
			List<Color> colors = new List<Color>();
			List<Vector2> uvs = new List<Vector2>();
			List<int> indices = new List<int>();

			int index = 0;
			float time;
			for(time = 0f; time < totaltime; time += offset) {
				var point = launchPos + (windVelocity * time - Vector3.up * trajectory.gravity * 0.5f * time * time);

				var distanceFromLaunch = Vector3.Distance((Vec2)point, (Vec2)launchPos);
				var distanceFromTarget = Vector3.Distance((Vec2)targetPos, (Vec2)launchPos);
				var crossedTarget = distanceFromLaunch >= distanceFromTarget;
				if(crossedTarget && distanceFromLaunch >= distanceFromTarget) {
					// The crossing sample is snapped onto the target, so the arc ends exactly
					// there.
					point = targetPos;
				}

				vertices.Add(point);
				var distFromEnd = Vector3.Distance(targetPos, point);
				var alpha = Mathf.Clamp01((distFromEnd - 2) * 0.1f);
				alpha *= Mathf.Clamp01((distanceFromLaunch - 2) * 0.1f);
				colors.Add(new Color(1, 1, 1, alpha));
				uvs.Add(new Vector2(0.5f, distanceFromLaunch));

				if(index > 0) {
					indices.Add(index - 1);
					indices.Add(index);
				}
				index++;
				if(crossedTarget) {
					break;
				}
			}

			trajectoryMesh.Clear();
			trajectoryMesh.SetVertices(vertices);
			trajectoryMesh.SetColors(colors);
			trajectoryMesh.SetUVs(0, uvs);
			trajectoryMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
			trajectoryMesh.UploadMeshData(false);
		}

		if(movePathMaterial) {
			var vertices = new List<Vector3>();
			var colors = new List<Color>();
			var uvs = new List<Vector2>();
			var indices = new List<int>();

			const float step = 1;

			// For WarshipFlak the path is a vertical line from the ground or water under centerPos
			// up to centerPos; otherwise it runs from the unit to expectedUnitPos, with each
			// sample placed on the ground.
			var p = type == Type.WarshipFlak ? centerPos : expectedUnitPos;
			var sp = type == Type.WarshipFlak ? TerrainManager.AlignToGroundOrWater(p, 0.1f) : unit.ServerPosition;
			var unitRangePath = p - sp;
			var unitMoveDirection = unitRangePath.normalized;
			var unitMoveLength = unitRangePath.magnitude;

			for(int i = 0; ; i++) {
				var alongEdge = (float)i * step;
				var end = false;
				if(alongEdge > unitMoveLength) {
					end = true;
					alongEdge = unitMoveLength;
				}

				var point = sp + unitMoveDirection * alongEdge;
				if(type != Type.WarshipFlak) {
					point = TerrainManager.AlignToGroundOrWater(point, 0.1f);
				}
				vertices.Add(point);

				var distanceFromTarget = Vector3.Distance(p, point);
				var alpha = Mathf.Clamp01((distanceFromTarget - 2) * 0.1f);
				alpha *= Mathf.Clamp01((alongEdge - 2) * 0.1f);
				colors.Add(new Color(1, 1, 1, alpha));

				uvs.Add(new Vector2(0.5f, alongEdge));

				if(i > 0) {
					indices.Add(i - 1);
					indices.Add(i);
				}

				if(end) {
					break;
				}
			}

			movePathMesh.Clear();
			movePathMesh.SetVertices(vertices);
			movePathMesh.SetColors(colors);
			movePathMesh.SetUVs(0, uvs);
			movePathMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
			movePathMesh.UploadMeshData(false);
		}

		if(markerMaterial && markerMesh) {
			var vertices = new List<Vector3>();
			var colors = new List<Color>();
			var uvs = new List<Vector2>();
			var indices = new List<int>();

			// Half-size 2×Scatter, so Scatter 5 gives a square 20 wide on each side of centerPos,
			// 40 in all.
			var sizeOfBox = (2 * weapon.Scatter);

			var topLeft = centerPos + new Vector3(-1, 0, -1) * sizeOfBox;
			var topRight = centerPos + new Vector3(1, 0, -1) * sizeOfBox;
			var bottomRight = centerPos + new Vector3(1, 0, 1) * sizeOfBox;
			var bottomLeft = centerPos + new Vector3(-1, 0, 1) * sizeOfBox;

			vertices.Add(topLeft);
			vertices.Add(topRight);
			vertices.Add(bottomRight);
			vertices.Add(bottomLeft);

			uvs.Add(new Vector2(0, 0));
			uvs.Add(new Vector2(0, 1));
			uvs.Add(new Vector2(1, 1));
			uvs.Add(new Vector2(1, 0));

			indices.Add(3);
			indices.Add(2);
			indices.Add(1);
			indices.Add(0);

			markerMesh.Clear();
			markerMesh.SetVertices(vertices);
			markerMesh.SetColors(colors);
			markerMesh.SetUVs(0, uvs);
			markerMesh.SetIndices(indices.ToArray(), MeshTopology.Quads, 0);
			markerMesh.UploadMeshData(false);
		}
	}

	/// <summary>
	/// Materials act as visibility switches: setting one to null hides that piece; all pieces share
	/// materialProperties, so the fade alpha applies to each.
	/// </summary>
	void DrawMeshes() {
		if(trajectoryMaterial && trajectoryMesh) {
			Graphics.DrawMesh(trajectoryMesh, Matrix4x4.identity, trajectoryMaterial, 0, null, 0, materialProperties);
		}

		if(ghostMaterial) {
			Ghost.DrawGhost(unit.serverUnit, expectedUnitPos, direction, ghostMaterial, materialProperties);
		}

		if(movePathMaterial && movePathMesh) {
			Graphics.DrawMesh(movePathMesh, Matrix4x4.identity, movePathMaterial, 0, null, 0, materialProperties);
		}

		if(markerMaterial && markerMesh) {
			Graphics.DrawMesh(markerMesh, Matrix4x4.identity, markerMaterial, 0, null, 0, materialProperties);
		}
	}
}
