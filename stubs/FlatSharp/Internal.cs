// Stand-in for part of the FlatSharp runtime (FlatSharp.Runtime is not served). Written from the
// generated serializers in 010_LanlaTra/src/AgentLibFlatbuffers*; only the members they use.
// Data is laid out front to back: a parent (root uoffset, table, vector) is allocated before what
// it points to, so every uoffset points forward, as FlatBuffers requires.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace FlatSharp.Internal
{
    public interface IGeneratedSerializer<T>
    {
        FlatBufferDeserializationOption DeserializationOption { get; }

        void Write<TSpanWriter>(TSpanWriter writer, Span<byte> target, T root, int offset, SerializationContext context)
            where TSpanWriter : ISpanWriter;

        int GetMaxSize(T root);

        T Parse<TInputBuffer>(TInputBuffer buffer, in GeneratedSerializerParseArguments arguments)
            where TInputBuffer : IInputBuffer;
    }

    public readonly struct GeneratedSerializerParseArguments
    {
        public GeneratedSerializerParseArguments(int offset, short depthLimit)
        {
            Offset = offset;
            DepthLimit = depthLimit;
        }

        /// <summary>
        /// Where the uoffset of the root table sits.
        /// </summary>
        public int Offset { get; }

        public short DepthLimit { get; }
    }

    /// <summary>
    /// Hands out space in the buffer being written, front to back.
    /// </summary>
    public sealed class SerializationContext
    {
        /// <summary>
        /// The most padding an 8-byte scalar (ulong, long, double) may need.
        /// </summary>
        public const int MaxAlignment = 7;

        private readonly int _capacity;

        public SerializationContext(int capacity)
        {
            _capacity = capacity;
        }

        /// <summary>
        /// The number of bytes allocated so far.
        /// </summary>
        public int Offset { get; private set; }

        /// <summary>
        /// Allocates bytesNeeded bytes starting at a multiple of alignment and returns where they
        /// start.
        /// </summary>
        public int AllocateSpace(int bytesNeeded, int alignment)
        {
            var start = Align(Offset, alignment);
            Reserve(start, bytesNeeded);
            return start;
        }

        /// <summary>
        /// Allocates a vector: a 4-byte length prefix, then length items of itemSize bytes, the
        /// first of which starts at a multiple of itemAlignment. Returns where the length prefix
        /// starts.
        /// </summary>
        public int AllocateVector(int itemAlignment, int length, int itemSize)
        {
            var start = Align(Offset, 4);
            while ((start + 4) % itemAlignment != 0)
            {
                start += 4;
            }

            Reserve(start, checked(4 + (length * itemSize)));
            return start;
        }

        /// <summary>
        /// Copies a finished vtable into the buffer and returns where it starts.
        /// </summary>
        public int FinishVTable(Span<byte> buffer, ReadOnlySpan<byte> vtable)
        {
            var start = AllocateSpace(vtable.Length, 2);
            vtable.CopyTo(buffer.Slice(start));
            return start;
        }

        private static int Align(int offset, int alignment)
        {
            return checked((offset + alignment - 1) / alignment * alignment);
        }

        private void Reserve(int start, int bytesNeeded)
        {
            var end = checked(start + bytesNeeded);
            if (end > _capacity)
            {
                throw new InvalidOperationException($"The buffer of {_capacity} bytes is too small; {end} are needed.");
            }

            Offset = end;
        }
    }

    /// <summary>
    /// Names a table field; carried to the vectors read from it.
    /// </summary>
    public sealed class TableFieldContext
    {
        public TableFieldContext(string fullName, bool sharedString, bool writeThrough)
        {
            FullName = fullName;
            SharedString = sharedString;
            WriteThrough = writeThrough;
        }

        public string FullName { get; }

        public bool SharedString { get; }

        public bool WriteThrough { get; }
    }

    /// <summary>
    /// The vtable of a table: the table starts with an soffset to it (vtable = table - soffset);
    /// it holds its own length, the table's length, then one ushort offset per field (0 = absent).
    /// </summary>
    public struct VTable4
    {
        private int _position;
        private int _fieldCount;

        public static void Create<TInputBuffer>(TInputBuffer buffer, int offset, out VTable4 item)
            where TInputBuffer : IInputBuffer
        {
            item = default;
            VTableReader.Locate(buffer, offset, out item._position, out item._fieldCount);
        }

        public int OffsetOf<TInputBuffer>(TInputBuffer buffer, int index)
            where TInputBuffer : IInputBuffer
        {
            return VTableReader.OffsetOf(buffer, _position, _fieldCount, index);
        }
    }

    /// <summary>
    /// As VTable4, for tables of up to eight fields.
    /// </summary>
    public struct VTable8
    {
        private int _position;
        private int _fieldCount;

        public static void Create<TInputBuffer>(TInputBuffer buffer, int offset, out VTable8 item)
            where TInputBuffer : IInputBuffer
        {
            item = default;
            VTableReader.Locate(buffer, offset, out item._position, out item._fieldCount);
        }

        public int OffsetOf<TInputBuffer>(TInputBuffer buffer, int index)
            where TInputBuffer : IInputBuffer
        {
            return VTableReader.OffsetOf(buffer, _position, _fieldCount, index);
        }
    }

    internal static class VTableReader
    {
        public static void Locate<TInputBuffer>(TInputBuffer buffer, int tableOffset, out int position, out int fieldCount)
            where TInputBuffer : IInputBuffer
        {
            position = checked(tableOffset - buffer.ReadInt(tableOffset));
            if (position < 0 || position + 4 > buffer.Length)
            {
                throw new System.IO.InvalidDataException($"Bad vtable at {position} for the table at {tableOffset}.");
            }

            var length = buffer.ReadUShort(position);
            if (length < 4 || position + length > buffer.Length)
            {
                throw new System.IO.InvalidDataException($"Bad vtable at {position} for the table at {tableOffset}.");
            }

            fieldCount = (length - 4) / 2;
        }

        public static int OffsetOf<TInputBuffer>(TInputBuffer buffer, int position, int fieldCount, int index)
            where TInputBuffer : IInputBuffer
        {
            return index < fieldCount ? buffer.ReadUShort(position + 4 + (2 * index)) : 0;
        }
    }

    /// <summary>
    /// A vector read from a buffer: a uint length, then the items; each item is parsed when it is
    /// read. It cannot be changed.
    /// </summary>
    public abstract class FlatBufferVector<T, TInputBuffer> : IList<T>, IReadOnlyList<T>
        where TInputBuffer : IInputBuffer
    {
        private readonly TInputBuffer _memory;
        private readonly int _offset;
        private readonly int _itemSize;
        private readonly short _remainingDepth;
        private readonly TableFieldContext _fieldContext;

        protected FlatBufferVector(TInputBuffer memory, int offset, int itemSize, short remainingDepth, in TableFieldContext fieldContext)
        {
            if (remainingDepth <= 0)
            {
                throw new System.IO.InvalidDataException("The buffer nests deeper than the depth limit.");
            }

            _memory = memory;
            _offset = checked(offset + 4);
            _itemSize = itemSize;
            _remainingDepth = (short)(remainingDepth - 1);
            _fieldContext = fieldContext;
            Count = checked((int)memory.ReadUInt(offset));
            if (_offset + ((long)Count * itemSize) > memory.Length)
            {
                throw new System.IO.InvalidDataException($"The vector at {offset} runs past the end of the buffer.");
            }
        }

        public int Count { get; }

        public bool IsReadOnly => true;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count)
                {
                    throw new IndexOutOfRangeException();
                }

                ParseItem(_memory, _offset + (index * _itemSize), _remainingDepth, _fieldContext, out var item);
                return item;
            }

            set => throw new NotMutableException();
        }

        protected abstract void ParseItem(TInputBuffer memory, int offset, short remainingDepth, TableFieldContext fieldContext, out T item);

        protected abstract void WriteThrough(T item, Span<byte> data);

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int IndexOf(T item)
        {
            for (var i = 0; i < Count; i++)
            {
                if (EqualityComparer<T>.Default.Equals(this[i], item))
                {
                    return i;
                }
            }

            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (var i = 0; i < Count; i++)
            {
                array[arrayIndex + i] = this[i];
            }
        }

        public void Add(T item) => throw new NotMutableException();

        public void Insert(int index, T item) => throw new NotMutableException();

        public bool Remove(T item) => throw new NotMutableException();

        public void RemoveAt(int index) => throw new NotMutableException();

        public void Clear() => throw new NotMutableException();
    }

    public static class SerializationHelpers
    {
        public static void EnsureNonNull<T>(T item)
            where T : class
        {
            if (item == null)
            {
                throw new InvalidOperationException("A FlatBuffers vector cannot hold null items.");
            }
        }

        /// <summary>
        /// An upper bound of the bytes a string takes: length prefix, UTF-8 bytes, NUL and padding.
        /// </summary>
        public static int GetMaxSize(string value)
        {
            return checked(4 + Encoding.UTF8.GetMaxByteCount(value.Length) + 1 + 3);
        }
    }

    public static class VectorCloneHelpers
    {
        public static IList<T> Clone<T>(IList<T> source)
        {
            return source == null ? null : new List<T>(source);
        }

        public static IList<T> Clone<T>(IList<T> source, Func<T, T> cloneItem)
        {
            if (source == null)
            {
                return null;
            }

            var clone = new List<T>(source.Count);
            foreach (var item in source)
            {
                clone.Add(cloneItem(item));
            }

            return clone;
        }
    }

    /// <summary>
    /// Static forms of the reads IInputBuffer offers.
    /// </summary>
    public static class InputBufferExtensions
    {
        public static int ReadUOffset<TInputBuffer>(TInputBuffer buffer, int offset)
            where TInputBuffer : IInputBuffer
        {
            return buffer.ReadUOffset(offset);
        }

        public static string ReadString<TInputBuffer>(TInputBuffer buffer, int offset)
            where TInputBuffer : IInputBuffer
        {
            return buffer.ReadString(offset);
        }
    }

    /// <summary>
    /// Static forms of the writes ISpanWriter offers.
    /// </summary>
    public static class SpanWriterExtensions
    {
        public static void WriteUOffset<TSpanWriter>(TSpanWriter writer, Span<byte> span, int offset, int targetOffset)
            where TSpanWriter : ISpanWriter
        {
            writer.WriteUOffset(span, offset, targetOffset);
        }

        public static void WriteString<TSpanWriter>(TSpanWriter writer, Span<byte> span, string value, int offset, SerializationContext context)
            where TSpanWriter : ISpanWriter
        {
            writer.WriteString(span, value, offset, context);
        }
    }
}
