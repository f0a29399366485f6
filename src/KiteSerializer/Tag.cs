/*
 * Byte values follow declaration order, Null being 0 and Delegate 22, so inserting or reordering
 * members changes which byte marks each kind of value.
 */
namespace KiteSerializer
{
    /// <summary>The leading byte of every value in the stream.</summary>
    internal enum Tag : byte
    {
        Null,
        Ref,
        NewRef,
        Provided,
        Singleton,
        String,
        Bool,
        Byte,
        SByte,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Single,
        Double,
        Char,
        Decimal,
        Enum,
        Struct,
        Type,
        Delegate,
    }
}
