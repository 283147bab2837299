// The table writer that the generated serializer calls but that the first commit lacks, written
// from its callers in the style of the code around it: the table starts with the soffset to its
// vtable, each field sits at a fixed offset in it, absent vectors get a 0 vtable entry.
using System;
using FlatSharp;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersGroupedBatch
{
    public partial class Inputs
    {
        sealed partial class GeneratedSerializer
        {
            /// <summary>
            /// Writes the table (16 bytes: soffset at 0, inputs at 4, input_type at 8) and the
            /// uoffset to it at offset.
            /// </summary>
            private static void WriteInlineValueOf_b7a6f4dc661c4493937d187dbcb13113<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, Inputs value, int offset, SerializationContext context)
                where TSpanWriter : ISpanWriter
            {
                var tableStart = context.AllocateSpace(16, 8);
                spanWriter.WriteUOffset(span, offset, tableStart);
                Span<byte> vtable = stackalloc byte[4 + (2 * 2)];
                vtable.Clear();
                spanWriter.WriteUShort(vtable, (ushort)vtable.Length, 0);
                spanWriter.WriteUShort(vtable, 16, 2);
                spanWriter.WriteUShort(vtable, 8, 4);
                WriteInlineValueOf_9695e20afda64313a161e1bc93673c2c(spanWriter, span, value.input_type, tableStart + 8);
                if (value.inputs != null)
                {
                    spanWriter.WriteUShort(vtable, 4, 6);
                    WriteInlineValueOf_7cfd2706dfdc4ceab195b80b78846b9e(spanWriter, span, value.inputs, tableStart + 4, context, tableMetadata_29cd3aef8cb44ca6acb6d3f288b79371.inputs);
                }
                spanWriter.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            }
        }
    }
}
