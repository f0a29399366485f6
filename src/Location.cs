
/*
 * Marks a 10 by 10 local square, scaled and rotated by its transform, and reports units crossing
 * it. Awake caches the transform, and ServerStart hides the meshes and sizes one counter per
 * PlayerId. While activeLocation is set, each ServerUpdate recounts qualifying units inside per
 * player and toggles this location's bits in each unit's locationMask as the unit enters or
 * leaves. It then tells Mission about entries before exits, and inactive locations answer
 * membership queries from geometry.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

[ExecuteInEditMode]
[SelectionBase]
public class Location : MonoBehaviour {
    public enum LineType { }
    public bool activeLocation;

	/// <summary>
	/// Bits this location sets in a unit's locationMask while the unit is inside.
	/// </summary>
	[KiteSerializer.Transient]
	internal ulong locationMask;
	[KiteSerializer.Transient]
    internal Rect rect;
	[KiteSerializer.Transient]
    internal MeshRenderer[] meshRenderers;
	[KiteSerializer.Transient]
    internal string locationName;
	[KiteSerializer.Transient]
    internal Vector3 position;
	[KiteSerializer.Transient]
    internal Quaternion rotation;
	[KiteSerializer.Transient]
    private Matrix4x4 worldToLocalMatrix;
	[KiteSerializer.Transient]
    private Matrix4x4 localToWorldMatrix;

    internal List<int> playerUnitNum = new List<int> ();

	[KiteSerializer.Transient]
	private List<ServerUnit> enteredUnits = new List<ServerUnit> ();
	[KiteSerializer.Transient]
	private List<ServerUnit> leftUnits = new List<ServerUnit> ();

    public void Awake() {
        // Axis-aligned bounds from position and scale only: a scale x of 4 spans 20 units on each
        // side. Rotation is ignored here, unlike in IsInLocation.
        rect = new Rect () { xMin = transform.position.x - 5.0f * transform.localScale.x, xMax = transform.position.x + 5.0f * transform.localScale.x, yMin = transform.position.z - 5.0f * transform.localScale.z, yMax = transform.position.z + 5.0f * transform.localScale.z };
        meshRenderers = GetComponentsInChildren<MeshRenderer> ();
        position = transform.position;
        rotation = transform.rotation;
        // The matrices are captured once, so later moves of the transform don't change membership
        // tests.
        worldToLocalMatrix = transform.worldToLocalMatrix;
        localToWorldMatrix = transform.localToWorldMatrix;
    }

    public void Start () {
        locationName = name;
    }
    internal void ServerStart () {
        ShowLocation(false);
        // Indexed by the numeric value of PlayerId, one slot per enum value.
        for (int i=0, len = System.Enum.GetValues (typeof (PlayerId)).Length; i<len; i++) {
            playerUnitNum.Add (0);
        }
    }

    internal void ShowLocation (bool state) {
        foreach (var meshRenderer in meshRenderers) {
            meshRenderer.enabled = state;
        }
    }

    public void ServerUpdate () {
        if ( !activeLocation){
            return;
        }
        UpdateLocation ();
    }

    internal int GetPlayerUnitNum (PlayerId player) {
        return playerUnitNum[(int)player];
    }

    internal bool IsInLocation (ServerUnit unit) {
        if (activeLocation) {
            // Active locations answer from the mask written during the last update, not from the
            // current position.
            return (unit.locationMask & locationMask) != 0;
        } else {
            return IsInLocation (unit.ServerPosition);
        }
    }

    internal bool IsInLocation (Vector3 position) {
        // Both local axes must lie strictly within 5, matching the corners built by
        // GetWorldSpaceCorners.
        var localPosition = (Vec2)worldToLocalMatrix.MultiplyPoint3x4 (position);
        return Mathf.Abs(localPosition.x) < 5.0f && Mathf.Abs(localPosition.z) < 5.0f;
    }

    internal Vector3[] GetWorldSpaceCorners () {
        Vector3[] corners = new Vector3[4];
        float xz = 5.0f;
        corners[0] = localToWorldMatrix.MultiplyPoint3x4 (new Vector3 (-1, 0, -1) * xz);
        corners[1] = localToWorldMatrix.MultiplyPoint3x4 (new Vector3 (-1, 0, 1) * xz);
        corners[2] = localToWorldMatrix.MultiplyPoint3x4 (new Vector3 (1, 0, 1) * xz);
        corners[3] = localToWorldMatrix.MultiplyPoint3x4 (new Vector3 (1, 0, -1) * xz);
        return corners;
    }

    void UpdateLocation () {

        for (int i = 0, len = playerUnitNum.Count; i < len; i++) {
            playerUnitNum[i] = 0;
        }

		enteredUnits.Clear ();
		leftUnits.Clear ();

        for (int i = 0, len = GameLogic.instance.activeServerUnits.Count; i < len; i++) {
            var unit = GameLogic.instance.activeServerUnits[i];
            // Only ownerless, living units outside these categories are counted or tracked.
            if (!unit.HasOwner () && !unit.isDead && !unit.IsNeutralTarget () && !unit.IsSupplyDepot () && !unit.IsExplosive () && !unit.IsDestroyableObject()) {
                var locationState = IsInLocation (unit.ServerPosition);
                if (locationState) {
                    playerUnitNum[(int)unit.state.player]++;
                }
                // Units idle after a Stop command are counted, but their mask stays unchanged, so
                // their enter or leave event waits until they are no longer idle.
                if (unit.IsIdle(UnitCommandType.Stop)) {
                    continue;
                }

                var previousLocationState = (unit.locationMask & locationMask) != 0;

                if (locationState && !previousLocationState) {
					enteredUnits.Add (unit);
					// Add and subtract run only on a change of state, so the bits are never added
					// twice or removed when absent.
					unit.locationMask += locationMask;
                } else if (!locationState && previousLocationState) {
					leftUnits.Add (unit);
					unit.locationMask -= locationMask;
                }
            }
        }

		for (int i = 0, len = enteredUnits.Count; i < len; i++) {
			Mission.instance.UnitEnteredLocation (locationName, enteredUnits [i]);
			// A handler may deactivate the location, and the remaining events, including every
			// leave event, are then dropped.
			if (!activeLocation) {
				return;
			}
		}

		for (int i = 0, len = leftUnits.Count; i < len; i++) {
			Mission.instance.UnitLeftLocation (locationName, leftUnits [i]);
			if (!activeLocation) {
				return;
			}
		}
    }
}
