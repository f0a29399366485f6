/*
 * Identity comparer shared through one static instance; hashing with RuntimeHelpers.GetHashCode
 * ignores any GetHashCode override, so hashes agree with ReferenceEquals when used as a dictionary
 * or set key.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace KiteSerializer
{
    /// <summary>Compares objects by identity, whatever their Equals says.</summary>
    internal class ReferenceComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceComparer instance = new ReferenceComparer();

        public new bool Equals(object a, object b)
        {
            return ReferenceEquals(a, b);
        }

        public int GetHashCode(object o)
        {
            return RuntimeHelpers.GetHashCode(o);
        }
    }
}
