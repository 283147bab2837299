// Stand-in for part of the FlatSharp runtime (FlatSharp.Runtime is not served). Written from the
// generated serializers in 010_LanlaTra/src/AgentLibFlatbuffers*; only the members they use.
// Writes FlatBuffers scalars little-endian, as the format lays them out.
using System;
using System.Buffers.Binary;
using System.Text;
using FlatSharp.Internal;

namespace FlatSharp
{
    public interface ISpanWriter
    {
        void WriteBool(Span<byte> span, bool value, int offset);

        void WriteUShort(Span<byte> span, ushort value, int offset);

        void WriteInt(Span<byte> span, int value, int offset);

        void WriteUInt(Span<byte> span, uint value, int offset);

        void WriteLong(Span<byte> span, long value, int offset);

        void WriteULong(Span<byte> span, ulong value, int offset);

        void WriteDouble(Span<byte> span, double value, int offset);

        /// <summary>
        /// Writes at offset the uoffset to targetOffset, which lies after it.
        /// </summary>
        void WriteUOffset(Span<byte> span, int offset, int targetOffset);

        /// <summary>
        /// Allocates value as a FlatBuffers string (uint length, UTF-8 bytes, NUL) and writes its
        /// uoffset at offset.
        /// </summary>
        void WriteString(Span<byte> span, string value, int offset, SerializationContext context);
    }

    public struct SpanWriter : ISpanWriter
    {
        public void WriteBool(Span<byte> span, bool value, int offset) => span[offset] = value ? (byte)1 : (byte)0;

        public void WriteUShort(Span<byte> span, ushort value, int offset) => BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(offset), value);

        public void WriteInt(Span<byte> span, int value, int offset) => BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset), value);

        public void WriteUInt(Span<byte> span, uint value, int offset) => BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(offset), value);

        public void WriteLong(Span<byte> span, long value, int offset) => BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset), value);

        public void WriteULong(Span<byte> span, ulong value, int offset) => BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(offset), value);

        public void WriteDouble(Span<byte> span, double value, int offset) => WriteLong(span, BitConverter.DoubleToInt64Bits(value), offset);

        public void WriteUOffset(Span<byte> span, int offset, int targetOffset)
        {
            if (targetOffset <= offset)
            {
                throw new InvalidOperationException($"A uoffset points forward; {targetOffset} is not after {offset}.");
            }

            WriteUInt(span, checked((uint)(targetOffset - offset)), offset);
        }

        public void WriteString(Span<byte> span, string value, int offset, SerializationContext context)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            var start = context.AllocateVector(1, bytes.Length + 1, 1);
            WriteUOffset(span, offset, start);
            WriteInt(span, bytes.Length, start);
            bytes.AsSpan().CopyTo(span.Slice(start + 4));
            span[start + 4 + bytes.Length] = 0;
        }
    }
}
