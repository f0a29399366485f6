/// <summary>
/// Extension methods that sort TerrainType values into water and density categories by fixed lists
/// of enum members. Each method is a standalone membership test, so the categories overlap without
/// nesting. Riverbed counts as both water and deep water, while Swamp, SwampWithLightVegetation and
/// FordWithLightVegetation count as shallow water without counting as water. Any value not listed,
/// including COUNT, yields false.
/// </summary>
public static class TerrainTypeHelper {
    public static bool IsWater(this SurfaceTypes.TerrainType t) {
        switch (t) {
            case SurfaceTypes.TerrainType.OceanFord:
            case SurfaceTypes.TerrainType.OceanDeepWater:
            case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
            case SurfaceTypes.TerrainType.SailableFord:
            case SurfaceTypes.TerrainType.SailableDeepWater:
            case SurfaceTypes.TerrainType.SailableOceanFord:
            case SurfaceTypes.TerrainType.SailableOceanDeepWater:
            case SurfaceTypes.TerrainType.Ford:
            case SurfaceTypes.TerrainType.Riverbed:
            case SurfaceTypes.TerrainType.InfantryOnlyFord: {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Five types: the three Ocean kinds and the two sailable ocean kinds; SailableFord and
    /// SailableDeepWater are not ocean by this test.
    /// </summary>
    public static bool IsOcean(this SurfaceTypes.TerrainType t) {
        switch (t) {
            case SurfaceTypes.TerrainType.OceanFord:
            case SurfaceTypes.TerrainType.OceanDeepWater:
            case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
            case SurfaceTypes.TerrainType.SailableOceanFord:
            case SurfaceTypes.TerrainType.SailableOceanDeepWater:
            return true;
        }
        return false;
    }

    /// <summary>
    /// Riverbed is grouped with the deep-water kinds here, while OceanFord and both sailable fords
    /// are not.
    /// </summary>
    public static bool IsDeepWater(this SurfaceTypes.TerrainType t) {
        switch (t) {
            case SurfaceTypes.TerrainType.OceanDeepWater:
            case SurfaceTypes.TerrainType.SailableDeepWater:
            case SurfaceTypes.TerrainType.SailableOceanDeepWater:
            case SurfaceTypes.TerrainType.Riverbed:
            return true;
        }
        return false;
    }

    /// <summary>
    /// SailableFord and SailableOceanFord are not listed, so a sailable ford is not shallow water
    /// by this test.
    /// </summary>
    public static bool IsShallowWater(this SurfaceTypes.TerrainType t) {
        switch (t) {
            case SurfaceTypes.TerrainType.InfantryOnlyFord:
            case SurfaceTypes.TerrainType.Swamp:
            case SurfaceTypes.TerrainType.SwampWithLightVegetation:
            case SurfaceTypes.TerrainType.FordWithLightVegetation:
            case SurfaceTypes.TerrainType.OceanFord:
            case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
            case SurfaceTypes.TerrainType.Ford: {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Exactly the four Sailable kinds; the plain Ford, Ocean and Riverbed kinds do not qualify.
    /// </summary>
    public static bool IsSailableWater(this SurfaceTypes.TerrainType t) {
        switch (t) {
            case SurfaceTypes.TerrainType.SailableFord:
            case SurfaceTypes.TerrainType.SailableDeepWater:
            case SurfaceTypes.TerrainType.SailableOceanFord:
            case SurfaceTypes.TerrainType.SailableOceanDeepWater: {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True for seven light-cover kinds, including WheatField, LightRuin and the mixed kinds with
    /// light vegetation; InfantryOnlyLightVegetation and DenseVegetation return false.
    /// </summary>
    public static bool IsLightDensity(this SurfaceTypes.TerrainType tt) {
        return (tt == SurfaceTypes.TerrainType.LightVegetation ||
                tt == SurfaceTypes.TerrainType.WheatField ||
                tt == SurfaceTypes.TerrainType.LightRuin ||
                tt == SurfaceTypes.TerrainType.MudWithLightVegetation ||
                tt == SurfaceTypes.TerrainType.ShallowMudWithLightVegetation ||
                tt == SurfaceTypes.TerrainType.SwampWithLightVegetation ||
                tt == SurfaceTypes.TerrainType.FordWithLightVegetation);
    }
}
