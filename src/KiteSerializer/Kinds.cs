/*
 * Decides how ObjectWriter stores a type's content, testing in order: arrays, then IDictionary,
 * then IList, then a generic enumerable with one type argument and a public add method found by
 * name. Anything else is stored as named fields. ObjectReader calls AddMethod again to refill such
 * collections.
 */
using System;
using System.Collections;
using System.Reflection;

namespace KiteSerializer
{
    internal static class Kinds
    {
        private static readonly string[] addNames = { "Add", "Enqueue", "AddLast", "Push" };

        internal static Kind Of(Type type)
        {
            if (type.IsArray) return Kind.Array;
            if (typeof(IDictionary).IsAssignableFrom(type)) return Kind.Dictionary;
            if (typeof(IList).IsAssignableFrom(type)) return Kind.List;
            // HashSet<T>, Queue<T>, LinkedList<T> and Stack<T> land here through Add, Enqueue,
            // AddLast and Push.
            if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type) && AddMethod(type) != null) return Kind.Collection;
            return Kind.Fields;
        }

        /// <summary>The one-argument method that puts an item into a generic collection.</summary>
        internal static MethodInfo AddMethod(Type type)
        {
            Type[] args = type.GetGenericArguments();
            if (args.Length != 1) return null;
            foreach (string name in addNames)
            {
                MethodInfo m = type.GetMethod(name, new[] { args[0] });
                if (m != null) return m;
            }
            return null;
        }
    }
}
