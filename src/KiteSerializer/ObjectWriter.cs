/*
 * Serializes an object graph. Primitives, enums, types and structs are written inline. Any other
 * object gets an id and a header at its first encounter and is queued; its content follows later
 * as a record, and later encounters write only a Ref. ids, queue and types persist across calls,
 * so WriteObject comes first and, unless it flushed all, FlushObjectQueuePartBasedOnTime is called
 * until QueueCount is 0, when the ending -1 is written. A record reads its object when it is
 * written, so changes made between calls appear in the output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace KiteSerializer
{
    /// <summary>
    /// Writes an object graph to writer. WriteObject writes the root as a reference; each object
    /// reached is queued once and written later as a record (id, kind, content), so shared and
    /// cyclic references come back as they were. Fields are stored by name. The stream ends with
    /// id -1 once the queue is empty: at once when WriteObject is told to flush, else after
    /// enough calls of FlushObjectQueuePartBasedOnTime.
    /// </summary>
    public class ObjectWriter
    {
        public BinaryWriter writer;

        /// <summary>Time one FlushObjectQueuePartBasedOnTime call may spend, in milliseconds.</summary>
        public long flushTimeBudgetMs = 10;

        /// <summary>
        /// Ids run 0, 1, 2 in order of first encounter, because each new id is the dictionary's
        /// count.
        /// </summary>
        private readonly Dictionary<object, int> ids = new Dictionary<object, int>(ReferenceComparer.instance);
        private readonly Queue<object> queue = new Queue<object>();
        /// <summary>
        /// Maps each type to its index in order of first write, and the reader rebuilds the same
        /// list.
        /// </summary>
        private readonly Dictionary<Type, int> types = new Dictionary<Type, int>();

        public int QueueCount { get { return queue.Count; } }

        public void WriteObject(object o, bool flushAll)
        {
            WriteValue(o);
            if (flushAll)
            {
                while (queue.Count > 0) WriteRecord(queue.Dequeue());
            }
            // Without this end marker the reader goes on reading records, so while objects remain
            // the caller must finish with FlushObjectQueuePartBasedOnTime.
            if (queue.Count == 0) writer.Write(-1);
        }

        public void FlushObjectQueuePartBasedOnTime()
        {
            var watch = Stopwatch.StartNew();
            // The budget is checked before each record, so one long record can run past it, and a
            // budget of 0 writes nothing.
            while (queue.Count > 0 && watch.ElapsedMilliseconds < flushTimeBudgetMs)
                WriteRecord(queue.Dequeue());
            if (queue.Count == 0) writer.Write(-1);
        }

        private void WriteType(Type type)
        {
            int index;
            if (types.TryGetValue(type, out index))
            {
                writer.Write(index);
                return;
            }
            index = types.Count;
            types.Add(type, index);
            writer.Write(index);
            writer.Write(type.AssemblyQualifiedName);
        }

        private void WriteTag(Tag tag)
        {
            writer.Write((byte)tag);
        }

        private void WriteValue(object v)
        {
            if (v == null) { WriteTag(Tag.Null); return; }
            Type type = v.GetType();
            // Type.GetTypeCode of an enum gives its underlying type's code, so enums are forced
            // past the primitive cases to keep their type.
            switch (type.IsEnum ? TypeCode.Object : Type.GetTypeCode(type))
            {
                case TypeCode.String: WriteTag(Tag.String); writer.Write((string)v); return;
                case TypeCode.Boolean: WriteTag(Tag.Bool); writer.Write((bool)v); return;
                case TypeCode.Byte: WriteTag(Tag.Byte); writer.Write((byte)v); return;
                case TypeCode.SByte: WriteTag(Tag.SByte); writer.Write((sbyte)v); return;
                case TypeCode.Int16: WriteTag(Tag.Int16); writer.Write((short)v); return;
                case TypeCode.UInt16: WriteTag(Tag.UInt16); writer.Write((ushort)v); return;
                case TypeCode.Int32: WriteTag(Tag.Int32); writer.Write((int)v); return;
                case TypeCode.UInt32: WriteTag(Tag.UInt32); writer.Write((uint)v); return;
                case TypeCode.Int64: WriteTag(Tag.Int64); writer.Write((long)v); return;
                case TypeCode.UInt64: WriteTag(Tag.UInt64); writer.Write((ulong)v); return;
                case TypeCode.Single: WriteTag(Tag.Single); writer.Write((float)v); return;
                case TypeCode.Double: WriteTag(Tag.Double); writer.Write((double)v); return;
                case TypeCode.Char: WriteTag(Tag.Char); writer.Write((char)v); return;
                case TypeCode.Decimal: WriteTag(Tag.Decimal); writer.Write((decimal)v); return;
            }
            if (type.IsEnum)
            {
                WriteTag(Tag.Enum);
                WriteType(type);
                // A ulong-based enum is cast unchecked because Convert.ToInt64 would throw above
                // long.MaxValue. ulong.MaxValue becomes -1, and the reader's Enum.ToObject turns
                // it back.
                writer.Write(Enum.GetUnderlyingType(type) == typeof(ulong) ? unchecked((long)(ulong)v) : Convert.ToInt64(v));
                return;
            }
            // This test has to come before the MemberInfo test below; Type is a MemberInfo and
            // would otherwise be written as null.
            if (v is Type)
            {
                WriteTag(Tag.Type);
                WriteType((Type)v);
                return;
            }
            if (type.IsValueType)
            {
                // A struct has no id, so the same value in two fields is written twice and read
                // back as two copies.
                WriteTag(Tag.Struct);
                WriteType(type);
                WriteFields(v, type);
                return;
            }
            if (v is Delegate)
            {
                WriteDelegate((Delegate)v);
                return;
            }
            if (Helpers.IsTransientType(type) || v is MemberInfo || v is System.Threading.Thread
                || (v is UnityEngine.Object && (UnityEngine.Object)v == null))
            {
                WriteTag(Tag.Null);
                return;
            }
            int id;
            // Only objects given an id below are found here. Provided objects never get one, so
            // they are written by key every time.
            if (ids.TryGetValue(v, out id))
            {
                WriteTag(Tag.Ref);
                writer.Write(id);
                return;
            }
            Helpers.ObjectProvider provider = Helpers.FindObjectProvider(type);
            if (provider != null)
            {
                WriteTag(Tag.Provided);
                WriteType(type);
                WriteValue(provider.toKey(v));
                return;
            }
            bool singleton = Helpers.FindSingletonProvider(type) != null;
            if (!singleton && v is UnityEngine.Object)
            {
                // Engine objects cannot be made by the reader; only provided ones are kept.
                WriteTag(Tag.Null);
                return;
            }
            // The header is written now and the content later from the queue. Arrays add their
            // rank and each length so the reader can allocate them before their record.
            id = ids.Count;
            ids.Add(v, id);
            queue.Enqueue(v);
            WriteTag(singleton ? Tag.Singleton : Tag.NewRef);
            writer.Write(id);
            WriteType(type);
            if (!singleton && type.IsArray)
            {
                var array = (Array)v;
                writer.Write(array.Rank);
                for (int d = 0; d < array.Rank; d++) writer.Write(array.GetLength(d));
            }
        }

        /// <summary>
        /// Writes the delegate type, then for each kept invocation entry the method's declaring
        /// type, metadata token and target (null for a static method). If every entry is skipped,
        /// the count is 0 and the reader returns null.
        /// </summary>
        private void WriteDelegate(Delegate d)
        {
            var entries = new List<Delegate>();
            foreach (Delegate e in d.GetInvocationList())
            {
                // A generic method, or one of a generic class, cannot be found again by its token.
                if (!e.Method.IsGenericMethod && !e.Method.DeclaringType.IsGenericType) entries.Add(e);
            }
            WriteTag(Tag.Delegate);
            WriteType(d.GetType());
            writer.Write(entries.Count);
            foreach (Delegate e in entries)
            {
                WriteType(e.Method.DeclaringType);
                writer.Write(e.Method.MetadataToken);
                WriteValue(e.Target);
            }
        }

        private void WriteFields(object o, Type type)
        {
            var fields = new List<FieldInfo>();
            // [Obsolete] fields are never written; they only take values on read.
            foreach (FieldInfo f in Helpers.GetFields(type))
                if (!Helpers.IsObsolete(f)) fields.Add(f);
            writer.Write(fields.Count);
            foreach (FieldInfo f in fields)
            {
                writer.Write(f.Name);
                WriteValue(f.GetValue(o));
            }
        }

        private void WriteRecord(object o)
        {
            Type type = o.GetType();
            int id = ids[o];
            writer.Write(id);
            // A singleton is always stored as fields, even when it is a collection, because the
            // reader applies its record to the live instance as fields.
            Kind kind = Helpers.FindSingletonProvider(type) != null ? Kind.Fields : Kinds.Of(type);
            writer.Write((byte)kind);
            switch (kind)
            {
                case Kind.Array:
                    var array = (Array)o;
                    writer.Write(array.Length);
                    // foreach walks a multi-dimensional array with the last index fastest, and the
                    // reader maps positions back the same way.
                    foreach (object item in array) WriteValue(item);
                    break;
                case Kind.Dictionary:
                    var dict = (IDictionary)o;
                    writer.Write(dict.Count);
                    foreach (DictionaryEntry e in dict)
                    {
                        WriteValue(e.Key);
                        WriteValue(e.Value);
                    }
                    break;
                case Kind.List:
                case Kind.Collection:
                    var items = new List<object>();
                    foreach (object item in (IEnumerable)o) items.Add(item);
                    writer.Write(items.Count);
                    foreach (object item in items) WriteValue(item);
                    break;
                default:
                    WriteFields(o, type);
                    break;
            }
        }
    }
}
