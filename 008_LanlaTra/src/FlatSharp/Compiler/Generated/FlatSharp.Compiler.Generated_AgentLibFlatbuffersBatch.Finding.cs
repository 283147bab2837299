namespace FlatSharp.Compiler.Generated
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using FlatSharp;
    using FlatSharp.Attributes;
    using FlatSharp.Internal;
    
    #pragma warning disable SA1403 // Single namespace
    #pragma warning disable SA1649 // File name match
    
    /// <summary>
    /// Contains clone helpers for the type 'AgentLibFlatbuffersBatch.Finding'.
    /// </summary>
    internal static class CloneHelpers_6b57820dd190441fafdf18c048d00eab
    {
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Finding Clone(global::AgentLibFlatbuffersBatch.Finding item)
        {
            // Wraps the source in the generated Finding copy constructor; a null item stays null.
            return item is null ? null : new global::AgentLibFlatbuffersBatch.Finding(item);
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IList<string> Clone(IList<string> item)
        {
            // The element delegate is the string overload, which returns each string as is because
            // strings are immutable.
            return VectorCloneHelpers.Clone(item, Clone);
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong Clone(ulong item)
        {
            // Value types are copied on return, so the scalar overloads need no extra work.
            return item;
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Clone(uint item)
        {
            return item;
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Clone(double item)
        {
            return item;
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string Clone(string item)
        {
            // Returns the same string instance, which is enough because strings cannot change.
            return item;
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Inputs Clone(global::AgentLibFlatbuffersBatch.Inputs item)
        {
            // Inputs and Results follow the Finding pattern: null stays null, otherwise the copy
            // constructor builds a new object.
            return item is null ? null : new global::AgentLibFlatbuffersBatch.Inputs(item);
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IList<ulong> Clone(IList<ulong> item)
        {
            // No element delegate is passed, since ulong elements are plain values.
            return VectorCloneHelpers.Clone(item);
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Results Clone(global::AgentLibFlatbuffersBatch.Results item)
        {
            return item is null ? null : new global::AgentLibFlatbuffersBatch.Results(item);
        }
    
        /// <summary>
        /// Contains a delegate which clones T.
        /// </summary>
        /// <param name="item">The item to clone.</param>
        /// <returns>The cloned object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IList<global::AgentLibFlatbuffersBatch.Finding> Clone(IList<global::AgentLibFlatbuffersBatch.Finding> item)
        {
            // Each Finding element is cloned through the Finding overload, so list elements are
            // not shared with the source list.
            return VectorCloneHelpers.Clone(item, Clone);
        }
    }
}
#pragma warning restore SA1403 // Single namespace
#pragma warning restore SA1649 // File name match
