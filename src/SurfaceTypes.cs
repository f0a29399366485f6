/*
 * Holds one tunable SurfaceType record per kind of ground and gives access to them by TerrainType.
 * Unity serializes the named fields of the asset. After each load, OnAfterDeserialize gathers
 * those same objects into surfaceTypes in enum order, so surfaceTypes[(int)t] yields the record
 * for t. The static instance property reads the copy held by MetaGame.
 */
using System;
using UnityEngine;

public class SurfaceTypes : ScriptableObject, ISerializationCallbackReceiver {
    [Serializable]
    public class SurfaceType {
        public string name;
        public Color32 color;
        public BlockMap.EBlockFlag movementFlags;
        /// <summary>
        /// Set from data and not checked against the record's position in surfaceTypes, so it can
        /// disagree with the index the record is found at.
        /// </summary>
        public TerrainType terrain;

        /// <summary>
        /// The vehicle entry and sink levels are limited to values from -3 up to 0, while the stuck
        /// level may go as low as -15.
        /// </summary>
        public UnitState.SinkState sinkMode;
        [Range(-3, 0)]
        public float vehicleSinkEntryLevel;
        [Range(-3, 0)]
        public float vehicleSinkLevel;
        public float vehicleImmerseTime;
        public float vehicleSinkTime;
        [Range(0f, 1f)]
        public float trackDampingDiffuse = 1;
        [Range(0f, 1f)]
        public float trackDampingNormal = 1;
        [Range(0.00f, 1f)]
        public float noiseStrength = 0.1f;
        [Range(0, 5f)]
        public float noiseTiling = 1;
        [Range(-15f, 0f)]
        public float vehicleStuckLevel;
        public float vehicleMaxSinkPerFrame = 0.1f;

        [Range(-3, 0)]
        public float infantrySinkEntryLevel;
        [Range(-3, 0)]
        public float infantrySinkLevel;
        public float infantrySinkTime;
        public float infantryMaxSinkPerFrame = 0.1f;
    }

    public static SurfaceTypes instance {
        get { return MetaGame.instance.surfaceTypes; }
    }

    /// <summary>
    /// Not saved but rebuilt at load, so it stays null until OnAfterDeserialize has run; its
    /// elements are the same objects as the named fields, so edits through either path are shared.
    /// </summary>
    [NonSerialized]
    public SurfaceType[] surfaceTypes;

    public SurfaceType field;
    public SurfaceType wheatField;
    public SurfaceType lightVegetation;
    public SurfaceType denseVegetation;
    public SurfaceType dirtRoad;
    public SurfaceType solidRoad;
    public SurfaceType mud;
    public SurfaceType snow;
    public SurfaceType ford;
    public SurfaceType bridge;
    public SurfaceType destroyedVegetation;
    public SurfaceType riverbed;
    public SurfaceType lightRuin;
    public SurfaceType denseRuin;
    public SurfaceType restrictingRuin;
    public SurfaceType infantryOnlyField;
    public SurfaceType shallowMud;
    public SurfaceType ice;
    public SurfaceType mudWithLightVegetation;
    public SurfaceType shallowMudWithLightVegetation;
    public SurfaceType infantryOnlyFord;
    public SurfaceType swamp;
    public SurfaceType swampWithLightVegetation;
    public SurfaceType infantryOnlyLightVegetation;
    public SurfaceType fordWithLightVegetation;
    public SurfaceType roughTerrain;
    public SurfaceType deepSand;
    public SurfaceType oceanFord;
    public SurfaceType oceanDeepWater;
    public SurfaceType oceanInfantryOnlyFord;
    public SurfaceType sailableFord;
    public SurfaceType sailableDeepWater;
    public SurfaceType sailableOceanFord;
    public SurfaceType sailableOceanDeepWater;

    /// <summary>
    /// Nothing to prepare before saving: the named fields are the serialized form, and the array is
    /// derived from them.
    /// </summary>
    public void OnBeforeSerialize() {
    }

    public void OnAfterDeserialize() {
        // The order must match TerrainType exactly: 34 entries, from field at index 0 to
        // sailableOceanDeepWater at 33, matching TerrainType.COUNT. Adding a terrain means adding
        // a field here and an enum value at the same position; otherwise lookups by enum value hit
        // the wrong record or run past the array.
        surfaceTypes = new SurfaceType[] {
            field, wheatField, lightVegetation, denseVegetation, dirtRoad, solidRoad, mud, snow, ford, bridge, destroyedVegetation, riverbed, lightRuin, denseRuin, restrictingRuin, infantryOnlyField, shallowMud, ice, mudWithLightVegetation, shallowMudWithLightVegetation,
            infantryOnlyFord, swamp, swampWithLightVegetation, infantryOnlyLightVegetation, fordWithLightVegetation, roughTerrain, deepSand, oceanFord, oceanDeepWater, oceanInfantryOnlyFord, sailableFord, sailableDeepWater, sailableOceanFord, sailableOceanDeepWater
        };
    }

    /// <summary>
    /// Values count up from 0 in declaration order, so COUNT equals the number of real kinds (34)
    /// and works as a table size, as in TerrainEffectTable's per-terrain prefab lists.
    /// </summary>
    public enum TerrainType {
        Field = 0, WheatField, LightVegetation, DenseVegetation, DirtRoad, SolidRoad, Mud, Snow, Ford, Bridge, DestroyedVegetation,
        Riverbed, LightRuin, DenseRuin, RestrictingRuin, InfantryOnlyField, ShallowMud, Ice, MudWithLightVegetation, ShallowMudWithLightVegetation,
        InfantryOnlyFord, Swamp, SwampWithLightVegetation, InfantryOnlyLightVegetation, FordWithLightVegetation, RoughTerrain, DeepSand, OceanFord, OceanDeepWater, OceanInfantryOnlyFord,
        SailableFord, SailableDeepWater, SailableOceanFord, SailableOceanDeepWater, COUNT
    }
}
