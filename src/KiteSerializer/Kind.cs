namespace KiteSerializer
{
    /// <summary>How an object's content is stored: as elements, entries, items or named fields.</summary>
    internal enum Kind : byte
    {
        Array,
        Dictionary,
        List,
        Collection,
        Fields,
    }
}
