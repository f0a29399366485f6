// Indexes the two-key columns of KeyboardLayoutSchemes.schemes and PlayerProfile.keyBindingProfiles.
public enum KeyboardLayoutScheme
{
    Classic,
    SuddenStrike
}
