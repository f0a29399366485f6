/*
 * Loads Unity asset bundles from files under a relative AssetBundles folder into static arrays and
 * serves assets from them. The main array is indexed by the AssetBundleNames value, the language
 * array by position in the combined UI and additional language list, and a third array holds
 * extensionless files from a mod folder. Start reads command-line switches and then fills the
 * arrays; the public loaders also fill them on first use. The font and UI variants change which
 * file a slot loads from, so switching fonts means unloading and reloading those slots.
 * Asynchronous loads are wrapped in AsyncAsset, which callers poll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;

public class AssetBundleManager : MonoBehaviour
{
    /// <summary>
    /// Suffix of the UiVariant bundle file. Start sets it to "2k" when the -2k switch is given. It
    /// only affects bundles loaded after that, because the path is built at load time.
    /// </summary>
    internal static string uiAssetBundleVariant = "4k";

    /// <summary>
    /// Each value's integer is its slot in assetBundles, and its lowercased name is the file name;
    /// for example, AddonPreorder loads AssetBundles/addonpreorder. NumAssetBundles is last so its
    /// value equals the array size, and new bundles must go before it.
    /// </summary>
    public enum AssetBundleNames
    {
        Decals,
        Effects,
        GameData,
        Materials,
        Prefabs,
        Fonts,
        Ui,
        UiVariant,
        Models,
        UnitModels,
        BuildingModels,
        Props,
        Vegetation,
        Textures,
        ObjectTextures,
        TerrainTiles,
        Shaders,
        Sounds,
        Movies,
        MoviesWebM,
        BaseScenes,
        CampaignAllied,
        CampaignGerman,
        CampaignSoviet,
        Multiplayer,
        Multiplayer3X,
        Multiplayer4X,
        AddonPreorder,
        Addon1Movies,
        Addon1MoviesWebM,
        Addon1Voices,
        Addon1Scenes,
        Addon2Data,
        Addon2Movies,
        Addon2MoviesWebM,
        Addon2Voices,
        Addon2Scenes,
        Addon3Data,
        Addon3Movies,
        Addon3MoviesWebM,
        Addon3Voices,
        Addon3Scenes,
        Addon4Data,
        Addon4Movies,
        Addon4MoviesWebM,
        Addon4Voices,
        Addon4Scenes,
        BonusScenes,
        VoiceLibrary,
        NumAssetBundles,
    }

    /// <summary>
    /// The enum name becomes the Fonts file suffix through GetAssetBundleName; for example,
    /// Cyrillic selects AssetBundles/fonts.cyrillic.
    /// </summary>
    public enum FontsAssetBundleVariant
    {
        Latin,
        Cyrillic,
        Japanese,
        Korean,
        SimplifiedChinese,
        TraditionalChinese,
    }

    /// <summary>
    /// Null until LoadAssetBundles runs. After that, a slot is null when its file was absent or
    /// failed to load, and HaveAssetBundle and the loaders treat such a slot as unavailable.
    /// </summary>
    private static AssetBundle[] assetBundles;
    /// <summary>
    /// Indexed like the list built in LoadLanguageBundles, and the same index is the languageIdx
    /// that callers pass to LoadLanguageAsset.
    /// </summary>
    private static AssetBundle[] languageBundles;

    /// <summary>
    /// Replaced as a whole by LoadModAssetBundles. Loaded bundles are packed at the front and the
    /// remaining slots stay null.
    /// </summary>
    internal static AssetBundle[] modBundles = null;
    /// <summary>
    /// Holds Latin, the enum's zero value, until ChangeFontsAssetBundleVariant sets it.
    /// </summary>
    internal static FontsAssetBundleVariant fontsAssetBundleVariant;
    /// <summary>
    /// Set only from the -forcewebm switch, and LoadVideoAsset reads it to redirect movie loads.
    /// </summary>
    private static bool forceWebM;

    private void Awake()
    {
        PathManager.Initialize();
    }

    private void Start()
    {
		// Both switches are read before any bundle loads so that the UiVariant path picks up "2k".
		// A load triggered earlier through the lazy loaders would already have used "4k".
		if (Environment.GetCommandLineArgs().Contains("-forcewebm")) forceWebM = true;
        if (Environment.GetCommandLineArgs().Contains("-2k")) uiAssetBundleVariant = "2k";

        // The fields are static, so arrays filled by an earlier instance or by a lazy loader are
        // kept rather than loaded again.
        if (assetBundles == null)
        {
            LoadAssetBundles();
        }
        if (languageBundles == null)
        {
            LoadLanguageBundles();
        }
    }

    /// <summary>
    /// Matches each loaded bundle's scene paths by substring, so a name contained in a longer path,
    /// such as "Map1" inside ".../Map10.unity", also counts. Returns false before bundles are
    /// loaded.
    /// </summary>
    public static bool IsSceneAvailableInAssetBundles(string sceneName)
    {
        if (assetBundles == null) { return false; }
        foreach (var ab in assetBundles)
        {
            // Unity's bool conversion on Object skips both null slots and destroyed bundles.
            if (!ab)
            {
                continue;
            }

            var scenePaths = ab.GetAllScenePaths();
            foreach (var scenePath in scenePaths)
            {
                if (scenePath.Contains(sceneName))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Fonts and UiVariant are the only names with a variant suffix. For example, with -2k,
    /// UiVariant yields "uivariant.2k", and Fonts with Korean yields "fonts.Korean", which
    /// GetAssetBundlePath lowercases.
    /// </summary>
    public static string GetAssetBundleName(AssetBundleNames assetBundle)
    {
        if (assetBundle == AssetBundleNames.Fonts)
        {
            // yes, weird, but...
            return "fonts." + fontsAssetBundleVariant;
        }
        if (assetBundle == AssetBundleNames.UiVariant)
        {
            // yes, weird, but...
            return "uivariant." + uiAssetBundleVariant;
        }
        return assetBundle.ToString();
    }

    /// <summary>
    /// The path is relative, so File.Exists and LoadFromFile resolve it against the process's
    /// current directory.
    /// </summary>
    private static string GetAssetBundlePath(AssetBundleNames assetBundle)
    {
        var variantAssetBundleName = GetAssetBundleName(assetBundle);
        return "AssetBundles/" + variantAssetBundleName.ToLowerInvariant();
    }

    public static void LoadAssetBundles()
    {
        // Sized by NumAssetBundles so every enum value has a slot. Slots whose file is missing
        // stay null.
        assetBundles = new AssetBundle[(int) AssetBundleNames.NumAssetBundles];
        Debug.Log("LoadAssetBundles");

        foreach (AssetBundleNames assetBundle in Enum.GetValues(typeof(AssetBundleNames)))
        {
            if (assetBundle == AssetBundleNames.NumAssetBundles)
            {
                continue; // it's not a bundle
            }
            var path = GetAssetBundlePath(assetBundle);
            if (File.Exists(path))
            {
                var assets = AssetBundle.LoadFromFile(path);
                // A failed load is logged and its null result is still stored, so the slot reads
                // as missing.
                if (assets == null)
                {
                    Debug.LogError("Cannot load asset bundle: " + path);
                }
                assetBundles[(int) assetBundle] = assets;
            }
        }
    }

    /// <summary>
    /// Unload(true) also destroys objects already loaded from the bundle. Clearing the slot lets
    /// LoadOneAssetBundle load it again.
    /// </summary>
    private static void UnloadOneAssetBundle(AssetBundleNames assetBundleName)
    {
        if (assetBundles != null && assetBundles[(int)assetBundleName] != null)
        {
            assetBundles[(int)assetBundleName].Unload(true);
            assetBundles[(int)assetBundleName] = null;
        }
    }

    /// <summary>
    /// Must run after LoadAssetBundles, because it indexes the array directly. An occupied slot is
    /// left as it is, so changing a variant needs UnloadOneAssetBundle first. assetBundlePath
    /// replaces the computed path when given.
    /// </summary>
    internal static void LoadOneAssetBundle(AssetBundleNames assetBundleName, string assetBundlePath = null)
    {
        if (assetBundles[(int)assetBundleName] != null)
        {
            return; // Already loaded
        }
        if (assetBundlePath == null)
        {
            assetBundlePath = GetAssetBundlePath(assetBundleName);
        }
        if (File.Exists(assetBundlePath))
        {
            var assets = AssetBundle.LoadFromFile(assetBundlePath);
            if (assets == null)
            {
                Debug.LogError("Cannot load asset bundle: " + assetBundlePath);
            }
            assetBundles[(int)assetBundleName] = assets;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so any name not listed, such as "english" or
    /// "Portuguese", falls back to Latin.
    /// </summary>
    internal static FontsAssetBundleVariant GetFontAssetVariantForLanguage(string textLanguage)
    {
        switch (textLanguage)
        {
            case "English":
            case "German":
            case "French":
            case "Italian":
            case "Spanish":
            case "Polish":
                return FontsAssetBundleVariant.Latin;
            case "Russian":
                return FontsAssetBundleVariant.Cyrillic;
            case "SimplifiedChinese":
                return FontsAssetBundleVariant.SimplifiedChinese;
            case "TraditionalChinese":
                return FontsAssetBundleVariant.TraditionalChinese;
            case "Japanese":
                return FontsAssetBundleVariant.Japanese;
            case "Korean":
                return FontsAssetBundleVariant.Korean;
            default:
                return FontsAssetBundleVariant.Latin;
        }
    }

    /// <summary>
    /// The variant is changed between the unloads and the loads because GetAssetBundlePath reads
    /// it. Ui is unloaded before Fonts and reloaded after it, so Ui is never resident while the
    /// Fonts slot is empty or holds the old variant.
    /// </summary>
    internal static void ChangeFontsAssetBundleVariant(FontsAssetBundleVariant newFontsAssetBundleVariant)
    {
        UnloadOneAssetBundle(AssetBundleNames.Ui);
        UnloadOneAssetBundle(AssetBundleNames.Fonts);

        fontsAssetBundleVariant = newFontsAssetBundleVariant;
        LoadOneAssetBundle(AssetBundleNames.Fonts);
        LoadOneAssetBundle(AssetBundleNames.Ui);
    }

    internal static void ChangeFontsAssetBundleVariant(string newLanguage)
    {
        ChangeFontsAssetBundleVariant(GetFontAssetVariantForLanguage(newLanguage));
    }

    /// <summary>
    /// Previous mod bundles and their loaded objects are unloaded before the scan, so a missing
    /// directory leaves modBundles null.
    /// </summary>
    internal static void LoadModAssetBundles(string path)
    {
        if (modBundles != null)
        {
            for (int i = 0, c = modBundles.Length; i < c; i++)
            {
                if (modBundles[i])
                {
                    modBundles[i].Unload(true);
                }
            }

            modBundles = null;
        }
        if (Directory.Exists(path))
        {
            var dir = new DirectoryInfo(path);
            // The scan is recursive, and the array is sized to every file found, including files
            // skipped below.
            var files = dir.GetFiles("*.*", SearchOption.AllDirectories).ToArray();
            modBundles = new AssetBundle[files.Length];
            for (int i = 0, c = files.Length, j = 0; i < c; i++)
            {
                string ext = System.IO.Path.GetExtension(files[i].Name);
                // Only files without an extension are loaded as bundles. For example, of mod/a,
                // mod/a.manifest and mod/sub/b, only a and b load.
                if (ext.Length > 0)
                {
                    continue;
                }
                string assetPath = files[i].FullName;
                var assets = AssetBundle.LoadFromFile(assetPath);
                if (assets == null)
                {
                    Debug.LogError("Cannot load asset bundle: " + assetPath);
                }
                else
                {
                    // j counts successes separately from i, so loaded bundles sit contiguously
                    // from index 0 and later slots stay null.
                    modBundles[j] = assets;
                    j++;
                }
            }
        }
    }

    /// <summary>
    /// Loads the bundles on first use. Returns null when the slot is empty or when the bundle has
    /// no asset by that name.
    /// </summary>
    public static UnityEngine.Object LoadAsset(AssetBundleNames assetBundleType, string assetName)
    {
        if (assetBundles == null)
        {
            LoadAssetBundles();
        }
        var ab = assetBundles[(int)assetBundleType];
        if (ab != null)
        {
            return ab.LoadAsset(assetName);
        }
        return null;
    }

    /// <summary>
    /// Bundles follow the order of uiLanguages and then additionalLanguages, and each file is
    /// AssetBundles/ plus the lowercased language name; for example, "Russian" gives
    /// AssetBundles/russian. A missing file leaves a null slot. MergeConfigurations runs afterwards
    /// whether or not any bundle loaded.
    /// </summary>
    internal static void LoadLanguageBundles()
    {
        if (languageBundles != null)
        {
            return; // Already loaded
        }
        var allLanguages = new List<string>();
        allLanguages.AddRange(LocalizationConfig.instance.uiLanguages);
        allLanguages.AddRange(LocalizationConfig.instance.additionalLanguages);
        languageBundles = new AssetBundle[allLanguages.Count];
        for (int i = 0, c = allLanguages.Count; i < c; i++)
        {
            var path = "AssetBundles/" + "" + allLanguages[i].ToLowerInvariant();
            if (File.Exists(path))
            {
                var assets = AssetBundle.LoadFromFile(path);
                if (assets == null)
                {
                    Debug.LogError("Cannot load asset bundle: " + path);
                }
                languageBundles[i] = assets;
            }
        }
        LocalizationConfig.instance.MergeConfigurations();
    }

    /// <summary>
    /// The answer depends on whether loading has happened. Once the array exists, it reports
    /// whether the slot holds a bundle, so a file that exists but failed to load reads false.
    /// Before loading, it only checks the file on disk, using assetBundlePath or, when that is
    /// empty, the default path.
    /// </summary>
    internal static bool HaveAssetBundle(AssetBundleNames assetBundle, string assetBundlePath = "")
    {
        if (assetBundles != null)
        {
            return assetBundles[(int) assetBundle] != null;
        }
        if (string.Empty == assetBundlePath) assetBundlePath = GetAssetBundlePath(assetBundle);
        return File.Exists(assetBundlePath);
    }

    /// <summary>
    /// Returns null before LoadAssetBundles has run and, unlike LoadAsset, does not trigger
    /// loading.
    /// </summary>
    public static AssetBundle GetAssetBundle(AssetBundleNames assetBundle)
    {
        return assetBundles != null ? assetBundles[(int)assetBundle] : null;
    }

    public static T LoadAsset<T>(AssetBundleNames assetBundleName, string path) where T : UnityEngine.Object
    {
        if (assetBundles == null)
        {
            LoadAssetBundles();
        }
        
        return LoadAsset<T>(assetBundles, (int)assetBundleName, path);
    }

    /// <summary>
    /// With -forcewebm, the five Movies bundles are swapped for their WebM counterparts and the
    /// path is rewritten; for example, "Assets/Movies/intro.mp4" becomes
    /// "Assets/MoviesWebM/intro.webm". The path rewrite applies to any bundle name, not only those
    /// five.
    /// </summary>
    internal static VideoClip LoadVideoAsset(AssetBundleNames assetBundleName, string path)
    {
        if (forceWebM)
        {
            if (assetBundleName == AssetBundleNames.Movies) assetBundleName = AssetBundleNames.MoviesWebM;
            else if (assetBundleName == AssetBundleNames.Addon1Movies) assetBundleName = AssetBundleNames.Addon1MoviesWebM;
            else if (assetBundleName == AssetBundleNames.Addon2Movies) assetBundleName = AssetBundleNames.Addon2MoviesWebM;
            else if (assetBundleName == AssetBundleNames.Addon3Movies) assetBundleName = AssetBundleNames.Addon3MoviesWebM;
            else if (assetBundleName == AssetBundleNames.Addon4Movies) assetBundleName = AssetBundleNames.Addon4MoviesWebM;
            path = path.Replace("/Movies/", "/MoviesWebM/").Replace(".mp4", ".webm");
        }
        return LoadAsset<VideoClip>(assetBundleName, path);
    }

    /// <summary>
    /// languageIdx must fall within the combined language list built by LoadLanguageBundles.
    /// </summary>
    internal static T LoadLanguageAsset<T>(int languageIdx, string path) where T : UnityEngine.Object
    {
        if (languageBundles == null)
        {
            LoadLanguageBundles();
        }

        return LoadAsset<T>(languageBundles, languageIdx, path);
    }

    /// <summary>
    /// Shared by the main and language loaders. An empty slot yields null, while an index outside
    /// the array throws.
    /// </summary>
    private static T LoadAsset<T>(AssetBundle[] bundles, int assetBundleIdx, string path) where T : UnityEngine.Object
    {
        var ab = bundles[assetBundleIdx];
        return ab != null ? ab.LoadAsset<T>(path) : null;
    }

    internal static AsyncAsset<T> LoadAssetAsync<T>(AssetBundleNames assetBundleName, string path) where T : UnityEngine.Object
    {
        if (assetBundles == null)
        {
            LoadAssetBundles();
        }

        return LoadAssetAsync<T>(assetBundles, (int)assetBundleName, path);
    }

    internal static AsyncAsset<T> LoadLanguageAssetAsync<T>(int languageIdx, string path) where T : UnityEngine.Object
    {
        if (languageBundles == null)
        {
            LoadLanguageBundles();
        }

        return LoadAssetAsync<T>(languageBundles, languageIdx, path);
    }

    /// <summary>
    /// Returns null when there is no bundle or when the request has already finished without an
    /// asset. Otherwise the caller gets an AsyncAsset to poll, even if the asset later proves
    /// missing.
    /// </summary>
    private static AsyncAsset<T> LoadAssetAsync<T>(AssetBundle[] bundles, int assetBundleIdx, string path) where T : UnityEngine.Object
    {
        var ab = bundles[assetBundleIdx];
        var loadRequest = ab != null ? ab.LoadAssetAsync<T>(path) : null;
        return (loadRequest == null || (loadRequest.isDone && loadRequest.asset == null)) ? null : new AsyncAsset<T>(loadRequest);
    }
}

/// <summary>
/// Holds either a ready asset or a pending bundle request. Loaded reports completion, and Asset
/// resolves and caches the result.
/// </summary>
internal class AsyncAsset<T> where T : UnityEngine.Object
{
    private T asset;
    private AssetBundleRequest loadRequest;

    internal AsyncAsset(T asset)
    {
        this.asset = asset;
    }

    internal AsyncAsset(AssetBundleRequest loadRequest)
    {
        this.loadRequest = loadRequest;
    }

    /// <summary>
    /// False when the object was built with neither an asset nor a request, or while the request is
    /// still running.
    /// </summary>
    internal bool Loaded
    {
        get
        {
            if (asset == null && loadRequest == null)
            {
                return false;
            }
            if (asset != null)
            {
                return true;
            }
            return loadRequest.isDone;
        }
    }

    internal T Asset
    {
        get
        {
            // Once the request is done, reads its result and caches it; before that, returns null.
            // The as-cast gives null when the loaded object is not a T, and a null result is read
            // again on every call.
            if (asset == null && loadRequest != null && loadRequest.isDone)
            {
                asset = loadRequest.asset as T;
            }
            return asset;
        }
    }
}
