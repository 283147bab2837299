// The table writer that the generated serializer calls but that the first commit lacks, written
// from its callers in the style of the code around it: the table starts with the soffset to its
// vtable, each field sits at a fixed offset in it, absent vectors get a 0 vtable entry.
using System;
using FlatSharp;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersBatch
{
    public partial class Results
    {
        sealed partial class GeneratedSerializer
        {
            /// <summary>
            /// Writes the table (8 bytes: soffset at 0, findings at 4) and the uoffset to it at
            /// offset.
            /// </summary>
            private static void WriteInlineValueOf_73a31cf1cd4d4e8799c1dc739edc1a0b<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Results value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(8, 4);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 1)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 8, 2);
                if (value.findings != null)
                {
                    spanWriter.WriteUShort(vtable, 4, 4);
                    WriteInlineValueOf_4fbd671cfd0d470c9fba6444ffdcff1f(spanWriter, span, value.findings, tableStart + 4, context);
                }
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }

            /// <summary>
            /// Writes the table (36 bytes: soffset at 0, matched_ids at 4, rule_id at 8, input_type
            /// at 16, score at 24, input_index at 32) and the uoffset to it at offset.
            /// </summary>
            private static void WriteInlineValueOf_339dc8b9e8df4804aa455feea89381c1<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Finding value, int offset, SerializationContext context)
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
                    WriteInlineValueOf_f5b93ab4c07f41de98367094b6cb3f01(spanWriter, span, value.matched_ids, tableStart + 4, context, tableMetadata_864303a6a0c94261ab5bd5d6cbf698d5.matched_ids);
                }
                spanWriter.WriteUShort(vtable, 8, 6);
                WriteInlineValueOf_7bc29103c3bc419ebd745ae7e7980446(spanWriter, span, value.rule_id, tableStart + 8);
                spanWriter.WriteUShort(vtable, 16, 8);
                WriteInlineValueOf_7bc29103c3bc419ebd745ae7e7980446(spanWriter, span, value.input_type, tableStart + 16);
                spanWriter.WriteUShort(vtable, 32, 10);
                WriteInlineValueOf_77a44a57076841c5a285411763929a5d(spanWriter, span, value.input_index, tableStart + 32);
                spanWriter.WriteUShort(vtable, 24, 12);
                WriteInlineValueOf_d921f80a45b54b4eb5c4850c8fa733e2(spanWriter, span, value.score, tableStart + 24);
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }
        }
    }
}
