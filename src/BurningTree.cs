/*
 * Puts a tree into its burning state. It swaps every renderer's shared materials for burning
 * copies and, depending on the tree's trample settings, attaches a fire effect to the tree. Update
 * reports true on every call.
 */
using System.Collections.Generic;
using UnityEngine;

public class BurningTree {

    internal Tree tree;

    internal BurningTree(Tree tree) {
        this.tree = tree;

        // Maps each original material to its clone, so a material used by several renderers or
        // slots of this tree is copied once and those renderers keep sharing the copy.
        Dictionary<Material, Material> clonedMaterials = new Dictionary<Material, Material>();
        foreach (MeshRenderer meshRenderer in tree.GetComponentsInChildren<MeshRenderer>()) {
            int materialCount = meshRenderer.sharedMaterials.Length;
            Material[] clonedSharedMaterials = new Material[materialCount];
            for (int i = 0; i < materialCount; i++) {
                Material sharedMaterial = meshRenderer.sharedMaterials[i];
                Material clonedMaterial;
                if (!clonedMaterials.TryGetValue(sharedMaterial, out clonedMaterial)) {
                    clonedMaterial = new Material(sharedMaterial);
                    clonedMaterial.name += "(Clone)";
                    // The creation time and burning flag are written only to the clone, so the
                    // original shared material, which other trees may use, keeps its values.
                    clonedMaterial.SetFloat("_TimeCreated", Time.time);
                    clonedMaterial.SetFloat("_Burning", 1);
                    clonedMaterials.Add(sharedMaterial, clonedMaterial);
                }
                clonedSharedMaterials[i] = clonedMaterial;
            }
            meshRenderer.sharedMaterials = clonedSharedMaterials;
        }

        // No fire effect is attached when the effect type is None or OnlyContact; otherwise the
        // effect size picks the small or the normal fire prefab.
        if ((tree.trampleProperties.effectType != Tree.TrampleProperties.EffectType.None) &&
            (tree.trampleProperties.effectType != Tree.TrampleProperties.EffectType.OnlyContact)) {
            GameObject effectPrefab = null;
            switch (tree.trampleProperties.effectSize) {
                case Tree.TrampleProperties.EffectSize.Small:
                    effectPrefab = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.trampleProperties.treeFireEffectSmallPrefab;
                    break;
                case Tree.TrampleProperties.EffectSize.Normal:
                    effectPrefab = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.trampleProperties.treeFireEffectPrefab;
                    break;
            }
            MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(effectPrefab, tree.transform, true, true, false, true);
        }
    }

    internal bool Update() {
        return true;
    }
}
