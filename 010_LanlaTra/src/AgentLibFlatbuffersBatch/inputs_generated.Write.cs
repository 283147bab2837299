// The table writer that the generated serializer calls but that the first commit lacks, written
// from its callers in the style of the code around it: the table starts with the soffset to its
// vtable, each field sits at a fixed offset in it, absent vectors get a 0 vtable entry.
using System;
using FlatSharp;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersBatch
{
    public partial class Inputs
    {
        sealed partial class GeneratedSerializer
        {
            /// <summary>
            /// Writes the table (32 bytes: soffset at 0, input_values at 4, input_keys at 8,
            /// input_types at 12, rules at 16, eval_options at 24) and the uoffset to it at offset.
            /// </summary>
            private static void WriteInlineValueOf_ec0c12eb1aa249b99cf1b9cd828c6955<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Inputs value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(32, 8);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 5)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 32, 2);
                if (value.input_values != null)
                {
                    spanWriter.WriteUShort(vtable, 4, 4);
                    WriteInlineValueOf_25105692d3d74596bc4d189d787fb813(spanWriter, span, value.input_values, tableStart + 4, context, tableMetadata_394d78b2e96a45bc98490d0d6f75cba7.input_values);
                }
                if (value.input_keys != null)
                {
                    spanWriter.WriteUShort(vtable, 8, 6);
                    WriteInlineValueOf_25105692d3d74596bc4d189d787fb813(spanWriter, span, value.input_keys, tableStart + 8, context, tableMetadata_394d78b2e96a45bc98490d0d6f75cba7.input_keys);
                }
                if (value.input_types != null)
                {
                    spanWriter.WriteUShort(vtable, 12, 8);
                    WriteInlineValueOf_523a9aefbe0f464b8d7ddf06d321f349(spanWriter, span, value.input_types, tableStart + 12, context);
                }
                spanWriter.WriteUShort(vtable, 16, 10);
                WriteInlineValueOf_8136afeac8f84008aef810b13477e77d(spanWriter, span, value.rules, tableStart + 16);
                spanWriter.WriteUShort(vtable, 24, 12);
                WriteInlineValueOf_8136afeac8f84008aef810b13477e77d(spanWriter, span, value.eval_options, tableStart + 24);
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }
        }
    }
}
