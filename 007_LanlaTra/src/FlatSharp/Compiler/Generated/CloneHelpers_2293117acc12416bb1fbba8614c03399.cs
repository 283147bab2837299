/*
 * Makes copies of the AgentLibFlatbuffers Finding, Inputs and Results objects and of the lists
 * they hold, with the overload chosen by the static type of the value. Table objects are copied
 * with their copy constructors and lists go through FlatSharp's VectorCloneHelpers. Numbers and
 * strings are returned as they are, since they cannot be changed in place.
 */
#nullable enable

namespace FlatSharp.Compiler.Generated
{
    using System.Runtime.CompilerServices;

    using FlatSharp;
    using FlatSharp.Attributes;

    internal static class CloneHelpers_2293117acc12416bb1fbba8614c03399
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static AgentLibFlatbuffers.Finding? Clone(AgentLibFlatbuffers.Finding? item)
        {
            // A null table stays null; otherwise the copy constructor builds the new object.
            return item is null ? null : new AgentLibFlatbuffers.Finding(item);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static System.Collections.Generic.IList<string> Clone(System.Collections.Generic.IList<string> item)
        {
            // The Clone method group is passed as the per-element copier and binds to the string
            // overload.
            return FlatSharp.Internal.VectorCloneHelpers.Clone<string>(item, Clone);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong Clone(ulong item)
        {
            return item;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Clone(uint item)
        {
            return item;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Clone(double item)
        {
            return item;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string Clone(string item)
        {
            // Strings are immutable, so returning the same reference is a valid copy.
            return item;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static AgentLibFlatbuffers.Inputs? Clone(AgentLibFlatbuffers.Inputs? item)
        {
            return item is null ? null : new AgentLibFlatbuffers.Inputs(item);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static System.Collections.Generic.IList<ulong> Clone(System.Collections.Generic.IList<ulong> item)
        {
            // No element copier is passed because ulong elements are values and copy by
            // assignment.
            return FlatSharp.Internal.VectorCloneHelpers.Clone<ulong>(item);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static AgentLibFlatbuffers.Results? Clone(AgentLibFlatbuffers.Results? item)
        {
            return item is null ? null : new AgentLibFlatbuffers.Results(item);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static System.Collections.Generic.IList<AgentLibFlatbuffers.Finding> Clone(System.Collections.Generic.IList<AgentLibFlatbuffers.Finding> item)
        {
            // The Finding overload is passed as the per-element copier, so each element goes
            // through its copy constructor.
            return FlatSharp.Internal.VectorCloneHelpers.Clone<AgentLibFlatbuffers.Finding>(item, Clone);
        }
    }
}
