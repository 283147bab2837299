#pragma warning disable 1591

namespace FlatSharp.Compiler.Generated
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using FlatSharp;
    using FlatSharp.Attributes;
    using FlatSharp.Internal;

    internal static class CloneHelpers_ba211d326ce14e8baaed053db6df76e1
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.Finding Clone(global::AgentLibFlatbuffersGroupedBatch.Finding item)
        {
            // A null Finding gives back null. Anything else is copied by Finding's copy
            // constructor.
            return item is null ? (global::AgentLibFlatbuffersGroupedBatch.Finding)null : new global::AgentLibFlatbuffersGroupedBatch.Finding(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static ulong Clone(ulong item)
        {
            // Value types are copied when they are returned, so no work is needed.
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Clone(uint item)
        {
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<string> Clone(global::System.Collections.Generic.IList<string> item)
        {
            // The callback resolves to Clone(string), which reuses each immutable string.
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone<string>(item, Clone);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static double Clone(double item)
        {
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static string Clone(string item)
        {
            // .NET strings are immutable, so sharing the instance is the same as copying it.
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.GroupedInputs Clone(global::AgentLibFlatbuffersGroupedBatch.GroupedInputs item)
        {
            // GroupedInputs is copied by its copy constructor. A null input gives back null.
            return item is null ? (global::AgentLibFlatbuffersGroupedBatch.GroupedInputs)null : new global::AgentLibFlatbuffersGroupedBatch.GroupedInputs(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<global::AgentLibFlatbuffersGroupedBatch.Inputs> Clone(global::System.Collections.Generic.IList<global::AgentLibFlatbuffersGroupedBatch.Inputs> item)
        {
            // The callback binds to Clone(Inputs), declared further down. In C#, the order of
            // declarations does not affect overload resolution.
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone<global::AgentLibFlatbuffersGroupedBatch.Inputs>(item, Clone);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static bool Clone(bool item)
        {
            // A bool is a value and is returned as it is.
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.Inputs Clone(global::AgentLibFlatbuffersGroupedBatch.Inputs item)
        {
            // A null Inputs gives back null. Anything else is copy-constructed.
            return item is null ? (global::AgentLibFlatbuffersGroupedBatch.Inputs)null : new global::AgentLibFlatbuffersGroupedBatch.Inputs(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.GroupedOutputs Clone(global::AgentLibFlatbuffersGroupedBatch.GroupedOutputs item)
        {
            // GroupedOutputs follows the same null-or-copy-constructor rule.
            return item is null ? (global::AgentLibFlatbuffersGroupedBatch.GroupedOutputs)null : new global::AgentLibFlatbuffersGroupedBatch.GroupedOutputs(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<global::AgentLibFlatbuffersGroupedBatch.Finding> Clone(global::System.Collections.Generic.IList<global::AgentLibFlatbuffersGroupedBatch.Finding> item)
        {
            // Each element goes through Clone(Finding), so a null element stays null.
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone<global::AgentLibFlatbuffersGroupedBatch.Finding>(item, Clone);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<global::AgentLibFlatbuffersGroupedBatch.Timing> Clone(global::System.Collections.Generic.IList<global::AgentLibFlatbuffersGroupedBatch.Timing> item)
        {
            // The callback resolves to Clone(Timing), declared just below.
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone<global::AgentLibFlatbuffersGroupedBatch.Timing>(item, Clone);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.Timing Clone(global::AgentLibFlatbuffersGroupedBatch.Timing item)
        {
            // A null Timing gives back null. Anything else is copied by Timing's copy constructor.
            return item is null ? (global::AgentLibFlatbuffersGroupedBatch.Timing)null : new global::AgentLibFlatbuffersGroupedBatch.Timing(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static long Clone(long item)
        {
            // A long is a value and is returned unchanged.
            return item;
        }
    }
}
#pragma warning restore 1591
