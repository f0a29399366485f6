using UnityEngine;

/// <summary>
/// The config asset of one language bundle: the UI and voice languages that bundle provides,
/// merged by LocalizationConfig.MergeConfigurations.
/// </summary>
public class LanguageDataConfig : ScriptableObject
{
    public string[] uiLanguages = new string[0];
    public string[] voiceLanguages = new string[0];
}
