using System;
using System.Collections.Generic;
using System.Reflection;

namespace KiteSerializer
{
    /// <summary>
    /// The rules the serializer follows: types never written, types whose own fields (and their
    /// bases') are skipped, objects stored as a key and looked up again on load, and singletons
    /// whose live instance receives the stored fields.
    /// </summary>
    public static class Helpers
    {
        public static readonly List<Type> TransientTypes = new List<Type>();
        public static readonly List<Type> FieldsNonSerialized = new List<Type>();

        internal class ObjectProvider
        {
            internal Type keyType;
            internal Func<object, object> toKey;
            internal Func<object, object> fromKey;
        }

        internal static readonly Dictionary<Type, ObjectProvider> objectProviders = new Dictionary<Type, ObjectProvider>();
        internal static readonly Dictionary<Type, Func<object>> singletonProviders = new Dictionary<Type, Func<object>>();
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static void AddObjectProvider<T, TKey>(Func<T, TKey> toKey, Func<TKey, T> fromKey) where T : class
        {
            objectProviders[typeof(T)] = new ObjectProvider
            {
                keyType = typeof(TKey),
                toKey = o => toKey((T)o),
                fromKey = k => fromKey((TKey)k),
            };
        }

        public static void AddSingletonObjectProvider<T>(Func<T> provider) where T : class
        {
            AddSingletonObjectProvider(typeof(T), () => provider());
        }

        public static void AddSingletonObjectProvider(Type type, Func<object> provider)
        {
            singletonProviders[type] = provider;
        }

        internal static ObjectProvider FindObjectProvider(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                ObjectProvider p;
                if (objectProviders.TryGetValue(t, out p)) return p;
            }
            return null;
        }

        internal static Func<object> FindSingletonProvider(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                Func<object> p;
                if (singletonProviders.TryGetValue(t, out p)) return p;
            }
            return null;
        }

        /// <summary>A type never written: a transient type, or an array or generic of one.</summary>
        internal static bool IsTransientType(Type type)
        {
            foreach (Type t in TransientTypes)
                if (t.IsAssignableFrom(type)) return true;
            if (type.IsArray) return IsTransientType(type.GetElementType());
            if (type.IsGenericType)
                foreach (Type a in type.GetGenericArguments())
                    if (IsTransientType(a)) return true;
            return false;
        }

        /// <summary>
        /// The instance fields written for a type, base fields first. The walk stops at a type
        /// listed in FieldsNonSerialized or at an engine class (not an engine struct); static, [Transient] and transient-typed
        /// fields are left out.
        /// [Obsolete] fields are included so that reading can fill them; writing skips them.
        /// </summary>
        internal static FieldInfo[] GetFields(Type type)
        {
            FieldInfo[] result;
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out result)) return result;
            }
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                // Engine base classes (Object, Component, MonoBehaviour...) keep no game state; the engine's
                // value types (Vector3, Quaternion, Color...) are values like any struct.
                if (FieldsNonSerialized.Contains(t) || (t.Namespace == "UnityEngine" && !t.IsValueType)) break;
                chain.Insert(0, t);
            }
            var fields = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(TransientAttribute), false) || IsTransientType(f.FieldType)) continue;
                    if (f.FieldType.IsPointer || f.FieldType == typeof(IntPtr) || f.FieldType == typeof(UIntPtr)) continue;
                    fields.Add(f);
                }
            }
            result = fields.ToArray();
            lock (fieldCache)
            {
                fieldCache[type] = result;
            }
            return result;
        }

        internal static string StoredName(FieldInfo f)
        {
            var obsolete = (ObsoleteAttribute)f.GetCustomAttribute(typeof(ObsoleteAttribute), false);
            return obsolete != null && obsolete.OriginalName != null ? obsolete.OriginalName : f.Name;
        }

        internal static bool IsObsolete(FieldInfo f)
        {
            return f.IsDefined(typeof(ObsoleteAttribute), false);
        }
    }
}
