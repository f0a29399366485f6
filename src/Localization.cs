/*
 * Holds the current language's term-to-text table, read from a text asset in the GameData bundle
 * named after LanguageSettings.textLanguage, and uses it to translate UI Text components. The
 * table is built lazily on the first lookup or UpdateLanguage call, and ResetLanguage rebuilds it
 * for whatever language is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Text.RegularExpressions;

public class Localization : MonoBehaviourSingleton<Localization>
{
    public static readonly string separator = " || ";
    public Dictionary<string, string> currentLanguageDirectory;

    public String LoadedLanguage
    {
        get;
        private set;
    }

    private void LoadLocalizationFile( AssetBundleManager.AssetBundleNames assetBundleName, string path )
    {
        LoadedLanguage = LanguageSettings.textLanguage;
        TextAsset textAsset = AssetBundleManager.LoadAsset<TextAsset>( assetBundleName, path );
        if ( textAsset == null || string.IsNullOrEmpty( textAsset.text ) )
        {
            Debug.LogError( string.Format( "Couldn't find the localization file for language '{0}' at path '{1}'.", LoadedLanguage, path ) );
            return;
        }

        if ( textAsset == null || string.IsNullOrEmpty( textAsset.text ) )
        {
            Debug.LogError( string.Format( "Couldn't find the localization file for language '{0}' at path '{1}'.", LoadedLanguage, path ) );
            return;
        }

        // Splits on any line-ending style, treating a Windows line ending as a single break.
        string[] lines = Regex.Split( textAsset.text, "\r\n|\n|\r" );
        // Term of the last well-formed line, so continuation lines can be appended to it; lines
        // before the first term are dropped.
        string lastTerm = string.Empty;
        foreach ( string line in lines )
        {
            string[] termTranslation = line.Split( new string[] { separator }, StringSplitOptions.None );
            // E.g. "Title || Main menu" splits into key Title and value Main menu; a line with no
            // separator, or with two, is appended whole to the previous value after a newline.
            if ( termTranslation.Length == 2 )
            {
                // Add throws on a term that appears twice in the file.
                currentLanguageDirectory.Add( termTranslation[0], termTranslation[1] );
                lastTerm = termTranslation[0];
            }
            else if ( !string.IsNullOrEmpty( lastTerm ) )
            {
                currentLanguageDirectory[lastTerm] += Environment.NewLine + line;
            }
        }
    }

    private void ReloadLocalization()
    {
        currentLanguageDirectory = new Dictionary<string, string>();
        LoadLocalizationFile( AssetBundleManager.AssetBundleNames.GameData, "Assets/GameData/Localization/" + LanguageSettings.textLanguage + ".bytes" );
    }

    internal void ResetLanguage()
    {
        ReloadLocalization();
    }

    internal void UpdateLanguage( GameObject obj )
    {
        if ( currentLanguageDirectory == null )
        {
            ReloadLocalization();
        }

        Text[] texts = obj.GetComponentsInChildren<Text>( true );
        for( int i = 0, imax = texts.Length; i < imax; ++i )
        {
            // The Text's current content is the key, so a second pass looks up the already
            // translated string and keeps it unless it is itself a term.
            texts[i].text = GetLocalizedText( texts[i].text );
        }
    }

    internal bool ContainsKey( string text )
    {
        if ( string.IsNullOrEmpty( text ) )
        {
            return false;
        }

        return currentLanguageDirectory.ContainsKey( text );
    }

    internal string GetLocalizedText( string text )
    {
        if ( string.IsNullOrEmpty( text ) )
        {
            return string.Empty;
        }

        if ( currentLanguageDirectory == null )
        {
            ReloadLocalization();
        }

        string returnValue;
        if ( currentLanguageDirectory.TryGetValue( text, out returnValue ) )
        {
            return returnValue;
        }
        
        // Unknown terms come back unchanged.
        return text;
    }

    internal void LocalizeText( Text text )
    {
        if ( text )
        {
            text.text = GetLocalizedText( text.text );
        }
    }
}
