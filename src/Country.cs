// Order of the building flags after the neutral one (BuildingFeedback) and of VoiceLibrary.voiceNativeLanguages.
public enum Country
{
    NONE = -1,
    Germany,
    UnitedStates,
    GreatBritain,
    France,
    SovietUnion,
    Poland,
    Hungary,
    Japan = 8,
    Finland,
    Italy
}
