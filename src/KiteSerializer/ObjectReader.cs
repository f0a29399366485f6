/*
 * Rebuilds an object graph from what ObjectWriter wrote. ReadObjectResult reads the root value,
 * then each record (id, kind, content) until a negative id, then runs the deferred fills. A NewRef
 * or Singleton tag creates or fetches the object and keeps it in objects and objectTypes under its
 * id, so later Ref tags and its record find it. The types list grows in the writer's order. A type
 * that cannot be found becomes null: its data is still read, which keeps the stream aligned, and
 * is then dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace KiteSerializer
{
    /// <summary>
    /// Reads what ObjectWriter wrote. Objects are made at their first reference (with their
    /// parameterless constructor when they have one, so field initializers of transient fields
    /// run) and filled when their record comes. Dictionaries and sets are filled last, once every
    /// key is complete. Stored fields the type no longer has are skipped.
    /// </summary>
    public class ObjectReader
    {
        public BinaryReader reader;

        private readonly Dictionary<int, object> objects = new Dictionary<int, object>();
        private readonly Dictionary<int, Type> objectTypes = new Dictionary<int, Type>();
        /// <summary>
        /// Index i is the i-th type the writer named. Unresolved types are kept as null so that
        /// later indices still line up.
        /// </summary>
        private readonly List<Type> types = new List<Type>();
        private readonly List<Action> deferred = new List<Action>();

        public object ReadObjectResult()
        {
            object root = ReadValue();
            for (int id = reader.ReadInt32(); id >= 0; id = reader.ReadInt32())
                ReadRecord(id);
            // Keys may be objects whose fields arrive in a later record. Filling dictionaries and
            // sets only now means every key already has its fields, and so its hash and equality,
            // when it is added.
            foreach (Action a in deferred) a();
            deferred.Clear();
            return root;
        }

        private Type ReadType()
        {
            int index = reader.ReadInt32();
            // A known index needs no name. Any other index means a new type, and its
            // assembly-qualified name follows.
            if (index < types.Count) return types[index];
            string name = reader.ReadString();
            Type type = Type.GetType(name, false);
            if (type == null)
            {
                // Fallback when the assembly-qualified name does not resolve: the part before the
                // first comma, the full type name, is searched in every loaded assembly.
                string fullName = name.Split(',')[0];
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if ((type = a.GetType(fullName, false)) != null) break;
            }
            types.Add(type);
            return type;
        }

        private object ReadValue()
        {
            var tag = (Tag)reader.ReadByte();
            switch (tag)
            {
                case Tag.Null: return null;
                case Tag.String: return reader.ReadString();
                case Tag.Bool: return reader.ReadBoolean();
                case Tag.Byte: return reader.ReadByte();
                case Tag.SByte: return reader.ReadSByte();
                case Tag.Int16: return reader.ReadInt16();
                case Tag.UInt16: return reader.ReadUInt16();
                case Tag.Int32: return reader.ReadInt32();
                case Tag.UInt32: return reader.ReadUInt32();
                case Tag.Int64: return reader.ReadInt64();
                case Tag.UInt64: return reader.ReadUInt64();
                case Tag.Single: return reader.ReadSingle();
                case Tag.Double: return reader.ReadDouble();
                case Tag.Char: return reader.ReadChar();
                case Tag.Decimal: return reader.ReadDecimal();
                case Tag.Enum:
                {
                    Type type = ReadType();
                    // Enums are stored as Int64 whatever their underlying type, and Enum.ToObject
                    // turns the number back into the enum.
                    long value = reader.ReadInt64();
                    return type != null ? Enum.ToObject(type, value) : null;
                }
                case Tag.Type: return ReadType();
                case Tag.Struct:
                {
                    Type type = ReadType();
                    // Fields are set on this boxed instance, so the returned box carries them. An
                    // unknown type gives null after its fields are read and skipped.
                    object boxed = type != null ? Activator.CreateInstance(type) : null;
                    ReadFields(boxed, type);
                    return boxed;
                }
                case Tag.Delegate: return ReadDelegate();
                case Tag.Ref:
                {
                    object o;
                    objects.TryGetValue(reader.ReadInt32(), out o);
                    return o;
                }
                case Tag.Provided:
                {
                    Type type = ReadType();
                    object key = ReadValue();
                    // The provider lookup walks base types, so one registered for a base class
                    // serves the stored derived type. The key is read first and then passed to
                    // fromKey.
                    Helpers.ObjectProvider provider = type != null ? Helpers.FindObjectProvider(type) : null;
                    return provider != null ? provider.fromKey(key) : null;
                }
                case Tag.Singleton:
                {
                    int id = reader.ReadInt32();
                    Type type = ReadType();
                    Func<object> provider = type != null ? Helpers.FindSingletonProvider(type) : null;
                    // The live instance is returned. Its record comes later as Kind.Fields and
                    // writes the stored fields onto it.
                    object o = provider != null ? provider() : null;
                    objects[id] = o;
                    objectTypes[id] = type;
                    return o;
                }
                case Tag.NewRef:
                {
                    int id = reader.ReadInt32();
                    Type type = ReadType();
                    object o = null;
                    if (type != null && type.IsArray)
                    {
                        // An array's header carries its rank and each dimension's length, so it
                        // can be allocated here and filled when its record comes.
                        var lengths = new int[reader.ReadInt32()];
                        for (int d = 0; d < lengths.Length; d++) lengths[d] = reader.ReadInt32();
                        o = Array.CreateInstance(type.GetElementType(), lengths);
                    }
                    else if (type != null)
                    {
                        o = Create(type);
                    }
                    objects[id] = o;
                    objectTypes[id] = type;
                    return o;
                }
            }
            throw new InvalidDataException("Unknown value tag " + tag);
        }

        /// <summary>
        /// Abstract types give null. A parameterless constructor, public or not, is run when there
        /// is one, so initializers of unstored fields still apply. Without one, FormatterServices
        /// makes the object with every field at its default and no constructor called.
        /// </summary>
        private static object Create(Type type)
        {
            if (type.IsAbstract) return null;
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            return FormatterServices.GetUninitializedObject(type);
        }

        /// <summary>
        /// Each invocation entry is a declaring type, a method token resolved in that type's
        /// module, and a target. An entry is dropped when its type or token does not resolve, or
        /// when an instance method's target came back null. CreateDelegate returns null on a
        /// signature mismatch, and Delegate.Combine ignores nulls, so with no entries left the
        /// result is null.
        /// </summary>
        private object ReadDelegate()
        {
            Type delegateType = ReadType();
            int count = reader.ReadInt32();
            Delegate result = null;
            for (int i = 0; i < count; i++)
            {
                Type declaring = ReadType();
                int token = reader.ReadInt32();
                object target = ReadValue();
                MethodInfo method = null;
                try { method = declaring != null ? declaring.Module.ResolveMethod(token) as MethodInfo : null; }
                catch (ArgumentException) { }
                if (delegateType == null || method == null || (!method.IsStatic && target == null)) continue;
                Delegate d = method.IsStatic
                    ? Delegate.CreateDelegate(delegateType, method, false)
                    : Delegate.CreateDelegate(delegateType, target, method, false);
                result = Delegate.Combine(result, d);
            }
            return result;
        }

        private void ReadFields(object o, Type type)
        {
            int count = reader.ReadInt32();
            FieldInfo[] fields = type != null ? Helpers.GetFields(type) : new FieldInfo[0];
            var used = new bool[fields.Length];
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                object value = ReadValue();
                if (o == null) continue;
                for (int f = 0; f < fields.Length; f++)
                {
                    // Matching uses StoredName, so an [Obsolete] field with an OriginalName takes
                    // data stored under that name. The used array lets each field take at most one
                    // value, and since GetFields lists base fields first, as the writer does, a
                    // duplicate name x goes first to the base field. Unmatched names are dropped.
                    if (used[f] || Helpers.StoredName(fields[f]) != name) continue;
                    used[f] = true;
                    Set(fields[f], o, value);
                    break;
                }
            }
        }

        /// <summary>
        /// A mismatched value is converted only when it is IConvertible and the field, or its
        /// Nullable's underlying type, is a primitive or enum. A stored Int32 5 in a float field
        /// becomes 5f. Other mismatches leave the field unchanged. An out-of-range number, such as
        /// 300 for a byte, makes Convert.ChangeType throw OverflowException.
        /// </summary>
        private static void Set(FieldInfo field, object o, object value)
        {
            Type ft = field.FieldType;
            if (value != null && !ft.IsInstanceOfType(value))
            {
                Type target = Nullable.GetUnderlyingType(ft) ?? ft;
                if (!(value is IConvertible) || !(target.IsPrimitive || target.IsEnum)) return;
                value = target.IsEnum ? Enum.ToObject(target, Convert.ToInt64(value)) : Convert.ChangeType(value, target);
            }
            if (value == null && ft.IsValueType && Nullable.GetUnderlyingType(ft) == null) return;
            field.SetValue(o, value);
        }

        private void ReadRecord(int id)
        {
            object o;
            Type type;
            objects.TryGetValue(id, out o);
            objectTypes.TryGetValue(id, out type);
            var kind = (Kind)reader.ReadByte();
            if (kind == Kind.Fields)
            {
                ReadFields(o, type);
                return;
            }
            int count = reader.ReadInt32();
            var items = new List<object>(kind == Kind.Dictionary ? count * 2 : count);
            // A dictionary stores count pairs, so 2 × count values alternate key and value. All of
            // them are read even when the object is null.
            for (int i = 0; i < (kind == Kind.Dictionary ? count * 2 : count); i++) items.Add(ReadValue());
            if (o == null) return;
            switch (kind)
            {
                case Kind.Array:
                    var array = (Array)o;
                    Type element = type.GetElementType();
                    // Flat position i is split into one index per dimension, the last varying
                    // fastest, as the writer enumerated it. For a 2×3 array, i = 4 gives 4 % 3 =
                    // 1, then 1 % 2 = 1: index [1, 1]. Items past the length, of the wrong type,
                    // or null for a value-type element are skipped.
                    var index = new int[array.Rank];
                    for (int i = 0; i < items.Count && i < array.Length; i++)
                    {
                        int rest = i;
                        for (int d = array.Rank - 1; d >= 0; d--)
                        {
                            index[d] = rest % array.GetLength(d);
                            rest /= array.GetLength(d);
                        }
                        if (items[i] != null && !element.IsInstanceOfType(items[i])) continue;
                        if (items[i] == null && element.IsValueType) continue;
                        array.SetValue(items[i], index);
                    }
                    break;
                case Kind.List:
                    foreach (object item in items) ((IList)o).Add(item);
                    break;
                case Kind.Dictionary:
                    deferred.Add(() =>
                    {
                        var dict = (IDictionary)o;
                        for (int i = 0; i + 1 < items.Count; i += 2)
                            if (items[i] != null) dict[items[i]] = items[i + 1];
                    });
                    break;
                case Kind.Collection:
                    MethodInfo add = Kinds.AddMethod(type);
                    // A stack enumerates from its top, so the writer stored it top first. A stack
                    // pushed 1, 2, 3 is stored as 3, 2, 1 and pushed back in reverse as 1, 2, 3.
                    IEnumerable<object> ordered = add.Name == "Push" ? Enumerable.Reverse(items) : items;
                    deferred.Add(() =>
                    {
                        foreach (object item in ordered) add.Invoke(o, new[] { item });
                    });
                    break;
            }
        }
    }
}
