#pragma warning disable 1591

namespace FlatSharp.Compiler.Generated
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using FlatSharp;
    using FlatSharp.Attributes;
    using FlatSharp.Internal;

    internal static class CloneHelpers_99b82fa66ef744889b1f174b4a17e2b6
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Finding Clone(global::AgentLibFlatbuffersBatch.Finding item)
        {
            // A null Finding gives back null instead of throwing. Any other value goes to
            // Finding's copy constructor, so how deep the copy goes depends on that constructor.
            return item is null ? (global::AgentLibFlatbuffersBatch.Finding)null : new global::AgentLibFlatbuffersBatch.Finding(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<string> Clone(global::System.Collections.Generic.IList<string> item)
        {
            // The Clone passed as the element callback binds to Clone(string), so each string
            // element is reused as it is.
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone<string>(item, Clone);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static ulong Clone(ulong item)
        {
            // A value type is copied just by being returned, so this overload does no work. It
            // lets a single Clone call compile for every member type.
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static uint Clone(uint item)
        {
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static double Clone(double item)
        {
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static string Clone(string item)
        {
            // .NET strings are immutable, so returning the same instance works the same as a copy.
            return item;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Inputs Clone(global::AgentLibFlatbuffersBatch.Inputs item)
        {
            return item is null ? (global::AgentLibFlatbuffersBatch.Inputs)null : new global::AgentLibFlatbuffersBatch.Inputs(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<ulong> Clone(global::System.Collections.Generic.IList<ulong> item)
        {
            // No element callback is passed here, unlike the string and Finding lists, because
            // ulong elements are values.
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone<ulong>(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Results Clone(global::AgentLibFlatbuffersBatch.Results item)
        {
            // Results follows the same null-or-copy-constructor rule as Finding and Inputs.
            return item is null ? (global::AgentLibFlatbuffersBatch.Results)null : new global::AgentLibFlatbuffersBatch.Results(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<global::AgentLibFlatbuffersBatch.Finding> Clone(global::System.Collections.Generic.IList<global::AgentLibFlatbuffersBatch.Finding> item)
        {
            // The callback binds to Clone(Finding), which turns a null element into null and
            // copy-constructs any other element.
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone<global::AgentLibFlatbuffersBatch.Finding>(item, Clone);
        }
    }
}
#pragma warning restore 1591
