// The table writer that the generated serializer calls but that the first commit lacks, written
// from its callers in the style of the code around it: the table starts with the soffset to its
// vtable, each field sits at a fixed offset in it, absent vectors get a 0 vtable entry.
using System;
using FlatSharp;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersGroupedBatch
{
    public partial class Finding
    {
        sealed partial class GeneratedSerializer
        {
            /// <summary>
            /// Writes the table (40 bytes: soffset at 0, group_index at 4, input_type at 8, rule_id
            /// at 16, score at 24, input_index at 32, matched_ids at 36) and the uoffset to it at
            /// offset.
            /// </summary>
            private static void WriteInlineValueOf_02b2ca5d069f417d8c0f7b32e09dce6a<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Finding value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(40, 8);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 6)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 40, 2);
                spanWriter.WriteUShort(vtable, 8, 4);
                WriteInlineValueOf_97330fdfa3534ba3aaf1e3b4da4f0539(spanWriter, span, value.input_type, tableStart + 8);
                spanWriter.WriteUShort(vtable, 16, 6);
                WriteInlineValueOf_97330fdfa3534ba3aaf1e3b4da4f0539(spanWriter, span, value.rule_id, tableStart + 16);
                spanWriter.WriteUShort(vtable, 4, 8);
                WriteInlineValueOf_298202adaef84dcc84f2d01eab9a1e0c(spanWriter, span, value.group_index, tableStart + 4);
                spanWriter.WriteUShort(vtable, 32, 10);
                WriteInlineValueOf_298202adaef84dcc84f2d01eab9a1e0c(spanWriter, span, value.input_index, tableStart + 32);
                if (value.matched_ids != null)
                {
                    spanWriter.WriteUShort(vtable, 36, 12);
                    WriteInlineValueOf_8f528bcce51a4003b22b163e693d0360(spanWriter, span, value.matched_ids, tableStart + 36, context, tableMetadata_5608bc66bedf423493d729eebc655325.matched_ids);
                }
                spanWriter.WriteUShort(vtable, 24, 14);
                WriteInlineValueOf_3f898906f7e3407bb93c607099bd28b5(spanWriter, span, value.score, tableStart + 24);
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }
        }
    }
}
