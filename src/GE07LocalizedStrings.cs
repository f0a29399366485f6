/// <summary>
/// The GE07 mission scripts name this table of their localisation keys as LOC; they look up no key
/// through it yet, so it holds none.
/// </summary>
internal static class GE07LocalizedStrings
{
}
