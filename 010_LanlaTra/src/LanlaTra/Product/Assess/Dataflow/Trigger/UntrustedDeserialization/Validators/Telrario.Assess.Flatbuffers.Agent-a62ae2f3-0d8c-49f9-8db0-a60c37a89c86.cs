/*
 * Decides whether a deserializer object passes a binder check, and copies flatbuffer batch data.
 * FormatterValidator applies to any type implementing IFormatter and accepts an instance only when
 * its Binder is set. CloneHelpers has one Clone overload per type in the batch schema. Table types
 * (Finding, Inputs, Results) are copied through their copy constructors, with null kept as null.
 * Scalars and strings are returned unchanged, and lists go through VectorCloneHelpers, with the
 * matching element overload passed where elements need their own clone.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators
{
    using System;
    using System.Runtime.Serialization;

    public class FormatterValidator : SimpleUntrustedDeserializationValidator
    {
        public override bool CanValidate(Type thisObjectType)
        {
            // Matches IFormatter itself and any type implementing it; a null type yields false.
            return typeof(IFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            // The cast relies on the CanValidate check, since any object not implementing
            // IFormatter throws InvalidCastException here.
            var formatter = (IFormatter)thisObject;

            // A formatter with no Binder fails, whatever its other settings.
            return formatter.Binder != null;
        }
    }
}

namespace FlatSharp.Compiler.Generated
{
	using System;
	using System.Buffers;
	using System.Buffers.Binary;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using AgentLibFlatbuffersBatch;
	using FlatSharp;
	using FlatSharp.Attributes;
	using FlatSharp.Internal;

    internal static class CloneHelpers_6b05a80d182c4af0bec3bcc4a2c7cd90
    {

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Finding Clone(global::AgentLibFlatbuffersBatch.Finding item)
        {
            return item != null ? new global::AgentLibFlatbuffersBatch.Finding(item) : null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<string> Clone(global::System.Collections.Generic.IList<string> item)
        {
            // Here the method group Clone binds to Clone(string), so each element is passed
            // through unchanged.
            return VectorCloneHelpers.Clone(item, Clone);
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
            return item;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Inputs Clone(global::AgentLibFlatbuffersBatch.Inputs item)
        {
            return item != null ? new global::AgentLibFlatbuffersBatch.Inputs(item) : null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<ulong> Clone(global::System.Collections.Generic.IList<ulong> item)
        {
            // No element delegate is passed, because ulong values need no per-element clone.
            return VectorCloneHelpers.Clone(item);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Results Clone(global::AgentLibFlatbuffersBatch.Results item)
        {
            return item != null ? new global::AgentLibFlatbuffersBatch.Results(item) : null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<global::AgentLibFlatbuffersBatch.Finding> Clone(global::System.Collections.Generic.IList<global::AgentLibFlatbuffersBatch.Finding> item)
        {
            // Each element goes through Clone(Finding), so null entries stay null and the rest
            // become new instances.
            return VectorCloneHelpers.Clone(item, Clone);
        }
    }
}
