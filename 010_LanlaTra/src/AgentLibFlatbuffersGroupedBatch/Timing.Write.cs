// The table writer that the generated serializer calls but that the first commit lacks, written
// from its callers in the style of the code around it: the table starts with the soffset to its
// vtable, each field sits at a fixed offset in it, absent vectors get a 0 vtable entry.
using System;
using FlatSharp;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersGroupedBatch
{
    public partial class Timing
    {
        sealed partial class GeneratedSerializer
        {
            /// <summary>
            /// Writes the table (24 bytes: soffset at 0, rule_id at 8, nanoseconds at 16) and the
            /// uoffset to it at offset.
            /// </summary>
            private static void WriteInlineValueOf_2be95ee46b3a46ee8b55389ee3bb5fc3<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Timing value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(24, 8);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 2)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 24, 2);
                spanWriter.WriteUShort(vtable, 8, 4);
                WriteInlineValueOf_2b70406468ce453e9f56849be86b2972(spanWriter, span, value.rule_id, tableStart + 8);
                spanWriter.WriteUShort(vtable, 16, 6);
                WriteInlineValueOf_2342dbbe3e6d494f9a4f78ba15c2ae34(spanWriter, span, value.nanoseconds, tableStart + 16);
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }
        }
    }
}
