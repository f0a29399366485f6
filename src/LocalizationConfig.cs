/*
 * Lists the languages the game knows and maps language names to positions in those lists, with
 * every comparison ignoring case. The serialized arrays are the full catalogues;
 * MergeConfigurations fills the available lists by loading one LanguageDataConfig per uiLanguages
 * entry, using its position as the bundle id, and collecting the languages those configs declare.
 * LoadConfigurations only hands off to AssetBundleManager.LoadLanguageBundles. The shared instance
 * is loaded from Resources the first time instance is read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LocalizationConfig : ScriptableObject
{
    public string[] uiLanguages = new string[]
    {
        "English",
        "German",
        "Russian",
        "French",
        "Italian",
        "Spanish",
        "Polish",
        "SimplifiedChinese",
        "TraditionalChinese",
        "Japanese",
        "Korean"
    };
    public string[] additionalLanguages = new string[]
    {
        "Chinese"
    };

    public string[] voiceLanguages = new string[]
    {
        "English",
        "German",
        "Russian",
        "French",
        "Italian",
        "Spanish",
        "Chinese"
    };

    /// <summary>
    /// Indexed by the integer value of a Campaign, so a name may repeat when several campaigns
    /// share a language.
    /// </summary>
    public string[] campaignLanguages = new string[]
    {
        "German",
        "English",
        "Russian",
        "German",
        "English",
        "Japanese",
        "English",
        "Finnish",
        "Russian",
        "German",
        "English"
    };

    /// <summary>
    /// Empty UI and English-only voice lists until MergeConfigurations replaces them.
    /// </summary>
    internal string[] availableUILanguages = new string[0];
    internal string[] availableVoiceLanguages = new string[]
    {
        "English"
    };

    internal void LoadConfigurations()
    {
        AssetBundleManager.LoadLanguageBundles();
    }

    internal void MergeConfigurations()
    {
        // merge text languages
        List<string> availableUILanguageList = new List<string>();
        // merge voice languages
        List<string> availableVoiceLanguageList = new List<string>();
        for ( int bundleId = 0, bundleMax = uiLanguages.Length; bundleId < bundleMax; ++bundleId )
        {
            // The config path is built from the UI language name under Sounds/Voices; a bundle
            // without it is skipped.
            LanguageDataConfig ldc = AssetBundleManager.LoadLanguageAsset<LanguageDataConfig>( bundleId, "Assets/Sounds/Voices/" + uiLanguages[bundleId] +"/config.asset" );
            if( ldc == null )
            {
                continue;
            }

            for ( int i = 0, imax = ldc.uiLanguages.Length; i < imax; ++i )
            {
                // Names are kept once each, ignoring case, in the order they are first seen across
                // bundles.
                if ( availableUILanguageList.FindIndex( s => s.Equals( ldc.uiLanguages[i], StringComparison.OrdinalIgnoreCase ) ) < 0 )
                {
                    availableUILanguageList.Add( ldc.uiLanguages[i] );
                }   
            }

            for ( int i = 0, imax = ldc.voiceLanguages.Length; i < imax; ++i )
            {
                if ( availableVoiceLanguageList.FindIndex( s => s.Equals( ldc.voiceLanguages[i], StringComparison.OrdinalIgnoreCase ) ) < 0 )
                {
                    availableVoiceLanguageList.Add( ldc.voiceLanguages[i] );
                }
            }
        }

        availableUILanguages = availableUILanguageList.ToArray();
        availableVoiceLanguages = availableVoiceLanguageList.ToArray();
    }

    internal int GetLanguageGlobalIndex( string language )
    {
        return GetLanguageIndex( uiLanguages, language );
    }

    internal int GetLanguageGlobalIndexEx( string language )
    {
        int fallbackIndex = LocalizationConfig.GetLanguageIndex( additionalLanguages, language );
        if ( fallbackIndex < 0 )
        {
            return instance.GetLanguageGlobalIndex( language );
        }

        // Additional languages are numbered after the UI ones: Chinese gives 11 + 0 = 11; any
        // other name falls back to its uiLanguages position, or -1.
        return uiLanguages.Length + fallbackIndex;
    }

    internal int GetVoiceGlobalIndex( string language )
    {
        return GetLanguageIndex( voiceLanguages, language );
    }

    internal int GetAvailableUILanguageIndex( string language )
    {
        return GetLanguageIndex( availableUILanguages, language );
    }

    internal int GetAvailableVoiceLanguageIndex( string language )
    {
        return GetLanguageIndex( availableVoiceLanguages, language );
    }

    internal string GetCampaignLanguage( Campaign campaign )
    {
        int i = (int)campaign;
        // Out-of-range campaign values fall back to English.
        if ( i < 0 || i >= campaignLanguages.Length )
        {
            return "English";
        }

        return campaignLanguages[i];
    }

    /// <summary>
    /// Returns the position of the first case-insensitive match, or -1 when there is none.
    /// </summary>
    public static int GetLanguageIndex( string[] array, string reference )
    {
        for ( int i = 0, imax = array.Length; i < imax;++i )
        {
            if ( reference.Equals( array[i], StringComparison.OrdinalIgnoreCase ) )
            {
                return i;
            }
        }
        return -1;
    }

    private static LocalizationConfig _instance;
    public static LocalizationConfig instance
    {
        get
        {
            if ( !_instance )
            {
                _instance = Resources.Load<LocalizationConfig>( "Localization/LocalizationConfig" );
            }

            return _instance;
        }
    }
}
