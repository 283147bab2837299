// The table writer that the generated serializer calls but that the first commit lacks, written
// from its callers in the style of the code around it: the table starts with the soffset to its
// vtable, each field sits at a fixed offset in it, absent vectors get a 0 vtable entry.
using System;
using FlatSharp;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersBatch
{
    public partial class Finding
    {
        sealed partial class GeneratedSerializer
        {
            /// <summary>
            /// Writes the table (36 bytes: soffset at 0, matched_ids at 4, rule_id at 8, input_type
            /// at 16, score at 24, input_index at 32) and the uoffset to it at offset.
            /// </summary>
            private static void WriteInlineValueOf_d54278b1c85c48c88afea4460002a302<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Finding value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(36, 8);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 5)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 36, 2);
                if (value.matched_ids != null)
                {
                    spanWriter.WriteUShort(vtable, 4, 4);
                    WriteInlineValueOf_046783a7330e41b9b2bcb9ced46a4a8b(spanWriter, span, value.matched_ids, tableStart + 4, context, tableMetadata_864303a6a0c94261ab5bd5d6cbf698d5.matched_ids);
                }
                spanWriter.WriteUShort(vtable, 8, 6);
                WriteInlineValueOf_94697faf5fc148019b1d1b95b1bb4cda(spanWriter, span, value.rule_id, tableStart + 8);
                spanWriter.WriteUShort(vtable, 16, 8);
                WriteInlineValueOf_94697faf5fc148019b1d1b95b1bb4cda(spanWriter, span, value.input_type, tableStart + 16);
                spanWriter.WriteUShort(vtable, 32, 10);
                WriteInlineValueOf_a856515e7e08411293fa646a14c0baa9(spanWriter, span, value.input_index, tableStart + 32);
                spanWriter.WriteUShort(vtable, 24, 12);
                WriteInlineValueOf_9a9b2fb144c2425099302110c18ce790(spanWriter, span, value.score, tableStart + 24);
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }
        }
    }
}
