// The table writer that the generated serializer calls but that the first commit lacks, written
// from its callers in the style of the code around it: the table starts with the soffset to its
// vtable, each field sits at a fixed offset in it, absent vectors get a 0 vtable entry.
using System;
using FlatSharp;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersGroupedBatch
{
    public partial class GroupedOutputs
    {
        sealed partial class GeneratedSerializer
        {
            /// <summary>
            /// Writes the table (12 bytes: soffset at 0, findings at 4, elapsed_times at 8) and the
            /// uoffset to it at offset.
            /// </summary>
            private static void WriteInlineValueOf_c2d8f517705842ce8ab66d6eb678fa95<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, GroupedOutputs value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(12, 4);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 2)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 12, 2);
                if (value.findings != null)
                {
                    spanWriter.WriteUShort(vtable, 4, 4);
                    WriteInlineValueOf_d1f6ed1e53804d00b03399e0703d16c1(spanWriter, span, value.findings, tableStart + 4, context);
                }
                if (value.elapsed_times != null)
                {
                    spanWriter.WriteUShort(vtable, 8, 6);
                    WriteInlineValueOf_dd83c2c180a84d26ba7cd0d726063bf3(spanWriter, span, value.elapsed_times, tableStart + 8, context);
                }
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }

            /// <summary>
            /// Writes the table (40 bytes: soffset at 0, group_index at 4, input_type at 8, rule_id
            /// at 16, score at 24, input_index at 32, matched_ids at 36) and the uoffset to it at
            /// offset.
            /// </summary>
            private static void WriteInlineValueOf_1cf27d5cf4244ca99634d426ac5744dd<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Finding value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(40, 8);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 6)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 40, 2);
                spanWriter.WriteUShort(vtable, 8, 4);
                WriteInlineValueOf_f9c12aa369b3430e8bcdd898d34682c3(spanWriter, span, value.input_type, tableStart + 8);
                spanWriter.WriteUShort(vtable, 16, 6);
                WriteInlineValueOf_f9c12aa369b3430e8bcdd898d34682c3(spanWriter, span, value.rule_id, tableStart + 16);
                spanWriter.WriteUShort(vtable, 4, 8);
                WriteInlineValueOf_d4127fff7ed84de7a05183ea711a350c(spanWriter, span, value.group_index, tableStart + 4);
                spanWriter.WriteUShort(vtable, 32, 10);
                WriteInlineValueOf_d4127fff7ed84de7a05183ea711a350c(spanWriter, span, value.input_index, tableStart + 32);
                if (value.matched_ids != null)
                {
                    spanWriter.WriteUShort(vtable, 36, 12);
                    WriteInlineValueOf_f59985b7118642319e6e38dc019018b3(spanWriter, span, value.matched_ids, tableStart + 36, context, tableMetadata_5608bc66bedf423493d729eebc655325.matched_ids);
                }
                spanWriter.WriteUShort(vtable, 24, 14);
                WriteInlineValueOf_a5e50bbabeb74e40b928f2faea52643a(spanWriter, span, value.score, tableStart + 24);
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }

            /// <summary>
            /// Writes the table (24 bytes: soffset at 0, rule_id at 8, nanoseconds at 16) and the
            /// uoffset to it at offset.
            /// </summary>
            private static void WriteInlineValueOf_a3a7c709a4d142e5a6ae03fbd6c4a6a4<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Timing value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(24, 8);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 2)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 24, 2);
                spanWriter.WriteUShort(vtable, 8, 4);
                WriteInlineValueOf_f9c12aa369b3430e8bcdd898d34682c3(spanWriter, span, value.rule_id, tableStart + 8);
                spanWriter.WriteUShort(vtable, 16, 6);
                WriteInlineValueOf_95b52835b53e4e5384f2ab4656139dbf(spanWriter, span, value.nanoseconds, tableStart + 16);
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }
        }
    }
}
