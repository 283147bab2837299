using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AgentLibFlatbuffersGroupedBatch;
using FlatSharp;
using FlatSharp.Internal;

namespace Telrario.AgentLib
{
    /// <summary>
    /// The batch evaluations: the inputs go to the native library as FlatBuffers (Inputs,
    /// GroupedInputs) and its answer comes back as FlatBuffers (Results, GroupedOutputs).
    /// </summary>
    public partial class AgentLibModule
    {
        private delegate int NativeBatchCall(nint buffer, uint bufferSize, out nuint resultSize, out nint result);

        /// <summary>
        /// One result per finding of the native library; a finding names its input by index into
        /// the three input vectors.
        /// </summary>
        private IReadOnlyList<EvalBatchResult> EvaluateInputBatch(AgentLibFlatbuffersBatch.Inputs inputs)
        {
            var serializer = AgentLibFlatbuffersBatch.Inputs.Serializer;
            var bytes = new byte[serializer.GetMaxSize(inputs)];
            var output = CallBatch(bytes, serializer.Write(bytes, inputs), _bindings.EvaluateInputBatch);
            var findings = output == null ? null : AgentLibFlatbuffersBatch.Results.Serializer.Parse(output).findings;
            if (findings == null || findings.Count == 0)
            {
                return NO_BATCH_RESULTS;
            }

            var results = new List<EvalBatchResult>(findings.Count);
            foreach (var finding in findings)
            {
                var index = checked((int)finding.input_index);
                var input = new EvaluateInputBatchItem(inputs.input_values[index], inputs.input_keys[index], (InputType)inputs.input_types[index]);
                results.Add(new EvalBatchResult(input, (RuleType)finding.rule_id, finding.score, CloneMatchedIds(finding.matched_ids)));
            }

            return results;
        }

        /// <summary>
        /// A finding names its input by group and by the input's place in the group (the value of
        /// pair n sits at 2n + 1). Timings come one per input and requested rule, in the order of
        /// the groups, their inputs and the rule bits.
        /// </summary>
        private EvalGroupedBatchResults EvaluateGroupedBatch(GroupedInputs groupedInputs)
        {
            var bytes = WriteGroupedInputs(groupedInputs, out var length);
            var output = CallBatch(bytes, length, _bindings.EvaluateGroupedBatch);
            if (output == null)
            {
                return NO_GROUPED_BATCH_RESULTS;
            }

            var outputs = GroupedOutputs.Serializer.Parse(output);
            var findings = new List<EvalGroupedBatchFinding>();
            foreach (var finding in outputs.findings ?? Array.Empty<Finding>())
            {
                var group = groupedInputs.input_groups[checked((int)finding.group_index)];
                var value = group.inputs[checked((2 * (int)finding.input_index) + 1)];
                findings.Add(new EvalGroupedBatchFinding((InputType)finding.input_type, value, (RuleType)finding.rule_id, finding.score, CloneMatchedIds(finding.matched_ids)));
            }

            var timings = new List<EvalGroupedBatchTiming>();
            var elapsedTimes = outputs.elapsed_times ?? Array.Empty<Timing>();
            var rulesPerInput = 0;
            foreach (RuleType rule in Enum.GetValues(typeof(RuleType)))
            {
                if ((groupedInputs.rules & (ulong)rule) != 0)
                {
                    rulesPerInput++;
                }
            }

            var next = 0;
            foreach (var group in groupedInputs.input_groups)
            {
                for (var i = 1; i < group.inputs.Count; i += 2)
                {
                    for (var r = 0; r < rulesPerInput && next < elapsedTimes.Count; r++, next++)
                    {
                        var elapsed = elapsedTimes[next];
                        timings.Add(new EvalGroupedBatchTiming((InputType)group.input_type, group.inputs[i], (RuleType)elapsed.rule_id, elapsed.nanoseconds));
                    }
                }
            }

            return new EvalGroupedBatchResults(findings, timings);
        }

        /// <summary>
        /// Copies the serialized input into native memory for the call and copies the native answer
        /// out before freeing it; null when the library answers with nothing.
        /// </summary>
        private byte[] CallBatch(byte[] input, int length, NativeBatchCall call)
        {
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.Copy(input, 0, buffer, length);
                call(buffer, (uint)length, out var resultSize, out var result);
                try
                {
                    if (result == IntPtr.Zero || resultSize == 0)
                    {
                        return null;
                    }

                    var output = new byte[checked((int)resultSize)];
                    Marshal.Copy(result, output, 0, output.Length);
                    return output;
                }
                finally
                {
                    _bindings.FreeBatchResult(result);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// GroupedInputs has no generated serializer, so its table is written here: soffset at 0,
        /// input_groups at 4, rules at 8, eval_options at 16, timing at 24. Each group is
        /// serialized by Inputs.Serializer and placed whole, 8-aligned, after the vector; its
        /// offsets are relative, so it reads the same there.
        /// </summary>
        private static byte[] WriteGroupedInputs(GroupedInputs groupedInputs, out int length)
        {
            var groups = groupedInputs.input_groups ?? Array.Empty<AgentLibFlatbuffersGroupedBatch.Inputs>();
            var serializedGroups = new List<byte[]>(groups.Count);
            var groupLengths = new List<int>(groups.Count);
            var maxSize = 4 + 7 + 32 + 12 + 2 + 4 + (4 * groups.Count);
            foreach (var group in groups)
            {
                var groupBytes = new byte[AgentLibFlatbuffersGroupedBatch.Inputs.Serializer.GetMaxSize(group)];
                groupLengths.Add(AgentLibFlatbuffersGroupedBatch.Inputs.Serializer.Write(groupBytes, group));
                serializedGroups.Add(groupBytes);
                maxSize = checked(maxSize + groupBytes.Length + 7);
            }

            var bytes = new byte[maxSize];
            var span = bytes.AsSpan();
            var writer = default(SpanWriter);
            var context = new SerializationContext(bytes.Length);
            context.AllocateSpace(4, 4);
            var tableStart = context.AllocateSpace(25, 8);
            writer.WriteUOffset(span, 0, tableStart);
            Span<byte> vtable = stackalloc byte[4 + (2 * 4)];
            vtable.Clear();
            writer.WriteUShort(vtable, (ushort)vtable.Length, 0);
            writer.WriteUShort(vtable, 25, 2);
            writer.WriteUShort(vtable, 8, 4);
            writer.WriteULong(span, groupedInputs.rules, tableStart + 8);
            writer.WriteUShort(vtable, 16, 6);
            writer.WriteULong(span, groupedInputs.eval_options, tableStart + 16);
            writer.WriteUShort(vtable, 4, 8);
            var vectorStart = context.AllocateVector(4, groups.Count, 4);
            writer.WriteUOffset(span, tableStart + 4, vectorStart);
            writer.WriteInt(span, groups.Count, vectorStart);
            for (var i = 0; i < groups.Count; i++)
            {
                var groupStart = context.AllocateSpace(groupLengths[i], 8);
                serializedGroups[i].AsSpan(0, groupLengths[i]).CopyTo(span.Slice(groupStart));
                var groupTable = groupStart + BinaryPrimitives.ReadInt32LittleEndian(serializedGroups[i]);
                writer.WriteUOffset(span, vectorStart + 4 + (4 * i), groupTable);
            }

            writer.WriteUShort(vtable, 24, 10);
            writer.WriteBool(span, groupedInputs.timing, tableStart + 24);
            writer.WriteInt(span, tableStart - context.FinishVTable(span, vtable), tableStart);
            length = context.Offset;
            return bytes;
        }
    }
}
