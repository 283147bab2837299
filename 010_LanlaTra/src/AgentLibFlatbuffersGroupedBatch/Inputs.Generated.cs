/*
 * Defines a FlatBuffers table holding a ulong and a list of strings, with a serializer that sizes,
 * writes and lazily reads it. Writing first asks GetMaxSize for a worst-case byte count, then
 * Write lays out the table, the string vector and each string. Parsing follows the root offset to
 * the table and wraps the buffer in a reader subclass of Inputs. The reader's getters read from
 * the buffer through the table's vtable on every access, and its setters throw. The string list
 * comes back as a vector that reads each element when it is asked for.
 */
#pragma warning disable 1591

using global::System;
using global::System.Collections.Generic;
using FlatSharp;
using FlatSharp.Attributes;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersGroupedBatch
{

    [FlatBufferTable]
    public partial class Inputs : IFlatBufferSerializable<Inputs>
    {
        /// <summary>
        /// New instances start with input_type at 0 and inputs null; a null list is skipped when
        /// sizing, so an empty-looking object still has a valid 38-byte estimate.
        /// </summary>
        public Inputs()
        {
            this.input_type = default(ulong);
            this.inputs = default(IList<string>);
        }

        /// <summary>
        /// Used only by the reader subclass, which cannot go through the public constructor because
        /// that one assigns properties whose overridden setters throw NotMutableException.
        /// </summary>
        protected Inputs(FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// The number in FlatBufferItem is the vtable slot; ReadIndex0Value looks this field up in
        /// slot 0 and ReadIndex1Value looks up slot 1 for inputs.
        /// </summary>
        [FlatBufferItem(0)]
        public virtual ulong input_type { get; set; }

        [FlatBufferItem(1)]
        public virtual IList<string> inputs { get; set; }

        /// <summary>
        /// Copies each field through the clone helpers; a null source throws NullReferenceException
        /// on the first field access.
        /// </summary>
        public Inputs(Inputs source)
        {
            this.input_type = global::FlatSharp.Compiler.Generated.CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4.Clone(source.input_type);
            this.inputs = global::FlatSharp.Compiler.Generated.CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4.Clone(source.inputs);

        }

        /// <summary>
        /// Called at the end of the reader constructor, after the vtable is loaded; the body is
        /// empty.
        /// </summary>
        protected void OnFlatSharpDeserialized(FlatBufferDeserializationContext context)
        {
        }


        ISerializer IFlatBufferSerializable.Serializer => Serializer;
        ISerializer<Inputs> IFlatBufferSerializable<Inputs>.Serializer => Serializer;
        /// <summary>
        /// Built once per process; both explicit interface properties above return this same
        /// instance.
        /// </summary>
        public static ISerializer<Inputs> Serializer { get; } = (new GeneratedSerializer()).AsISerializer();

        [FlatSharpGeneratedSerializer(FlatBufferDeserializationOption.Lazy)]
        sealed partial class GeneratedSerializer : IGeneratedSerializer<global::AgentLibFlatbuffersGroupedBatch.Inputs>
        {
            /// <summary>
            /// Names every concrete writer and input-buffer type in calls to Write and Parse so
            /// those generic versions are referenced; it is never meant to run, and it ends in an
            /// unconditional throw.
            /// </summary>
            public void __AotHelper()
            {
                this.Write<FlatSharp.ISpanWriter>(default, new byte[10], default, default, default);
                this.Write<FlatSharp.SpanWriter>(default, new byte[10], default, default, default);
                this.Parse<FlatSharp.IInputBuffer>(default, default);
                this.Parse<FlatSharp.IInputBuffer2>(default, default);
                this.Parse<FlatSharp.MemoryInputBuffer>(default, default);
                this.Parse<FlatSharp.ReadOnlyMemoryInputBuffer>(default, default);
                this.Parse<FlatSharp.ArrayInputBuffer>(default, default);
                this.Parse<FlatSharp.ArraySegmentInputBuffer>(default, default);
                throw new InvalidOperationException("__AotHelper is not intended to be invoked");
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static int GetMaxSizeOf_9695e20afda64313a161e1bc93673c2c(ulong value)
            {
                checked
                {
                    return (int)15;
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static ulong Read_9695e20afda64313a161e1bc93673c2c<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : FlatSharp.IInputBuffer
        {
            // Reads the 8-byte value at an absolute offset already resolved through the vtable.
            return buffer.ReadULong(offset);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static void WriteInlineValueOf_9695e20afda64313a161e1bc93673c2c<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, ulong value, int offset) where TSpanWriter : FlatSharp.ISpanWriter
        {
            spanWriter.WriteULong(span, value, offset);
        }

    /// <summary>
    /// Worst-case size of the string vector: 14 bytes of fixed allowance, 4 bytes per element for
    /// its offset slot, plus each string's own maximum. For two strings of estimated sizes 10 and
    /// 20 this gives 14 + 8 + 30 = 52. The three branches compute the same sum and differ only in
    /// how elements are indexed (array, List, other IList). Each element goes through EnsureNonNull
    /// before it is measured.
    /// </summary>
    static int GetMaxSizeOf_7cfd2706dfdc4ceab195b80b78846b9e(System.Collections.Generic.IList<string> value)
    {
        checked
        {
            int count = value.Count;
            int maxSize = 14;
            maxSize += count * 4;

            if (value is string[] valueArray)
            {
                for (int i = 0; i < valueArray.Length; ++i)
                {
                    string itemValue = valueArray[i];
                    FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
            maxSize += Inputs.GeneratedSerializer.GetMaxSizeOf_e5733b44b26f436dab97b3f3f0f23994(itemValue);
                }
            }
            else if (value is List<string> list)
            {
                for (int i = 0; i < count; ++i)
                {
                    string itemValue = list[i];
                    FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
            maxSize += Inputs.GeneratedSerializer.GetMaxSizeOf_e5733b44b26f436dab97b3f3f0f23994(itemValue);
                }
            }
            else
            {
                for (int i = 0; i < count; ++i)
                {
                    string itemValue = value[i];
                    
            FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
            maxSize += Inputs.GeneratedSerializer.GetMaxSizeOf_e5733b44b26f436dab97b3f3f0f23994(itemValue);
                }
            }

            return maxSize;
        }
    }

        /// <summary>
        /// The field holds a relative offset, so the vector starts at offset plus the value read
        /// there; 4 is the slot size, since each element is an offset to a string. No elements are
        /// read here.
        /// </summary>
        static global::System.Collections.Generic.IList<string> Read_7cfd2706dfdc4ceab195b80b78846b9e<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext) where TInputBuffer : FlatSharp.IInputBuffer
 {
     return new FlatBufferVector_d371bab0353846b888a19c40bcab5117<TInputBuffer>(buffer, checked(offset + FlatSharp.Internal.InputBufferExtensions.ReadUOffset(buffer, offset)), 4, remainingDepth, fieldContext);
 }

        /// <summary>
        /// Reserves room for the vector, points the field at it, writes the element count at the
        /// vector start, then fills one 4-byte slot per string. If the vector is placed at 100, the
        /// count goes at 100, the first string's slot at 104 and the second's at 108. The three
        /// branches mirror the sizing method and write the same bytes.
        /// </summary>
        static void WriteInlineValueOf_7cfd2706dfdc4ceab195b80b78846b9e<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, global::System.Collections.Generic.IList<string> value, int offset, FlatSharp.Internal.SerializationContext context, FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : FlatSharp.ISpanWriter
{
    checked
    {
        int count = value.Count;
        int byteLength = context.AllocateVector(4, count, 4);
        // The field at offset receives a relative offset to the vector just reserved, so this must
        // come after AllocateVector returns its position.
        FlatSharp.Internal.SpanWriterExtensions.WriteUOffset(spanWriter, span, offset, byteLength);
        spanWriter.WriteInt(span, count, byteLength);
        // Skips past the count so the first element slot follows it.
        byteLength += 4;

        if (value is string[] valueArray)
        {
            for (int i = 0; i < valueArray.Length;++i)
            {
                string itemValue = valueArray[i];
                
                // Null elements are checked again here, since sizing and writing each walk the
                // list separately.
                SerializationHelpers.EnsureNonNull(itemValue);
                Inputs.GeneratedSerializer.WriteInlineValueOf_e5733b44b26f436dab97b3f3f0f23994(spanWriter, span, itemValue, byteLength, context, fieldContext);
                // Each slot is 4 bytes; WriteString places the string's bytes elsewhere and stores
                // a reference in the slot at byteLength.
                byteLength += 4;
            }
        }
        else if (value is List<string> list)
        {
            for (int i = 0; i < count; ++i)
            {
                string itemValue = list[i];
                
                SerializationHelpers.EnsureNonNull(itemValue);
                Inputs.GeneratedSerializer.WriteInlineValueOf_e5733b44b26f436dab97b3f3f0f23994(spanWriter, span, itemValue, byteLength, context, fieldContext);
                byteLength += 4;
            }
        }
        else
        {
            for (int i = 0; i < count; ++i)
            {
                string itemValue = value[i];
                
                SerializationHelpers.EnsureNonNull(itemValue);
                Inputs.GeneratedSerializer.WriteInlineValueOf_e5733b44b26f436dab97b3f3f0f23994(spanWriter, span, itemValue, byteLength, context, fieldContext);
                byteLength += 4;
            }
        }
    }
}


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static int GetMaxSizeOf_e5733b44b26f436dab97b3f3f0f23994(string value)
        {
            
            // The string's worst-case size comes from the library helper; the vector sizing adds
            // this per element.
            return FlatSharp.Internal.SerializationHelpers.GetMaxSize(value);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static string Read_e5733b44b26f436dab97b3f3f0f23994<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : FlatSharp.IInputBuffer
        {
            
            // Follows the reference stored at offset to the string data.
            return FlatSharp.Internal.InputBufferExtensions.ReadString(buffer, offset);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static void WriteInlineValueOf_e5733b44b26f436dab97b3f3f0f23994<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, string value, int offset, FlatSharp.Internal.SerializationContext context, FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : FlatSharp.ISpanWriter
        {

            FlatSharp.Internal.SpanWriterExtensions.WriteString(spanWriter, span, value, offset, context);
        }

        /// <summary>
        /// The interface form forwards to the public Parse below.
        /// </summary>
        Inputs IGeneratedSerializer<global::AgentLibFlatbuffersGroupedBatch.Inputs>.Parse<TInputBuffer>(TInputBuffer buffer, in GeneratedSerializerParseArguments arguments) => Parse(buffer, arguments);

        public void Write<TSpanWriter>(TSpanWriter writer, System.Span<byte> target, global::AgentLibFlatbuffersGroupedBatch.Inputs root, int offset, FlatSharp.Internal.SerializationContext context) where TSpanWriter : FlatSharp.ISpanWriter 
        {
            checked
            {
                
                // Hands the whole root object to the table writer at the given offset; GetMaxSize
                // must have sized target beforehand.
                WriteInlineValueOf_b7a6f4dc661c4493937d187dbcb13113(writer, target, root, offset, context);
            }
        }

        public int GetMaxSize(global::AgentLibFlatbuffersGroupedBatch.Inputs root)
        {
            return GetMaxSizeOf_b7a6f4dc661c4493937d187dbcb13113(root);
        }

        public global::AgentLibFlatbuffersGroupedBatch.Inputs Parse<TInputBuffer>(TInputBuffer buffer, in GeneratedSerializerParseArguments args) where TInputBuffer : FlatSharp.IInputBuffer
        {
            // Parsing starts at the caller's offset with the caller's depth limit, which is passed
            // down to nested reads.
            return Read_b7a6f4dc661c4493937d187dbcb13113(buffer, args.Offset, args.DepthLimit);
        }

        /// <summary>
        /// Reports Lazy, matching the option in the class attribute and in the reader's context.
        /// </summary>
        public FlatBufferDeserializationOption DeserializationOption => FlatBufferDeserializationOption.Lazy;

        private static int GetMaxSizeOf_b7a6f4dc661c4493937d187dbcb13113(global::AgentLibFlatbuffersGroupedBatch.Inputs value)
        {
            checked
            {
                // 38 bytes is a fixed allowance that does not depend on field values; only the
                // inputs vector adds to it. An empty list gives 38 + 14 = 52.
                var byteCount = 38;

                
                global::System.Collections.Generic.IList<string> val2 = value.inputs;
                if (val2 != null) byteCount += GetMaxSizeOf_7cfd2706dfdc4ceab195b80b78846b9e(val2);
                return byteCount;
            }
        }

        static AgentLibFlatbuffersGroupedBatch.Inputs Read_b7a6f4dc661c4493937d187dbcb13113<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
        {
            // The root position holds a relative offset; adding it to offset gives the table start
            // that the reader is built on.
            return tableReader_ff24ec3eed00454d82077df26eb2f9d7<TInputBuffer>.GetOrCreate(buffer, checked(offset + buffer.ReadUOffset(offset)), remainingDepth);
        }

        /// <summary>
        /// Read-only view of one table inside a buffer; it keeps the buffer, the table start, the
        /// depth limit and the parsed vtable, and re-reads fields on each property access instead
        /// of storing them.
        /// </summary>
        private sealed class tableReader_ff24ec3eed00454d82077df26eb2f9d7<TInputBuffer> : global::AgentLibFlatbuffersGroupedBatch.Inputs, IFlatBufferDeserializedObject where TInputBuffer : IInputBuffer
        {
            private static readonly global::FlatSharp.FlatBufferDeserializationContext __CtorContext = new FlatBufferDeserializationContext(FlatBufferDeserializationOption.Lazy);
            
            private TInputBuffer __buffer;
            private int __offset;
            private short __remainingDepth;

            private global::FlatSharp.Internal.VTable4 __vtable;

            public static tableReader_ff24ec3eed00454d82077df26eb2f9d7<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
            {
                // No instance is cached: every call builds a fresh reader over the same buffer.
                return new tableReader_ff24ec3eed00454d82077df26eb2f9d7<TInputBuffer>(buffer, offset, remainingDepth);
            }

            private tableReader_ff24ec3eed00454d82077df26eb2f9d7(TInputBuffer buffer, int offset, short remainingDepth) : base (__CtorContext)
            {
                this.__buffer = buffer;
                this.__offset = offset;
                this.__remainingDepth = remainingDepth;
                // Reads the vtable for the table at offset once, so later field lookups only index
                // into it.
                global::FlatSharp.Internal.VTable4.Create(buffer, offset, out this.__vtable);
                this.OnFlatSharpDeserialized(__CtorContext);
            }

            Type IFlatBufferDeserializedObject.TableOrStructType => typeof(global::AgentLibFlatbuffersGroupedBatch.Inputs);

            FlatBufferDeserializationContext IFlatBufferDeserializedObject.DeserializationContext => __CtorContext;

            IInputBuffer IFlatBufferDeserializedObject.InputBuffer => this.__buffer;

            bool IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static ulong ReadIndex0Value(TInputBuffer buffer, int offset, global::FlatSharp.Internal.VTable4 vtable, short remainingDepth)
            {
                // A vtable entry of 0 means the field was not written. With an entry of 4 and the
                // table at 200, the value is read at 204; a missing field yields 0.
                var tableFieldOffset = vtable.OffsetOf(buffer, 0);
                var absOffset = tableFieldOffset == 0 ? 0 : checked(offset + tableFieldOffset);
                return absOffset == 0 ? default(ulong) : Read_9695e20afda64313a161e1bc93673c2c(buffer, absOffset, remainingDepth);
            }

            public override ulong input_type
            {
                get => ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                // The reader is tied to the buffer bytes, so assignment is rejected rather than
                // stored.
                set => throw new NotMutableException();
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static global::System.Collections.Generic.IList<string> ReadIndex1Value(TInputBuffer buffer, int offset, global::FlatSharp.Internal.VTable4 vtable, short remainingDepth)
            {
                var tableFieldOffset = vtable.OffsetOf(buffer, 1);
                var absOffset = tableFieldOffset == 0 ? 0 : checked(offset + tableFieldOffset);
                // A missing field gives null, not an empty list; a present one is wrapped in a
                // vector with this field's context, and no element is read at this point.
                return absOffset == 0 ? null : Read_7cfd2706dfdc4ceab195b80b78846b9e(buffer, absOffset, remainingDepth, global::AgentLibFlatbuffersGroupedBatch.Inputs.GeneratedSerializer.tableMetadata_29cd3aef8cb44ca6acb6d3f288b79371.inputs);
            }

            public override global::System.Collections.Generic.IList<string> inputs
            {
                // Each get builds a new vector object over the buffer, so two reads do not return
                // the same instance.
                get => ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                set => throw new NotMutableException();
            }
        }

        /// <summary>
        /// Holds one context per field, labeled with the field's full name; inputs passes its
        /// context to the vector reader and writer.
        /// </summary>
        private static class tableMetadata_29cd3aef8cb44ca6acb6d3f288b79371
        {
            public static readonly FlatSharp.Internal.TableFieldContext input_type = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Inputs.input_type", false, false); 
            public static readonly FlatSharp.Internal.TableFieldContext inputs = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Inputs.inputs", false, false); 
        }

            /// <summary>
            /// Lazy list over the string vector: the base class locates each element by index and
            /// item size, and this subclass turns an element offset into a string.
            /// </summary>
            public sealed class FlatBufferVector_d371bab0353846b888a19c40bcab5117<TInputBuffer> : FlatSharp.Internal.FlatBufferVector<string, TInputBuffer> where TInputBuffer : IInputBuffer
            {
                public FlatBufferVector_d371bab0353846b888a19c40bcab5117(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                    : base(memory, offset, itemSize, remainingDepth, in fieldContext)
                {
                }

                protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out string item)
                {
                    // Each element is read as a string through the same helper used for a single
                    // string.
                    item = Read_e5733b44b26f436dab97b3f3f0f23994(memory, offset, remainingDepth);
                }

                protected sealed override void WriteThrough(string item, Span<byte> data)
                {
                    // Assigning into the vector in place is not available; any write-through
                    // attempt throws.
                    throw new NotSupportedException("write through is not available for this type");
                }
            }
        }
    }
}

#pragma warning restore 1591
