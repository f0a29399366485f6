/*
 * Client-side visuals for a zeppelin unit: a hit box built from a child mesh collider, two team
 * plates and a shared tint material. ClientStart builds the hit box, pins the server model's
 * elevation to the current height, clones the plate and tint materials, and hides the plates.
 * ClientUpdate shows the owning team's plate once capture state reaches 1 and tints the shared
 * material by reinforcement group. EditorUpdate repeats the material setup to preview outside play
 * mode.
 */
using System;
using Kite;
using UnityEngine;

public class ZeppelinFeedback : UnitFeedbackBase
{
    private static Profiler.Section profileClientUpdate = new Profiler.Section("ZeppelinFeedback.ClientUpdate", Profiler.Frame.Client);

    private Renderer team1Plate;
    private Renderer team2Plate;
    private Material coloredMaterial;
    /// <summary>
    /// A palette indexed by reinforcementGroupIndex modulo its length.
    /// </summary>
    public Color[] colors;

    /// <summary>
    /// Built from the last "p_" child that has a MeshCollider. It stays null if there is none, and
    /// GetUnitSpaceCenter then falls back to the base class.
    /// </summary>
    private HitBox proxy;

    internal override HitProxy hitProxy
    {
        get
        {
            return proxy;
        }
    }

    internal override void ClientStart()
    {
        // Matching colliders are moved to the "Ghosts" layer.
        var ghostsLayer = LayerMask.NameToLayer("Ghosts");
        foreach (var t in transform.GetComponentsInChildren<Transform>())
        {
            if (t.name.StartsWith("p_"))
            {
                var meshCol = t.GetComponent<MeshCollider>();
                if (meshCol)
                {
                    meshCol.gameObject.layer = ghostsLayer;

                    // Offset and rotation are stored relative to the unit's server pose at start,
                    // and bounds come from the mesh's local bounds.
                    proxy = new HitBox
                    {
                        bounds = meshCol.sharedMesh.bounds,
                        offset = t.position - unit.ServerPosition,
                        rotation = t.rotation * Quaternion.Inverse(unit.ServerRotation)
                    };
                }
            }
        }

        var serverModel = unit.serverUnit.serverModel as MinimalServerModel;
        // Fixes the elevation to the model's current height, except while a save game loads.
        if (serverModel != null && !MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame)
        {
            serverModel.expliciteElevation = true;
            serverModel.elevation = transform.position.y;
        }

        InitRenderers();

        ShowPlates(false, false);
    }

    private void InitRenderers()
    {
        var renderers = GetComponentsInChildren<Renderer>(true);

        foreach (var r in renderers)
        {
            if (r.name == "decal_no1")
            {
                team1Plate = r;
                // Cloned so that plate colour changes affect only this unit.
                team1Plate.sharedMaterial = new Material(team1Plate.sharedMaterial);
            }

            if (r.name == "decal_no2")
            {
                team2Plate = r;
                team2Plate.sharedMaterial = new Material(team2Plate.sharedMaterial);
            }

            var materials = r.sharedMaterials;
            for (int j = 0, n = materials.Length; j < n; ++j)
            {
                if (materials[j] && materials[j].name.EndsWith("_code"))
                {
                    // One clone is shared by every "_code" slot on every renderer of this unit, so
                    // a single colour assignment tints them all.
                    if (!coloredMaterial)
                    {
                        coloredMaterial = new Material(materials[j]);
                        coloredMaterial.name += "_Colored";
                    }
                    materials[j] = coloredMaterial;
                }
            }
            // Renderer.sharedMaterials returns a copy of the array, so the edited array has to be
            // assigned back.
            r.sharedMaterials = materials;
        }
    }

    internal override void ClientUpdate()
    {
        profileClientUpdate.Begin();

        base.ClientUpdate();

        // Below full capture both plates stay hidden. At 1 or above, only the owning team's plate
        // shows.
        if (unit.state.captureState < 1f)
        {
            ShowPlates(false, false);
        }
        else
        {
            ShowPlates(unit.team == TeamId.Team1, unit.team == TeamId.Team2);
        }

        if (unit.unitGroup && unit.unitGroup.reinforcement != ReinforcementType.None)
        {
            coloredMaterial.color = GetColor();
        }

        profileClientUpdate.End();
    }


    protected override Vector3 GetUnitSpaceCenter()
    {
        if (proxy != null)
        {
            return proxy.offset;
        }
        return base.GetUnitSpaceCenter();
    }

    internal Color GetColor()
    {
        var localPlayerTeam = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team;
        // Returns grey when there is no palette or the group's reinforcement was already dispensed
        // for the local player's team. Otherwise, an index of 5 with 4 colours picks colors[1].
        if (colors != null && colors.Length > 0 && !unit.unitGroup.reinforcementDispensed[(int)localPlayerTeam])
        {
            return colors[unit.unitGroup.reinforcementGroupIndex % colors.Length];
        }
        else
        {
            return Color.grey;
        }
    }

    private void ShowPlates(bool team1, bool team2)
    {
        // Falls back to Team1 when no GameLogic instance exists. The local team's plate turns
        // green and the other turns red.
        var localPlayerTeam = MonoBehaviourSingleton<GameLogic>.instance ? MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team : TeamId.Team1;

        if (team1Plate)
        {
            team1Plate.enabled = team1;
            team1Plate.sharedMaterial.color = (localPlayerTeam == TeamId.Team1) ? Color.green : Color.red;
        }

        if (team2Plate)
        {
            team2Plate.enabled = team2;
            team2Plate.sharedMaterial.color = (localPlayerTeam == TeamId.Team2) ? Color.green : Color.red;
        }
    }

    internal override void EditorUpdate()
    {
        base.EditorUpdate();

        // Outside play mode this rebuilds the materials on every editor update and previews the
        // Team1 plate.
        if (!Application.isPlaying)
        {
            InitRenderers();
            ShowPlates(true, false);

            if (coloredMaterial)
            {
                var unitGroup = Utils.FindComponentInHierarchyUp<UnitGroup>(gameObject);
                if (unitGroup)
                {
                    coloredMaterial.color = colors[unitGroup.reinforcementGroupIndex % colors.Length];
                }
            }
        }
    }
}
