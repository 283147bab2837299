// Stand-in for part of the FlatSharp runtime (FlatSharp.Runtime is not served). Written from the
// generated serializers in 010_LanlaTra/src/AgentLibFlatbuffers*; only the members they use.
// Buffers read FlatBuffers data little-endian, as the format lays it out.
using System;
using System.Buffers.Binary;
using System.Text;

namespace FlatSharp
{
    /// <summary>
    /// A buffer holding serialized FlatBuffers data.
    /// </summary>
    public interface IInputBuffer
    {
        int Length { get; }

        ReadOnlySpan<byte> GetReadOnlySpan();

        ushort ReadUShort(int offset);

        int ReadInt(int offset);

        uint ReadUInt(int offset);

        long ReadLong(int offset);

        ulong ReadULong(int offset);

        double ReadDouble(int offset);

        /// <summary>
        /// Reads the uoffset at offset: the distance forward to what it points to.
        /// </summary>
        int ReadUOffset(int offset);

        /// <summary>
        /// Reads the string the uoffset at offset points to: a uint length, then UTF-8 bytes.
        /// </summary>
        string ReadString(int offset);
    }

    public interface IInputBuffer2 : IInputBuffer
    {
    }

    /// <summary>
    /// Little-endian reads over a span, shared by the buffer types below.
    /// </summary>
    internal static class ScalarReader
    {
        public static ushort ReadUShort(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset));

        public static int ReadInt(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset));

        public static uint ReadUInt(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));

        public static long ReadLong(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset));

        public static ulong ReadULong(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset));

        public static double ReadDouble(ReadOnlySpan<byte> data, int offset) => BitConverter.Int64BitsToDouble(ReadLong(data, offset));

        public static int ReadUOffset(ReadOnlySpan<byte> data, int offset)
        {
            var value = ReadUInt(data, offset);
            if (value == 0 || value > int.MaxValue || offset + (long)value >= data.Length)
            {
                throw new System.IO.InvalidDataException($"Bad uoffset {value} at {offset}.");
            }

            return (int)value;
        }

        public static string ReadString(ReadOnlySpan<byte> data, int offset)
        {
            var start = checked(offset + ReadUOffset(data, offset));
            var length = checked((int)ReadUInt(data, start));
            return Encoding.UTF8.GetString(data.Slice(start + 4, length).ToArray());
        }
    }

    public struct ArrayInputBuffer : IInputBuffer2
    {
        private readonly byte[] _data;

        public ArrayInputBuffer(byte[] data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public int Length => _data.Length;

        public ReadOnlySpan<byte> GetReadOnlySpan() => _data;

        public ushort ReadUShort(int offset) => ScalarReader.ReadUShort(_data, offset);

        public int ReadInt(int offset) => ScalarReader.ReadInt(_data, offset);

        public uint ReadUInt(int offset) => ScalarReader.ReadUInt(_data, offset);

        public long ReadLong(int offset) => ScalarReader.ReadLong(_data, offset);

        public ulong ReadULong(int offset) => ScalarReader.ReadULong(_data, offset);

        public double ReadDouble(int offset) => ScalarReader.ReadDouble(_data, offset);

        public int ReadUOffset(int offset) => ScalarReader.ReadUOffset(_data, offset);

        public string ReadString(int offset) => ScalarReader.ReadString(_data, offset);
    }

    public struct ArraySegmentInputBuffer : IInputBuffer2
    {
        private readonly ArraySegment<byte> _data;

        public ArraySegmentInputBuffer(ArraySegment<byte> data)
        {
            _data = data;
        }

        public int Length => _data.Count;

        public ReadOnlySpan<byte> GetReadOnlySpan() => _data;

        public ushort ReadUShort(int offset) => ScalarReader.ReadUShort(_data, offset);

        public int ReadInt(int offset) => ScalarReader.ReadInt(_data, offset);

        public uint ReadUInt(int offset) => ScalarReader.ReadUInt(_data, offset);

        public long ReadLong(int offset) => ScalarReader.ReadLong(_data, offset);

        public ulong ReadULong(int offset) => ScalarReader.ReadULong(_data, offset);

        public double ReadDouble(int offset) => ScalarReader.ReadDouble(_data, offset);

        public int ReadUOffset(int offset) => ScalarReader.ReadUOffset(_data, offset);

        public string ReadString(int offset) => ScalarReader.ReadString(_data, offset);
    }

    public struct MemoryInputBuffer : IInputBuffer2
    {
        private readonly Memory<byte> _data;

        public MemoryInputBuffer(Memory<byte> data)
        {
            _data = data;
        }

        public int Length => _data.Length;

        public ReadOnlySpan<byte> GetReadOnlySpan() => _data.Span;

        public ushort ReadUShort(int offset) => ScalarReader.ReadUShort(_data.Span, offset);

        public int ReadInt(int offset) => ScalarReader.ReadInt(_data.Span, offset);

        public uint ReadUInt(int offset) => ScalarReader.ReadUInt(_data.Span, offset);

        public long ReadLong(int offset) => ScalarReader.ReadLong(_data.Span, offset);

        public ulong ReadULong(int offset) => ScalarReader.ReadULong(_data.Span, offset);

        public double ReadDouble(int offset) => ScalarReader.ReadDouble(_data.Span, offset);

        public int ReadUOffset(int offset) => ScalarReader.ReadUOffset(_data.Span, offset);

        public string ReadString(int offset) => ScalarReader.ReadString(_data.Span, offset);
    }

    public struct ReadOnlyMemoryInputBuffer : IInputBuffer2
    {
        private readonly ReadOnlyMemory<byte> _data;

        public ReadOnlyMemoryInputBuffer(ReadOnlyMemory<byte> data)
        {
            _data = data;
        }

        public int Length => _data.Length;

        public ReadOnlySpan<byte> GetReadOnlySpan() => _data.Span;

        public ushort ReadUShort(int offset) => ScalarReader.ReadUShort(_data.Span, offset);

        public int ReadInt(int offset) => ScalarReader.ReadInt(_data.Span, offset);

        public uint ReadUInt(int offset) => ScalarReader.ReadUInt(_data.Span, offset);

        public long ReadLong(int offset) => ScalarReader.ReadLong(_data.Span, offset);

        public ulong ReadULong(int offset) => ScalarReader.ReadULong(_data.Span, offset);

        public double ReadDouble(int offset) => ScalarReader.ReadDouble(_data.Span, offset);

        public int ReadUOffset(int offset) => ScalarReader.ReadUOffset(_data.Span, offset);

        public string ReadString(int offset) => ScalarReader.ReadString(_data.Span, offset);
    }
}
