/*
 * Defines Timing, a FlatBuffers table with two scalar fields, rule_id (slot 0) and nanoseconds
 * (slot 1), and the FlatSharp serializer that reads and writes it. Writing and size estimates go
 * through the nested GeneratedSerializer, which the static Serializer property exposes. Parsing
 * never fills a Timing; it returns a reader subclass that keeps the buffer and table offset and
 * decodes a field from the buffer on every property get. Those parsed objects reject setters, so
 * code that needs to edit a parsed value should first build a mutable Timing with the copy
 * constructor.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersGroupedBatch
{
    [FlatSharp.Attributes.FlatBufferTable]
    public  partial class Timing : FlatSharp.IFlatBufferSerializable<Timing>
    {
        /// <summary>
        /// Builds a mutable instance with both fields set to zero.
        /// </summary>
        public Timing()
        {
            this.rule_id = default;
            this.nanoseconds = default;
        }
        /// <summary>
        /// Used only as the base constructor of the reader subclass, which overrides both
        /// properties to read from its buffer, so nothing here sets a value.
        /// </summary>
        protected Timing(FlatSharp.FlatBufferDeserializationContext context)
        {

        }

        /// <summary>
        /// Makes a deep copy of the provided object.
        /// </summary>
        public Timing(AgentLibFlatbuffersGroupedBatch.Timing source)
        { 
            // Reads each field through the source's getters, so copying a parsed reader decodes
            // both values once and yields a settable Timing; a null source throws
            // NullReferenceException here.
            this.rule_id = FlatSharp.Compiler.Generated.CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4.Clone(source.rule_id);
            this.nanoseconds = FlatSharp.Compiler.Generated.CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4.Clone(source.nanoseconds);
        } 
        
        /// <summary>
        /// Empty hook that the reader constructor calls last, after its vtable has been loaded.
        /// </summary>
        protected void OnFlatSharpDeserialized(FlatSharp.FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// The index is the vtable slot that ReadIndex0Value looks up; renumbering it would make
        /// existing buffers decode into the wrong field.
        /// </summary>
        [FlatSharp.Attributes.FlatBufferItem(0)]
        public virtual ulong rule_id { get; set; }

        /// <summary>
        /// Slot 1, read by ReadIndex1Value; the same numbering rule as rule_id applies.
        /// </summary>
        [FlatSharp.Attributes.FlatBufferItem(1)]
        public virtual long nanoseconds { get; set; }


        /// <summary>
        /// Both explicit interface members hand out the same static Serializer instance.
        /// </summary>
        FlatSharp.ISerializer FlatSharp.IFlatBufferSerializable.Serializer => Serializer;
        FlatSharp.ISerializer<AgentLibFlatbuffersGroupedBatch.Timing> FlatSharp.IFlatBufferSerializable<AgentLibFlatbuffersGroupedBatch.Timing>.Serializer => Serializer;
        public static FlatSharp.ISerializer<AgentLibFlatbuffersGroupedBatch.Timing> Serializer { get; } = FlatSharp.ISerializerExtensions.AsISerializer<AgentLibFlatbuffersGroupedBatch.Timing>(new GeneratedSerializer());

        [FlatSharp.Attributes.FlatSharpGeneratedSerializer(FlatSharp.FlatBufferDeserializationOption.Lazy)]
        private sealed partial class GeneratedSerializer : FlatSharp.Internal.IGeneratedSerializer<AgentLibFlatbuffersGroupedBatch.Timing>
        {
            /// <summary>
            /// Not meant to run: it spells out Write with each writer type and Parse with each
            /// listed input buffer type, so those closed generic forms are referenced in code; if
            /// it were called, the loop would throw at i == 7.
            /// </summary>
            public void __AotHelper()
            {
                Write(default(FlatSharp.ISpanWriter), new byte[10], default(global::AgentLibFlatbuffersGroupedBatch.Timing), default, default(global::FlatSharp.Internal.SerializationContext));
                for (int i = 0; i < 8; ++i)
                {
                    switch (i)
                    {
                        case 0:
                        {
                            Write(default(FlatSharp.SpanWriter), new byte[10], default(global::AgentLibFlatbuffersGroupedBatch.Timing), default, default(global::FlatSharp.Internal.SerializationContext));                    break;
                        }
                        case 1:
                        {
                            Parse(default(FlatSharp.IInputBuffer), default);                    break;
                        }
                        case 2:
                        {
                            Parse(default(FlatSharp.MemoryInputBuffer), default);                    break;
                        }
                        case 3:
                        {
                            Parse(default(FlatSharp.ReadOnlyMemoryInputBuffer), default);                    break;
                        }
                        case 4:
                        {
                            Parse(default(FlatSharp.ArraySegmentInputBuffer), default);                    break;
                        }
                        case 5:
                        {
                            Parse(default(FlatSharp.ArrayInputBuffer), default);                    break;
                        }
                        case 6:
                        {
                            Parse(default(FlatSharp.IInputBuffer2), default);                    break;
                        }
                        case 7:
                        {
                            throw new System.InvalidOperationException("__AotHelper is not intended to be invoked");


                        }
                    }
                }
            }

            /// <summary>
            /// Matches the Lazy option in the attribute: Parse returns a reader that decodes on
            /// each property access instead of copying fields out.
            /// </summary>
            public FlatSharp.FlatBufferDeserializationOption DeserializationOption => FlatSharp.FlatBufferDeserializationOption.Lazy;

            public void Write<TSpanWriter>(TSpanWriter writer, System.Span<byte> target, global::AgentLibFlatbuffersGroupedBatch.Timing root, int offset, global::FlatSharp.Internal.SerializationContext context) where TSpanWriter : FlatSharp.ISpanWriter
            {
                WriteInlineValueOf_2be95ee46b3a46ee8b55389ee3bb5fc3<TSpanWriter>(writer, target, root, offset, context);
            }

            /// <summary>
            /// Returns a fixed bound of 46 bytes whatever the field values are, since both fields
            /// have a constant size.
            /// </summary>
            public int GetMaxSize(global::AgentLibFlatbuffersGroupedBatch.Timing root)
            {
                return GetMaxSizeOf_2be95ee46b3a46ee8b55389ee3bb5fc3(root);
            }

            /// <summary>
            /// Only the offset and depth limit from args reach the reader.
            /// </summary>
            public global::AgentLibFlatbuffersGroupedBatch.Timing Parse<TInputBuffer>(TInputBuffer buffer, in FlatSharp.Internal.GeneratedSerializerParseArguments args) where TInputBuffer : FlatSharp.IInputBuffer
            {
                return Read_2be95ee46b3a46ee8b55389ee3bb5fc3<TInputBuffer>(buffer, args.Offset, args.DepthLimit);
            }

            private static int GetMaxSizeOf_2be95ee46b3a46ee8b55389ee3bb5fc3(global::AgentLibFlatbuffersGroupedBatch.Timing value)
            {
                return 46;
            }

            /// <summary>
            /// The value at offset is a relative unsigned offset to the table, so the table starts
            /// at their sum; for example, offset 0 holding 12 puts the table at 12. The checked
            /// addition throws OverflowException rather than wrapping to a bad position.
            /// </summary>
            private static global::AgentLibFlatbuffersGroupedBatch.Timing Read_2be95ee46b3a46ee8b55389ee3bb5fc3<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
                return AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer>.GetOrCreate(buffer, checked(offset + FlatSharp.Internal.InputBufferExtensions.ReadUOffset(buffer, offset)), remainingDepth);
            }

            /// <summary>
            /// Constant bound for one ulong field, independent of its value.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_2b70406468ce453e9f56849be86b2972(ulong value)
            {
                return 15;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static ulong Read_2b70406468ce453e9f56849be86b2972<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
                // Reads 8 bytes at an offset already resolved to the field's data.
                return buffer.ReadULong(offset);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_2b70406468ce453e9f56849be86b2972<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, ulong value, int offset) where TSpanWriter : FlatSharp.ISpanWriter
            {
                spanWriter.WriteULong(span, value, offset);
            }
            /// <summary>
            /// Constant bound for one long field, the same as for the ulong field.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_2342dbbe3e6d494f9a4f78ba15c2ae34(long value)
            {
                return 15;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static long Read_2342dbbe3e6d494f9a4f78ba15c2ae34<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
                return buffer.ReadLong(offset);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_2342dbbe3e6d494f9a4f78ba15c2ae34<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, long value, int offset) where TSpanWriter : FlatSharp.ISpanWriter
            {
                spanWriter.WriteLong(span, value, offset);
            }

            global::AgentLibFlatbuffersGroupedBatch.Timing FlatSharp.Internal.IGeneratedSerializer<AgentLibFlatbuffersGroupedBatch.Timing>.Parse<TInputBuffer>(TInputBuffer buffer, in FlatSharp.Internal.GeneratedSerializerParseArguments arguments) => this.Parse<TInputBuffer>(buffer, in arguments);
            
            private sealed class tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer> : global::AgentLibFlatbuffersGroupedBatch.Timing, FlatSharp.IFlatBufferDeserializedObject where TInputBuffer : FlatSharp.IInputBuffer
            {
                /// <summary>
                /// One context is shared by every reader of this TInputBuffer type; it is passed to
                /// the base constructor and to the deserialized hook and is also reported through
                /// DeserializationContext.
                /// </summary>
                private static readonly FlatSharp.FlatBufferDeserializationContext __CtorContext = new FlatSharp.FlatBufferDeserializationContext(FlatSharp.FlatBufferDeserializationOption.Lazy);
                /// <summary>
                /// The buffer must stay unchanged while the reader is in use, because every get
                /// reads from it again.
                /// </summary>
                private TInputBuffer __buffer;
                /// <summary>
                /// Absolute position of the table start, already resolved from the root offset.
                /// </summary>
                private int __offset;
                private short __remainingDepth;
                /// <summary>
                /// Loaded once at construction, so each later property get skips parsing the vtable
                /// again.
                /// </summary>
                private FlatSharp.Internal.VTable4 __vtable;

                /// <summary>
                /// Despite the name, each call returns a new reader, so two parses of the same
                /// buffer give distinct objects.
                /// </summary>
                public static AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
                {
                    return new AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer>(buffer, offset, remainingDepth);
                }

                private tableReader_c1e2259779a24444a1ca947dbcdc7fb1(TInputBuffer buffer, int offset, short remainingDepth) : base(__CtorContext)
                {
                    this.__buffer = buffer;
                    this.__offset = offset;
                    this.__remainingDepth = remainingDepth;
                    // Reads the table's vtable at offset into __vtable; this must run before any
                    // getter, since both getters rely on it.
                    FlatSharp.Internal.VTable4.Create<TInputBuffer>(buffer, offset, out this.__vtable);
                    this.OnFlatSharpDeserialized(AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer>.__CtorContext);
                }

                System.Type FlatSharp.IFlatBufferDeserializedObject.TableOrStructType => typeof(global::AgentLibFlatbuffersGroupedBatch.Timing);

                FlatSharp.FlatBufferDeserializationContext FlatSharp.IFlatBufferDeserializedObject.DeserializationContext => AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer>.__CtorContext;

                FlatSharp.IInputBuffer FlatSharp.IFlatBufferDeserializedObject.InputBuffer => this.__buffer;

                /// <summary>
                /// True because a reader's fields are a view of an existing buffer.
                /// </summary>
                bool FlatSharp.IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

                [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private static ulong ReadIndex0Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable4 vtable, short remainingDepth)
                {
                    // A zero result means the vtable has no entry for slot 0, as when the field
                    // was left out at write time.
                    int fieldOffset = vtable.OffsetOf(buffer, 0);
                    if (fieldOffset == 0)
                    {
                        // An absent field reads as 0, the same as the mutable default.
                        return default;
                    }
                    // Field offsets are relative to the table start; a table at 100 with field
                    // offset 8 reads the ulong at 108.
                    int dataOffset = checked(offset + fieldOffset);
                    return GeneratedSerializer.Read_2b70406468ce453e9f56849be86b2972(buffer, dataOffset, remainingDepth);
                }

                public override ulong rule_id
                {
                    get => AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer>.ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    // Parsed objects are read-only, so any assignment throws NotMutableException.
                    set => throw new FlatSharp.NotMutableException();
                }

                [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private static long ReadIndex1Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable4 vtable, short remainingDepth)
                {
                    // Same lookup as slot 0, for nanoseconds in slot 1.
                    int fieldOffset = vtable.OffsetOf(buffer, 1);
                    if (fieldOffset == 0)
                    {
                        return default;
                    }
                    // Table start plus the vtable's field offset gives the absolute position of
                    // the 8-byte value, and the checked addition throws on overflow.
                    int dataOffset = checked(offset + fieldOffset);
                    return GeneratedSerializer.Read_2342dbbe3e6d494f9a4f78ba15c2ae34(buffer, dataOffset, remainingDepth);
                }

                public override long nanoseconds
                {
                    get => AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer>.ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    // Assigning to a parsed object throws, as rule_id does.
                    set => throw new FlatSharp.NotMutableException();
                }

            }

            /// <summary>
            /// Holds one TableFieldContext per field, keyed by the field's full dotted name.
            /// </summary>
            private static class tableMetadata_58b4d2544457468da166537f37abb558
            {
                public static readonly global::FlatSharp.Internal.TableFieldContext rule_id = new FlatSharp.Internal.TableFieldContext(@"AgentLibFlatbuffersGroupedBatch.Timing.rule_id", false, false);
                public static readonly global::FlatSharp.Internal.TableFieldContext nanoseconds = new FlatSharp.Internal.TableFieldContext(@"AgentLibFlatbuffersGroupedBatch.Timing.nanoseconds", false, false);
            }
        }
    }
}
