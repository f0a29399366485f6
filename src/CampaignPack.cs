// Addon values equal their PlayerProfile addon index and DLC MenuType; they index VoiceLibrary.addonVoiceBundles.
public enum CampaignPack
{
    None = -1,
    BaseGame,
    Addon1,
    Addon2,
    Addon3,
    Addon4,
    COUNT
}
