/*
 * Maps an effect group name plus a terrain type to a prefab, with a fallback prefab per group. The
 * records list is searched linearly by name. Each record keeps one prefab slot per TerrainType,
 * indexed by the enum value.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class TerrainEffectTable : ScriptableObject {
    [Serializable]
    public class EffectRecord {
        public EffectRecord() {
            effectPrefabs = new List<GameObject>();
            // Pre-fills one null slot per terrain kind (TerrainType.COUNT, 34), so every valid
            // enum value indexes within range.
            for (int iCnt = 0; iCnt < (int)SurfaceTypes.TerrainType.COUNT; ++iCnt) {
                effectPrefabs.Add(null);
            }
        }

        public EffectRecord Clone() {
            return new EffectRecord()
            {
                effectGroupName = this.effectGroupName,
                defaultPrefab = this.defaultPrefab,
                effectPrefabs = new List<GameObject>(this.effectPrefabs)
            };
        }

        public string effectGroupName = string.Empty;

        public GameObject defaultPrefab;
        public List<GameObject> effectPrefabs;
    }

    internal GameObject GetEffectPrefab(string effectGroupName, SurfaceTypes.TerrainType terrainType) {
        // The first record whose name matches wins, compared case-sensitively. Null comes back
        // both when no group matches and when the matching slot is empty, so callers cannot tell
        // the two apart.
        for (int iCnt = 0; iCnt < records.Count; ++iCnt) {
            if (records[iCnt].effectGroupName == effectGroupName) {
                return records[iCnt].effectPrefabs[(int)terrainType];
            }
        }
        return null;
    }

    /// <summary>
    /// Same first-match search by name; null when no group matches or the group has no default set.
    /// </summary>
    internal GameObject GetDefaultEffectPrefab(string effectGroupName) {
        for (int iCnt = 0; iCnt < records.Count; ++iCnt) {
            if (records[iCnt].effectGroupName == effectGroupName) {
                return records[iCnt].defaultPrefab;
            }
        }
        return null;
    }

    public static TerrainEffectTable instance {
        get { return MetaGame.instance.terrainEffectTable; }
    }

    public List<EffectRecord> records = new List<EffectRecord>();
}
