/*
 * Draws preview copies of a unit's model by sending every submesh of its prototype's meshes to
 * Graphics.DrawMesh with a material and property block from the caller. The position-based
 * overloads snap the point to water or ground, tilt armor and vehicles to the terrain normal, and
 * scale infantry to 0.78. They then build one placement matrix and pass it to the matrix
 * overloads. Those overloads walk the model's MeshFilters and SkinnedMeshRenderers, filter them by
 * mesh name and draw each one. The ServerUnit path can instead draw a deployable heavy-gun
 * prototype and record where it was placed in InGameUI.
 */
using UnityEngine;
using Kite;

/// <summary>
/// Holds no state of its own; the only shared state it writes is
/// InGameUI.instance.heavyMGGhostPositions.
/// </summary>
public static class Ghost {
    /// <summary>
    /// Uses the position exactly as given, with no terrain snapping or normal tilt, unlike the Vec2
    /// overloads.
    /// </summary>
    public static void DrawGhostToPosition(UnitPrototype prototype, Vector3 position, Vec2 direction, Material material, MaterialPropertyBlock properties) {
        Quaternion yawRot = Quaternion.AngleAxis(Angle.FromDir(direction).degrees, Vector3.up);
        // Infantry are drawn at 0.78 of the model size on every axis; all other types are drawn at
        // full size.
        Matrix4x4 ghostTransform = Matrix4x4.TRS(position, yawRot, prototype.type == UnitType.Infantry ? 0.78f * Vector3.one : Vector3.one);

		DrawGhost(prototype, ghostTransform, material, properties);
    }

    /// <summary>
    /// Converts the direction to degrees and defers to the yaw overload, so terrain alignment
    /// applies.
    /// </summary>
    public static void DrawGhost(ServerUnit unit, Vec2 position, Vec2 direction, Material material, MaterialPropertyBlock properties) {
        DrawGhost(unit, position, Angle.FromDir(direction).degrees, material, properties);
    }

    // Draws a ghost for a unit at a given position with a given yaw.
	public static void DrawGhost(ServerUnit unit, Vec2 position, float yawDegrees, Material material, MaterialPropertyBlock properties) {
        Quaternion yawRot = Quaternion.AngleAxis(yawDegrees, Vector3.up);
        // The surface type at the point picks the vertical snap: a water point goes to the water
        // surface, and any other point goes to the ground.
        SurfaceTypes.TerrainType terrain = TerrainManager.Instance.GetSurfaceInfo((Vector3)position, true).terrain;
        Vector3 groundPos;
		if (TerrainTypeHelper.IsWater(terrain)) {
			groundPos = TerrainManager.AlignToWater(position, 0);
		} else {
			// Don't want this to return water pos. Do it manually
			groundPos = TerrainManager.AlignToGround(position, 0);
			// Only armor and vehicles tilt with the slope; infantry and other types stay upright
			// on slopes.
			if (unit.prototype.type == UnitType.Armor || unit.prototype.type == UnitType.Vehicle) {
				// Align to a ground normal
	            Vector3 normal;
	            // Sample
	            normal = TerrainManager.Instance.SampleNormal((Vec2)groundPos);
	            Quaternion alignToNormal = Quaternion.FromToRotation(Vector3.up, normal);
	            // The yaw is applied first and then tilted, so the unit's up axis follows the
	            // ground normal; on flat ground the normal is up and the tilt is identity.
	            yawRot = alignToNormal * yawRot;
			}
        }
		Matrix4x4 ghostTransform = Matrix4x4.TRS(groundPos, yawRot, unit.prototype.type == UnitType.Infantry ? 0.78f * Vector3.one : Vector3.one);

		DrawGhost(unit, ghostTransform, material, properties);
    }

    /// <summary>
    /// Mirrors the ServerUnit overload but keys every decision on the prototype and passes the
    /// result to the prototype matrix overload.
    /// </summary>
    public static void DrawGhost(UnitPrototype prototype, Vec2 position, float yawDegrees, Material material, MaterialPropertyBlock properties) {
        Quaternion yawRot = Quaternion.AngleAxis(yawDegrees, Vector3.up);
        SurfaceTypes.TerrainType terrain = TerrainManager.Instance.GetSurfaceInfo((Vector3)position, true).terrain;
        Vector3 groundPos;
        if (TerrainTypeHelper.IsWater(terrain)) {
            groundPos = TerrainManager.AlignToWater(position, 0);

        } else {
            // Don't want this to return water pos. Do it manually
            groundPos = TerrainManager.AlignToGround(position, 0);
            if (prototype.type == UnitType.Armor || prototype.type == UnitType.Vehicle) {
                // Align to a ground normal
                Vector3 normal;
                // Sample
                normal = TerrainManager.Instance.SampleNormal((Vec2)groundPos);
                Quaternion alignToNormal = Quaternion.FromToRotation(Vector3.up, normal);
                yawRot = alignToNormal * yawRot;
            }
        }
        Matrix4x4 ghostTransform = Matrix4x4.TRS(groundPos, yawRot, prototype.type == UnitType.Infantry ? 0.78f * Vector3.one : Vector3.one);

        DrawGhost(prototype, ghostTransform, material, properties);
    }

    /// <summary>
    /// Column 3 of the placement matrix is its translation, which is why that column is stored as
    /// the ghost's position.
    /// </summary>
    public static void DrawGhost(ServerUnit unit, Matrix4x4 unitTransform, Material material, MaterialPropertyBlock properties) {
        UnitPrototype prototype = null;
        // When the unit carries a heavy gun and the deploy command is selected, the deployable gun
        // is drawn instead of the unit. The position is stored or overwritten on every call, so
        // the dictionary keeps the most recent placement.
        if (unit.state.resources.heavyGun != 0 && GameInput.instance.selectedCommand == UnitCommandType.DeployHeavyGun) {
            // Get the prototype to draw to show positioning
            ServerHeavyGunDeployer hdg = unit.TryGetHeavyGunDeployerWeapon();
            if (hdg != null)
                prototype = hdg.GetDeployableUnitPrototype();

            // Store the position where the ghost is currently placed so it can be used upon deployment
            if (!InGameUI.instance.heavyMGGhostPositions.ContainsKey(unit))
                InGameUI.instance.heavyMGGhostPositions.Add(unit, unitTransform.GetColumn(3));
            else
                InGameUI.instance.heavyMGGhostPositions[unit] = unitTransform.GetColumn(3);
        } else
            prototype = unit.prototype;

		// Only the heavy-gun branch can leave prototype null, when the deployer weapon is missing;
		// nothing is drawn then.
		if (prototype == null)
			return;
		// Passing true includes inactive children, so hidden parts are also considered; only the
		// name checks below decide what is shown.
		MeshFilter[] meshFilters = prototype.feedback.model.GetComponentsInChildren<MeshFilter>(true);
		for (int i = 0; i < meshFilters.Length; ++i) {
			MeshFilter mf = meshFilters[i];
			// Unity's object bool conversion skips filters whose mesh is missing or destroyed.
			if (!mf.sharedMesh) {
				continue;
			}
			string meshName = mf.sharedMesh.name;
			if (!IsDrawableMesh(meshName, unit)) {
				continue;
			}
			// Don't draw the decoy pontoons when not in water
            if (meshName == "Pontoons" && !TerrainManager.Instance.IsWater(GameInput.instance.currentTerrainPos, true))
                continue;
            // Draw the ghost
            DrawGhostMesh(mf.sharedMesh, unitTransform * mf.transform.localToWorldMatrix, material, properties);
		}

		SkinnedMeshRenderer[] skinnedMeshRenderers = prototype.feedback.model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
		for (int i = 0; i < skinnedMeshRenderers.Length; ++i) {
			SkinnedMeshRenderer smr = skinnedMeshRenderers[i];
			if (!smr.sharedMesh) {
				continue;
			}
			// Infantry skinned meshes skip the name filter. Their child x and z translation (m03,
			// m23) is zeroed while the height is kept, so the body sits on the placement point
			// horizontally wherever the child sits in the prefab.
			if (prototype.type == UnitType.Infantry) {
					Matrix4x4 childTransform = smr.transform.localToWorldMatrix;
					childTransform.m03 = 0;
					childTransform.m23 = 0;
					DrawGhostMesh(smr.sharedMesh, unitTransform * childTransform, material, properties);
			} else {
				string meshName = smr.sharedMesh.name;
				if (!IsDrawableMesh(meshName, unit)) {
					continue;
				}
                DrawGhostMesh(smr.sharedMesh, unitTransform * smr.transform.localToWorldMatrix, material, properties);
			}
		}
    }

    /// <summary>
    /// Has no heavy-gun swap and no pontoon check; name filtering comes from prototype fields
    /// instead of live unit state.
    /// </summary>
    public static void DrawGhost(UnitPrototype prototype, Matrix4x4 unitTransform, Material material, MaterialPropertyBlock properties) {
		MeshFilter[] meshFilters = prototype.feedback.model.GetComponentsInChildren<MeshFilter>(true);
		for (int i = 0; i < meshFilters.Length; ++i) {
			MeshFilter mf = meshFilters[i];
			if (!mf.sharedMesh) {
				continue;
			}
			string meshName = mf.sharedMesh.name;
			if (!IsDrawableMesh(meshName, prototype)) {
				continue;
			}
            DrawGhostMesh(mf.sharedMesh, unitTransform * mf.transform.localToWorldMatrix, material, properties);
		}

		SkinnedMeshRenderer[] skinnedMeshRenderers = prototype.feedback.model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
		for (int i = 0; i < skinnedMeshRenderers.Length; ++i) {
			SkinnedMeshRenderer smr = skinnedMeshRenderers[i];
			if (!smr.sharedMesh) {
				continue;
			}
			if (prototype.type == UnitType.Infantry) {
					Matrix4x4 childTransform = smr.transform.localToWorldMatrix;
					childTransform.m03 = 0;
					childTransform.m23 = 0;
					DrawGhostMesh(smr.sharedMesh, unitTransform * childTransform, material, properties);
			} else {
				string meshName = smr.sharedMesh.name;
				if (!IsDrawableMesh(meshName, prototype)) {
					continue;
				}
                DrawGhostMesh(smr.sharedMesh, unitTransform * smr.transform.localToWorldMatrix, material, properties);
			}
		}
    }

    // Ah, the joys of using strings to encode what should be boolean state.
	private static bool IsDrawableMesh(string meshName, ServerUnit unit) {
		// Matching is case-sensitive and uses substrings, so a mesh named "hull_armor_camo" needs
		// both armor and camouflage to pass. Names containing "wreck" or starting with "p_" are
		// never drawn.
		if (meshName.Contains("wreck") || meshName.StartsWith("p_")) {
			return false;
		}
		// Either armor flag on the unit state is enough to show armor meshes.
		if (meshName.Contains("armor") && !unit.state.armor && !unit.state.armor2) {
			return false;
		}
		if (meshName.Contains("camo") && !unit.state.camouflage) {
			return false;
		}
		if (meshName.Contains("elite") && !unit.state.elite) {
			return false;
		}
		return true;
	}

    /// <summary>
    /// Answers from the prototype alone: armor shows only for the Armor type, camo only for the
    /// CamouflagedVehicle detection type, and elite only when canBeElite is set.
    /// </summary>
    private static bool IsDrawableMesh(string meshName, UnitPrototype prototype) {
        if (meshName.Contains("wreck") || meshName.StartsWith("p_"))
            return false;
        if (meshName.Contains("armor") && prototype.type != UnitType.Armor)
            return false;
        if (meshName.Contains("camo") && !(prototype.detectionType == DetectionType.CamouflagedVehicle))
            return false;
        if (meshName.Contains("elite") && !prototype.canBeElite)
            return false;
        return true;
    }

    /// <summary>
    /// Each submesh is drawn with the same material on layer 0 for all cameras (null camera).
    /// Graphics.DrawMesh draws only for the current frame, so callers must call it again every
    /// frame to keep the ghost visible.
    /// </summary>
    private static void DrawGhostMesh(Mesh mesh, Matrix4x4 meshTransform, Material material, MaterialPropertyBlock properties) {
		for (int i = 0; i < mesh.subMeshCount; ++i) {
            Graphics.DrawMesh(mesh, meshTransform, material, 0, null, i, properties);
		}
    }
}
