/*
 * Defines the Inputs table (two string vectors, one ulong vector and two ulong scalars) and the
 * FlatSharp serializer that writes it and reads it back lazily. Writing starts from the static
 * Serializer: GetMaxSize adds a fixed base to the bound of each non-null vector so a buffer can be
 * sized, then Write passes the root to the table writer. Parsing follows the root offset to the
 * table and returns a tableReader object, which loads the vtable once and then reads a field from
 * the buffer on every property get. Because of this, a parsed object rejects every setter, and the
 * copy constructor is how to get an editable Inputs. The numbers in the FlatBufferItem attributes
 * are the vtable indexes that the reader's ReadIndexNValue methods look up.
 */
using global::System;
using global::FlatSharp;
using global::FlatSharp.Attributes;
using global::FlatSharp.Internal;
using global::System.Collections.Generic;

namespace AgentLibFlatbuffers
{
    [FlatBufferTable]
    public partial class Inputs : IFlatBufferSerializable<Inputs>
    {
        /// <summary>
        /// Leaves the three lists null and both scalars 0; GetMaxSize skips null lists, and a list
        /// absent from a parsed buffer also comes back as null.
        /// </summary>
        public Inputs()
        {
            this.input_values = default;
            this.input_keys = default;
            this.input_types = default;
            this.rules = default;
            this.eval_options = default;
        }

        /// <summary>
        /// Assigns nothing, because the lazy reader subclass calls this constructor through
        /// base(__CtorContext) and overrides every property to read from the buffer.
        /// </summary>
        protected Inputs(FlatSharp.FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// Reads every property of source, so a lazily parsed source pulls each field out of its
        /// buffer here; the new object is a plain Inputs whose setters work. A null source throws
        /// NullReferenceException at the first property read.
        /// </summary>
        public Inputs(Inputs source)
        {
            this.input_values = global::FlatSharp.Compiler.Generated.CloneHelpers_f99bd399b9bc437fafd26c3ba19712ec.Clone(source.input_values);
            this.input_keys = global::FlatSharp.Compiler.Generated.CloneHelpers_f99bd399b9bc437fafd26c3ba19712ec.Clone(source.input_keys);
            this.input_types = global::FlatSharp.Compiler.Generated.CloneHelpers_f99bd399b9bc437fafd26c3ba19712ec.Clone(source.input_types);
            this.rules = global::FlatSharp.Compiler.Generated.CloneHelpers_f99bd399b9bc437fafd26c3ba19712ec.Clone(source.rules);
            this.eval_options = global::FlatSharp.Compiler.Generated.CloneHelpers_f99bd399b9bc437fafd26c3ba19712ec.Clone(source.eval_options);
        }

        /// <summary>
        /// Empty hook; the reader constructor calls it once, after the vtable is loaded, with the
        /// shared Lazy context.
        /// </summary>
        protected void OnFlatSharpDeserialized(FlatSharp.FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// Slot 0 in the vtable; ReadIndex0Value looks up this index, so renumbering moves the
        /// field in the wire layout.
        /// </summary>
        [FlatBufferItem(0)]
        public virtual global::System.Collections.Generic.IList<string> input_values { get; set; }

        [FlatBufferItem(1)]
        public virtual global::System.Collections.Generic.IList<string> input_keys { get; set; }

        /// <summary>
        /// Stored as a vector of 8-byte items, unlike the two string lists, which store 4-byte
        /// offsets per element.
        /// </summary>
        [FlatBufferItem(2)]
        public virtual global::System.Collections.Generic.IList<ulong> input_types { get; set; }

        /// <summary>
        /// Scalar in slot 3; a parsed table that leaves this slot out reads back as 0, the same as
        /// a stored 0.
        /// </summary>
        [FlatBufferItem(3)]
        public virtual ulong rules { get; set; }

        [FlatBufferItem(4)]
        public virtual ulong eval_options { get; set; }

        /// <summary>
        /// Both interface views return the same static Serializer instance.
        /// </summary>
        FlatSharp.ISerializer IFlatBufferSerializable.Serializer => Serializer;

        FlatSharp.ISerializer<Inputs> IFlatBufferSerializable<Inputs>.Serializer => Serializer;

        /// <summary>
        /// Built once when the type is initialized; because the wrapped serializer uses the Lazy
        /// option, Parse returns reader objects rather than filled-in Inputs instances.
        /// </summary>
        public static FlatSharp.ISerializer<Inputs> Serializer { get; } = new GeneratedSerializer().AsISerializer<Inputs>();

        [FlatSharpGeneratedSerializer(FlatBufferDeserializationOption.Lazy)]
        sealed partial class GeneratedSerializer : FlatSharp.Internal.IGeneratedSerializer<Inputs>
        {
            /// <summary>
            /// Lazy means fields are read from the buffer when a property is accessed, not during
            /// Parse.
            /// </summary>
            public FlatSharp.FlatBufferDeserializationOption DeserializationOption => FlatSharp.FlatBufferDeserializationOption.Lazy;

            /// <summary>
            /// Writes the root table starting at offset in target; the size of target should come
            /// from GetMaxSize.
            /// </summary>
            public void Write<TSpanWriter>(TSpanWriter writer, Span<byte> target, Inputs root, int offset, FlatSharp.Internal.SerializationContext context) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                WriteInlineValueOf_14cf85a91bd14567879b85df2a5d8489(writer, target, root, offset, context);
            }

            /// <summary>
            /// Returns an upper bound for buffer sizing, not the exact serialized length.
            /// </summary>
            public int GetMaxSize(Inputs root)
            {
                return GetMaxSizeOf_14cf85a91bd14567879b85df2a5d8489(root);
            }

            /// <summary>
            /// Only args.Offset and args.DepthLimit are used; the depth limit becomes the
            /// remainingDepth that every reader and vector carries.
            /// </summary>
            public Inputs Parse<TInputBuffer>(TInputBuffer buffer, in FlatSharp.Internal.GeneratedSerializerParseArguments args) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                return Read_14cf85a91bd14567879b85df2a5d8489<TInputBuffer>(buffer, args.Offset, args.DepthLimit);
            }

            /// <summary>
            /// The interface form forwards to the public Parse, so both routes run the same code.
            /// </summary>
            Inputs FlatSharp.Internal.IGeneratedSerializer<Inputs>.Parse<TInputBuffer>(TInputBuffer buffer, in FlatSharp.Internal.GeneratedSerializerParseArguments arguments)
            {
                return this.Parse<TInputBuffer>(buffer, in arguments);
            }

            // This method is intended to help the AOT compiler a little by 
            // explicitly listing all the concrete generic methods that might get used
            // during serialization.
            public void __AotHelper()
            {
                // Every call below is given null or default arguments, and the closing throw means
                // the method never returns normally.
                var context = default(global::FlatSharp.Internal.SerializationContext);
                var args = default(global::FlatSharp.Internal.GeneratedSerializerParseArguments);

                this.Write<global::FlatSharp.ISpanWriter>(null, new byte[10], default(global::AgentLibFlatbuffers.Inputs), 0, context);
                this.Write<global::FlatSharp.SpanWriter>(default(global::FlatSharp.SpanWriter), new byte[10], default(global::AgentLibFlatbuffers.Inputs), 0, context);
                this.Parse<global::FlatSharp.IInputBuffer>(null, args);
                this.Parse<global::FlatSharp.IInputBuffer2>(null, args);
                this.Parse<global::FlatSharp.MemoryInputBuffer>(default(global::FlatSharp.MemoryInputBuffer), args);
                this.Parse<global::FlatSharp.ReadOnlyMemoryInputBuffer>(default(global::FlatSharp.ReadOnlyMemoryInputBuffer), args);
                this.Parse<global::FlatSharp.ArrayInputBuffer>(default(global::FlatSharp.ArrayInputBuffer), args);
                this.Parse<global::FlatSharp.ArraySegmentInputBuffer>(default(global::FlatSharp.ArraySegmentInputBuffer), args);
                throw new InvalidOperationException("__AotHelper is not intended to be invoked");
            }

            private static int GetMaxSizeOf_14cf85a91bd14567879b85df2a5d8489(Inputs value)
            {
                // Scalars add nothing beyond this base; only non-null vectors grow the bound. With
                // both string lists null and input_types holding 3 items, the result is 73 + (14 +
                // 3 * 8) = 111.
                int size = 73;
                if (value.input_values != null)
                {
                    // checked turns an int overflow in the running total into an OverflowException
                    // instead of a wrapped, too-small size.
                    size = checked(size + GetMaxSizeOf_3bd69f192af64a3f8dfcc2b6aa65cc32(value.input_values));
                }

                if (value.input_keys != null)
                {
                    size = checked(size + GetMaxSizeOf_3bd69f192af64a3f8dfcc2b6aa65cc32(value.input_keys));
                }

                if (value.input_types != null)
                {
                    size = checked(size + GetMaxSizeOf_c0270f9ba69a4be683626a9018dc6882(value.input_types));
                }

                return size;
            }

            private static Inputs Read_14cf85a91bd14567879b85df2a5d8489<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                // The uoffset stored at offset is relative to that position, so the table starts
                // at offset plus that value; with offset 0 and a stored value of 12, the table is
                // read at 12.
                return tableReader_a691e721bef2428a95e6d6af301bd329<TInputBuffer>.GetOrCreate(buffer, checked(offset + buffer.ReadUOffset(offset)), remainingDepth);
            }

            private static int GetMaxSizeOf_3bd69f192af64a3f8dfcc2b6aa65cc32(IList<string> value)
            {
                // The bound is 14, plus 4 bytes for each element's offset slot, plus each string's
                // own bound; for two strings it is 14 + 8 + the bounds of both strings.
                int size = 14;
                size = checked(size + 4 * value.Count);
                // The array and List<string> branches index the concrete type directly; all three
                // branches add the same amounts.
                if (value is string[] array)
                {
                    for (int i = 0; i < array.Length; ++i)
                    {
                        var itemValue = array[i];
                        // Each element goes through EnsureNonNull before its size is added; the
                        // writer below repeats the same call.
                        global::FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
                        size = checked(size + GetMaxSizeOf_b83e874d03504cebbfeaad679d3ddc77(itemValue));
                    }
                }
                else if (value is List<string> list)
                {
                    for (int i = 0; i < list.Count; ++i)
                    {
                        var itemValue = list[i];
                        global::FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
                        size = checked(size + GetMaxSizeOf_b83e874d03504cebbfeaad679d3ddc77(itemValue));
                    }
                }
                else
                {
                    for (int i = 0; i < value.Count; ++i)
                    {
                        var itemValue = value[i];
                        global::FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
                        size = checked(size + GetMaxSizeOf_b83e874d03504cebbfeaad679d3ddc77(itemValue));
                    }
                }

                return size;
            }

            private static IList<string> Read_3bd69f192af64a3f8dfcc2b6aa65cc32<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, global::FlatSharp.Internal.TableFieldContext fieldContext) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                // Follows the field's uoffset to the vector start; the 4 passed as item size is
                // the width of each element's offset slot, and strings are parsed only when an
                // element is read.
                return new FlatBufferVector_8129154360984961a1c097de4f55d75c<TInputBuffer>(buffer, checked(offset + buffer.ReadUOffset(offset)), 4, remainingDepth, fieldContext);
            }

            private static void WriteInlineValueOf_3bd69f192af64a3f8dfcc2b6aa65cc32<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, IList<string> value, int offset, global::FlatSharp.Internal.SerializationContext context, global::FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                // The layout is the same in all three branches. The field slot at offset gets a
                // uoffset to the new vector, the count goes in the vector's first 4 bytes, and
                // element slots follow 4 bytes apart. With 2 strings the count sits at p and the
                // slots at p + 4 and p + 8.
                int positionOfVector = default;
                // count is taken once, before any branch, and written as the vector length; the
                // loops then walk the collection's own length.
                int count = value.Count;
                if (value is string[] array)
                {
                    positionOfVector = context.AllocateVector(4, count, 4);
                    spanWriter.WriteUOffset(span, offset, positionOfVector);
                    spanWriter.WriteInt(span, count, positionOfVector);
                    // Skips the 4-byte count so positionOfVector points at the first element slot.
                    positionOfVector += 4;
                    for (int i = 0; i < array.Length; ++i)
                    {
                        var itemValue = array[i];
                        global::FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
                        // Each call writes into the current 4-byte slot; where the string body
                        // goes is left to WriteString and the shared context.
                        WriteInlineValueOf_b83e874d03504cebbfeaad679d3ddc77(spanWriter, span, itemValue, positionOfVector, context, fieldContext);
                        positionOfVector += 4;
                    }
                }
                else if (value is List<string> list)
                {
                    positionOfVector = context.AllocateVector(4, count, 4);
                    spanWriter.WriteUOffset(span, offset, positionOfVector);
                    spanWriter.WriteInt(span, count, positionOfVector);
                    positionOfVector += 4;
                    for (int i = 0; i < list.Count; ++i)
                    {
                        var itemValue = list[i];
                        global::FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
                        WriteInlineValueOf_b83e874d03504cebbfeaad679d3ddc77(spanWriter, span, itemValue, positionOfVector, context, fieldContext);
                        positionOfVector += 4;
                    }
                }
                else
                {
                    positionOfVector = context.AllocateVector(4, count, 4);
                    spanWriter.WriteUOffset(span, offset, positionOfVector);
                    spanWriter.WriteInt(span, count, positionOfVector);
                    positionOfVector += 4;
                    for (int i = 0; i < value.Count; ++i)
                    {
                        var itemValue = value[i];
                        global::FlatSharp.Internal.SerializationHelpers.EnsureNonNull(itemValue);
                        WriteInlineValueOf_b83e874d03504cebbfeaad679d3ddc77(spanWriter, span, itemValue, positionOfVector, context, fieldContext);
                        positionOfVector += 4;
                    }
                }
            }

            private static int GetMaxSizeOf_c0270f9ba69a4be683626a9018dc6882(IList<ulong> value)
            {
                // Each ulong adds a fixed 8 bytes, so no per-item loop is needed; 3 items give 14
                // + 24 = 38.
                return checked(14 + (value.Count * 8));
            }

            private static IList<ulong> Read_c0270f9ba69a4be683626a9018dc6882<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, global::FlatSharp.Internal.TableFieldContext fieldContext) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                // Item size 8 lets the vector find element i at the vector start plus 4 plus i *
                // 8.
                return new FlatBufferVector_523d4f6b12b545b5a018bc9cdf1060fc<TInputBuffer>(buffer, checked(offset + buffer.ReadUOffset(offset)), 8, remainingDepth, fieldContext);
            }

            private static void WriteInlineValueOf_c0270f9ba69a4be683626a9018dc6882<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, IList<ulong> value, int offset, global::FlatSharp.Internal.SerializationContext context) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                int positionOfVector = default;
                int count = value.Count;
                if (value is ulong[] array)
                {
                    // Like the string vector, but each element is an 8-byte value written in
                    // place. With 2 items the count is at p and the values at p + 4 and p + 12.
                    positionOfVector = context.AllocateVector(8, count, 8);
                    spanWriter.WriteUOffset(span, offset, positionOfVector);
                    spanWriter.WriteInt(span, count, positionOfVector);
                    // Moves past the 4-byte count to the first 8-byte element.
                    positionOfVector += 4;
                    for (int i = 0; i < array.Length; ++i)
                    {
                        var itemValue = array[i];
                        WriteInlineValueOf_eec2920ffdef4871b7d0a0471d3074be(spanWriter, span, itemValue, positionOfVector);
                        positionOfVector += 8;
                    }
                }
                else if (value is List<ulong> list)
                {
                    positionOfVector = context.AllocateVector(8, count, 8);
                    spanWriter.WriteUOffset(span, offset, positionOfVector);
                    spanWriter.WriteInt(span, count, positionOfVector);
                    positionOfVector += 4;
                    for (int i = 0; i < list.Count; ++i)
                    {
                        var itemValue = list[i];
                        WriteInlineValueOf_eec2920ffdef4871b7d0a0471d3074be(spanWriter, span, itemValue, positionOfVector);
                        positionOfVector += 8;
                    }
                }
                else
                {
                    positionOfVector = context.AllocateVector(8, count, 8);
                    spanWriter.WriteUOffset(span, offset, positionOfVector);
                    spanWriter.WriteInt(span, count, positionOfVector);
                    positionOfVector += 4;
                    for (int i = 0; i < value.Count; ++i)
                    {
                        var itemValue = value[i];
                        WriteInlineValueOf_eec2920ffdef4871b7d0a0471d3074be(spanWriter, span, itemValue, positionOfVector);
                        positionOfVector += 8;
                    }
                }
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_eec2920ffdef4871b7d0a0471d3074be(ulong value)
            {
                // The same fixed bound for every ulong, whatever its value.
                return 15;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static ulong Read_eec2920ffdef4871b7d0a0471d3074be<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                // Reads the 8-byte value stored directly at offset; remainingDepth is not used for
                // scalars.
                return buffer.ReadULong(offset);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_eec2920ffdef4871b7d0a0471d3074be<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, ulong value, int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                // Writes the 8 bytes at offset with no allocation, which is why this writer takes
                // no context.
                spanWriter.WriteULong(span, value, offset);
            }

            private static int GetMaxSizeOf_b83e874d03504cebbfeaad679d3ddc77(string value)
            {
                // The string bound comes from the library helper, based on the string's contents.
                return global::FlatSharp.Internal.SerializationHelpers.GetMaxSize(value);
            }

            private static string Read_b83e874d03504cebbfeaad679d3ddc77<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                // offset is the element slot passed in by the string vector's ParseItem.
                return buffer.ReadString(offset);
            }

            private static void WriteInlineValueOf_b83e874d03504cebbfeaad679d3ddc77<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, string value, int offset, global::FlatSharp.Internal.SerializationContext context, global::FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                spanWriter.WriteString(span, value, offset, context);
            }

            /// <summary>
            /// Parsed form of Inputs. It keeps the buffer, the table offset, the depth budget and
            /// the vtable, and every property override reads from them on each access.
            /// </summary>
            sealed class tableReader_a691e721bef2428a95e6d6af301bd329<TInputBuffer> : Inputs, FlatSharp.IFlatBufferDeserializedObject where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                private TInputBuffer __buffer;
                private int __offset;
                private short __remainingDepth;
                private global::FlatSharp.Internal.VTable8 __vtable;

                /// <summary>
                /// In this code every call creates a new reader; nothing is cached or reused.
                /// </summary>
                public static tableReader_a691e721bef2428a95e6d6af301bd329<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
                {
                    return new tableReader_a691e721bef2428a95e6d6af301bd329<TInputBuffer>(buffer, offset, remainingDepth);
                }

                /// <summary>
                /// Stores the buffer position and depth, then loads the vtable once, so each later
                /// field read is only an offset lookup.
                /// </summary>
                private tableReader_a691e721bef2428a95e6d6af301bd329(TInputBuffer buffer, int offset, short remainingDepth)
                    : base(__CtorContext)
                {
                    __buffer = buffer;
                    __offset = offset;
                    __remainingDepth = remainingDepth;
                    // Must run before OnFlatSharpDeserialized and any property read, since every
                    // ReadIndexNValue depends on __vtable.
                    global::FlatSharp.Internal.VTable8.Create(buffer, offset, out __vtable);
                    OnFlatSharpDeserialized(__CtorContext);
                }

                System.Type global::FlatSharp.IFlatBufferDeserializedObject.TableOrStructType => typeof(Inputs);

                global::FlatSharp.FlatBufferDeserializationContext global::FlatSharp.IFlatBufferDeserializedObject.DeserializationContext => __CtorContext;

                global::FlatSharp.IInputBuffer global::FlatSharp.IFlatBufferDeserializedObject.InputBuffer => __buffer;

                /// <summary>
                /// Reports true to the library through IFlatBufferDeserializedObject; nothing in
                /// this class reads the flag.
                /// </summary>
                bool global::FlatSharp.IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

                public override global::System.Collections.Generic.IList<string> input_values
                {
                    get
                    {
                        // Nothing is cached: each get reads the vtable again and builds a new
                        // vector object over the same bytes.
                        return ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    }

                    // Parsed objects are read-only; to change a field, copy the object with the
                    // Inputs(Inputs) constructor first.
                    set => throw new NotMutableException();
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private static global::System.Collections.Generic.IList<string> ReadIndex0Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // OffsetOf gives the field's position relative to the table start, or 0 when
                    // the field is absent; a hit is added to the table offset before reading.
                    var vtableOffset = vtable.OffsetOf(buffer, 0);
                    if (vtableOffset != default)
                    {
                        return Read_3bd69f192af64a3f8dfcc2b6aa65cc32(buffer, checked(offset + vtableOffset), remainingDepth, tableMetadata_0b2b33eab1a24e50980283e13b9cf53c.input_values);
                    }

                    // A missing vector reads as null, matching what the default constructor sets.
                    return null;
                }

                public override global::System.Collections.Generic.IList<string> input_keys
                {
                    get
                    {
                        return ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    }

                    set => throw new NotMutableException();
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private static global::System.Collections.Generic.IList<string> ReadIndex1Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // The same lookup as slot 0, against vtable index 1.
                    var vtableOffset = vtable.OffsetOf(buffer, 1);
                    if (vtableOffset != default)
                    {
                        return Read_3bd69f192af64a3f8dfcc2b6aa65cc32(buffer, checked(offset + vtableOffset), remainingDepth, tableMetadata_0b2b33eab1a24e50980283e13b9cf53c.input_keys);
                    }

                    return null;
                }

                public override global::System.Collections.Generic.IList<ulong> input_types
                {
                    get
                    {
                        return ReadIndex2Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    }

                    set => throw new NotMutableException();
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private static global::System.Collections.Generic.IList<ulong> ReadIndex2Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // Index 2 leads to the 8-byte-item vector reader.
                    var vtableOffset = vtable.OffsetOf(buffer, 2);
                    if (vtableOffset != default)
                    {
                        return Read_c0270f9ba69a4be683626a9018dc6882(buffer, checked(offset + vtableOffset), remainingDepth, tableMetadata_0b2b33eab1a24e50980283e13b9cf53c.input_types);
                    }

                    return null;
                }

                public override ulong rules
                {
                    get
                    {
                        return ReadIndex3Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    }

                    set => throw new NotMutableException();
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private static ulong ReadIndex3Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // A missing scalar gives default, so an absent rules field and a stored 0
                    // cannot be told apart here.
                    var vtableOffset = vtable.OffsetOf(buffer, 3);
                    if (vtableOffset != default)
                    {
                        return Read_eec2920ffdef4871b7d0a0471d3074be(buffer, checked(offset + vtableOffset), remainingDepth);
                    }

                    return default;
                }

                public override ulong eval_options
                {
                    get
                    {
                        return ReadIndex4Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    }

                    set => throw new NotMutableException();
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                private static ulong ReadIndex4Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // The same lookup as slot 3, against vtable index 4.
                    var vtableOffset = vtable.OffsetOf(buffer, 4);
                    if (vtableOffset != default)
                    {
                        return Read_eec2920ffdef4871b7d0a0471d3074be(buffer, checked(offset + vtableOffset), remainingDepth);
                    }

                    return default;
                }

                /// <summary>
                /// Static per closed generic type, so every reader over the same buffer type shares
                /// this one Lazy context.
                /// </summary>
                private static readonly global::FlatSharp.FlatBufferDeserializationContext __CtorContext = new global::FlatSharp.FlatBufferDeserializationContext(global::FlatSharp.FlatBufferDeserializationOption.Lazy);
            }

            /// <summary>
            /// Holds one TableFieldContext per field, created once in the static constructor; the
            /// vector readers receive the matching entry as fieldContext.
            /// </summary>
            static class tableMetadata_0b2b33eab1a24e50980283e13b9cf53c
            {
                public static readonly global::FlatSharp.Internal.TableFieldContext input_values;
                public static readonly global::FlatSharp.Internal.TableFieldContext input_keys;
                public static readonly global::FlatSharp.Internal.TableFieldContext input_types;
                public static readonly global::FlatSharp.Internal.TableFieldContext rules;
                public static readonly global::FlatSharp.Internal.TableFieldContext eval_options;
                static tableMetadata_0b2b33eab1a24e50980283e13b9cf53c()
                {
                    input_values = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffers.Inputs.input_values", false, false);
                    input_keys = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffers.Inputs.input_keys", false, false);
                    input_types = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffers.Inputs.input_types", false, false);
                    rules = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffers.Inputs.rules", false, false);
                    eval_options = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffers.Inputs.eval_options", false, false);
                }
            }

            /// <summary>
            /// Read-only vector of strings; each element is parsed from its slot on demand by
            /// ParseItem.
            /// </summary>
            public sealed class FlatBufferVector_8129154360984961a1c097de4f55d75c<TInputBuffer> : global::FlatSharp.Internal.FlatBufferVector<string, TInputBuffer> where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                public FlatBufferVector_8129154360984961a1c097de4f55d75c(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                    : base(memory, offset, itemSize, remainingDepth, ref fieldContext)
                {
                }

                protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out string item)
                {
                    item = Read_b83e874d03504cebbfeaad679d3ddc77(memory, offset, remainingDepth);
                }

                /// <summary>
                /// Writing an element back into the buffer is refused with NotSupportedException,
                /// since a string is not a fixed-size value.
                /// </summary>
                protected override void WriteThrough(string item, Span<byte> data)
                {
                    throw new NotSupportedException("write through is not available for this type");
                }
            }

            /// <summary>
            /// Vector of 8-byte ulongs read in place from the buffer.
            /// </summary>
            public sealed class FlatBufferVector_523d4f6b12b545b5a018bc9cdf1060fc<TInputBuffer> : global::FlatSharp.Internal.FlatBufferVector<ulong, TInputBuffer> where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                public FlatBufferVector_523d4f6b12b545b5a018bc9cdf1060fc(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                    : base(memory, offset, itemSize, remainingDepth, ref fieldContext)
                {
                }

                protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out ulong item)
                {
                    item = Read_eec2920ffdef4871b7d0a0471d3074be(memory, offset, remainingDepth);
                }

                protected override void WriteThrough(ulong item, Span<byte> data)
                {
                    // data covers just this element, so the value is written at position 0 of that
                    // span with a default SpanWriter.
                    WriteInlineValueOf_eec2920ffdef4871b7d0a0471d3074be(default(global::FlatSharp.SpanWriter), data, item, 0);
                }
            }
        }
    }
}
