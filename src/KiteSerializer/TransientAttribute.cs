using System;

namespace KiteSerializer
{
    /// <summary>The field is runtime state only: the serializer neither writes nor reads it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TransientAttribute : Attribute
    {
    }
}
