/*
 * Defines a FlatBuffers table record with six fields (two ulongs, two uints, a list of strings and
 * a double) and the FlatSharp code that sizes, writes and reads it. Callers go through the static
 * Serializer. GetMaxSize bounds the output, adding the string list's bound only when the list is
 * non-null, and Write then emits the table. Parsing is lazy: Parse follows the root offset and
 * returns a read-only subclass that keeps the buffer, table offset and vtable, and decodes a
 * property from the buffer on each get. Fields missing from the vtable read back as zero or null,
 * and setters on a parsed object throw NotMutableException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FlatSharp;
using FlatSharp.Attributes;
using FlatSharp.Compiler.Generated;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersGroupedBatch
{
    [FlatBufferTable]
    public partial class Finding : IFlatBufferSerializable<Finding>, IFlatBufferSerializable
    {
        /// <summary>
        /// Starts every scalar at zero and leaves matched_ids null, so a fresh instance adds
        /// nothing for the string list to GetMaxSize until a list is assigned.
        /// </summary>
        public Finding()
        {
            this.input_type = 0ul;
            this.rule_id = 0ul;
            this.group_index = 0u;
            this.input_index = 0u;
            // Null here means the field is absent. GetMaxSizeOf_86126752cb66412b988b72555d266869
            // skips the vector bound in that case.
            this.matched_ids = null;
            this.score = 0d;
        }

        /// <summary>
        /// Assigns nothing, on purpose. The lazy reader subclass chains here through
        /// base(__CtorContext), and its overridden setters throw NotMutableException. Routing it
        /// through the default constructor's assignments would make every parse fail.
        /// </summary>
        protected Finding(FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// Reads each property of source through its getter, so a lazily parsed source is decoded
        /// field by field from its buffer while being copied. A null source throws
        /// NullReferenceException on the first access.
        /// </summary>
        public Finding(Finding source)
        {
            // Each field is passed through the matching
            // CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone overload before assignment, so
            // the copy holds whatever those helpers return.
            this.input_type = CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone(source.input_type);
            this.rule_id = CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone(source.rule_id);
            this.group_index = CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone(source.group_index);
            this.input_index = CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone(source.input_index);
            this.matched_ids = CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone(source.matched_ids);
            this.score = CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone(source.score);
        }

        /// <summary>
        /// Hook that the reader constructor calls as its last step, after the buffer, offset, depth
        /// and vtable are stored. It is empty here, so parsing does no extra work.
        /// </summary>
        protected void OnFlatSharpDeserialized(FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// The FlatBufferItem indices 0 to 5 are the vtable slots used by ReadIndex0Value through
        /// ReadIndex5Value. Changing an index moves the field's position in the binary layout.
        /// </summary>
        [FlatBufferItem(0)]
        public virtual ulong input_type { get; set; }

        [FlatBufferItem(1)]
        public virtual ulong rule_id { get; set; }

        [FlatBufferItem(2)]
        public virtual uint group_index { get; set; }

        [FlatBufferItem(3)]
        public virtual uint input_index { get; set; }

        /// <summary>
        /// Returned as a lazily decoded vector on parsed objects. Every element must be non-null
        /// when the record is sized or written.
        /// </summary>
        [FlatBufferItem(4)]
        public virtual IList<string> matched_ids { get; set; }

        [FlatBufferItem(5)]
        public virtual double score { get; set; }

        /// <summary>
        /// Both explicit interface implementations hand out the same static Serializer instance.
        /// </summary>
        ISerializer IFlatBufferSerializable.Serializer
        {
            get { return Serializer; }
        }

        ISerializer<Finding> IFlatBufferSerializable<Finding>.Serializer
        {
            get { return Serializer; }
        }

        /// <summary>
        /// A single shared serializer built once from a GeneratedSerializer and wrapped as an
        /// ISerializer&lt;Finding&gt;. All serialization and parsing of this type goes through it.
        /// </summary>
        public static ISerializer<Finding> Serializer { get; } = ISerializerExtensions.AsISerializer<Finding>(new Finding.GeneratedSerializer());

        [FlatSharpGeneratedSerializer(FlatBufferDeserializationOption.Lazy)]
        private sealed partial class GeneratedSerializer : IGeneratedSerializer<Finding>
        {
            public GeneratedSerializer()
            {
            }

            /// <summary>
            /// Reports Lazy, which matches the attribute on this class and the reader's
            /// __CtorContext.
            /// </summary>
            public FlatBufferDeserializationOption DeserializationOption
            {
                get { return FlatBufferDeserializationOption.Lazy; }
            }

            /// <summary>
            /// Delegates the whole root to WriteInlineValueOf_86126752cb66412b988b72555d266869,
            /// starting at the given offset within target.
            /// </summary>
            public void Write<TSpanWriter>(TSpanWriter writer, Span<byte> target, Finding root, int offset, SerializationContext context) where TSpanWriter : ISpanWriter
            {
                WriteInlineValueOf_86126752cb66412b988b72555d266869<TSpanWriter>(writer, target, root, offset, context);
            }

            /// <summary>
            /// The caller sizes its buffer from this bound before Write runs.
            /// </summary>
            public int GetMaxSize(Finding root)
            {
                return GetMaxSizeOf_86126752cb66412b988b72555d266869(root);
            }

            /// <summary>
            /// Passes only the offset and depth limit from args. The depth limit becomes the
            /// reader's __remainingDepth.
            /// </summary>
            public Finding Parse<TInputBuffer>(TInputBuffer buffer, in GeneratedSerializerParseArguments args) where TInputBuffer : IInputBuffer
            {
                return Read_86126752cb66412b988b72555d266869<TInputBuffer>(buffer, args.Offset, args.DepthLimit);
            }

            /// <summary>
            /// Names each closed generic form of Write and Parse (interface writer, SpanWriter, and
            /// the six input buffer types) so those forms are referenced. The trailing throw marks
            /// the method as not meant to be called.
            /// </summary>
            public void __AotHelper()
            {
                this.Write<ISpanWriter>(null, new byte[10], null, 0, null);
                this.Write<SpanWriter>(default(SpanWriter), new byte[10], null, 0, null);
                this.Parse<IInputBuffer>(null, default(GeneratedSerializerParseArguments));
                this.Parse<IInputBuffer2>(null, default(GeneratedSerializerParseArguments));
                this.Parse<MemoryInputBuffer>(default(MemoryInputBuffer), default(GeneratedSerializerParseArguments));
                this.Parse<ReadOnlyMemoryInputBuffer>(default(ReadOnlyMemoryInputBuffer), default(GeneratedSerializerParseArguments));
                this.Parse<ArrayInputBuffer>(default(ArrayInputBuffer), default(GeneratedSerializerParseArguments));
                this.Parse<ArraySegmentInputBuffer>(default(ArraySegmentInputBuffer), default(GeneratedSerializerParseArguments));
                // Reaching this line always ends in InvalidOperationException.
                throw new InvalidOperationException("__AotHelper is not intended to be invoked");
            }

            /// <summary>
            /// Begins from a fixed 90 for the record and adds the list bound only when matched_ids
            /// is non-null. For example, two strings give 90 + (14 + 4*2) + both strings'
            /// GetMaxSize, which is 112 plus the string bounds. The checked addition throws
            /// OverflowException instead of wrapping.
            /// </summary>
            private static int GetMaxSizeOf_86126752cb66412b988b72555d266869(Finding value)
            {
                int maxSize = 90;
                IList<string> matchedIds = value.matched_ids;
                if (matchedIds != null)
                {
                    maxSize = checked(maxSize + GetMaxSizeOf_b3bcfaef3a4040ad98577348852560f8(matchedIds));
                }
                return maxSize;
            }

            /// <summary>
            /// The int at offset is a relative uoffset. Adding it to offset gives the table's
            /// absolute position, and a fresh reader is built over that spot. The addition is
            /// checked, so a corrupt offset that overflows throws.
            /// </summary>
            private static Finding Read_86126752cb66412b988b72555d266869<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                return Finding.GeneratedSerializer.tableReader_aca1f4da2de743f79b3feab225bea206<TInputBuffer>.GetOrCreate(buffer, checked(offset + InputBufferExtensions.ReadUOffset<TInputBuffer>(buffer, offset)), remainingDepth);
            }

            /// <summary>
            /// Fixed bound for a ulong field. The value argument is ignored, so every ulong costs
            /// the same.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_4362f889ba4045158eca2de7eef39366(ulong value)
            {
                return 15;
            }

            /// <summary>
            /// Reads the ulong stored inline at offset. remainingDepth is not used for scalars.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static ulong Read_4362f889ba4045158eca2de7eef39366<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                return buffer.ReadULong(offset);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_4362f889ba4045158eca2de7eef39366<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, ulong value, int offset) where TSpanWriter : ISpanWriter
            {
                spanWriter.WriteULong(span, value, offset);
            }

            /// <summary>
            /// Fixed bound for a uint field, independent of the value.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_e13f46c3d8cf4365ab92f6ae4b34b269(uint value)
            {
                return 7;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static uint Read_e13f46c3d8cf4365ab92f6ae4b34b269<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                return buffer.ReadUInt(offset);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_e13f46c3d8cf4365ab92f6ae4b34b269<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, uint value, int offset) where TSpanWriter : ISpanWriter
            {
                spanWriter.WriteUInt(span, value, offset);
            }

            /// <summary>
            /// Bound is 14 plus a 4-byte slot per element plus each string's own bound. For three
            /// strings that is 14 + 12 = 26 before the strings are added. Arrays and
            /// List&lt;string&gt; get dedicated loops and any other IList falls back to the
            /// indexer. All three paths give the same total.
            /// </summary>
            private static int GetMaxSizeOf_b3bcfaef3a4040ad98577348852560f8(IList<string> value)
            {
                int count = value.Count;
                int maxSize = checked(14 + 4 * count);

                // The array path loops on array.Length. The other two paths loop on the count
                // captured from value.Count.
                string[] array = value as string[];
                if (array != null)
                {
                    for (int index = 0; index < array.Length; index++)
                    {
                        string item = array[index];
                        SerializationHelpers.EnsureNonNull<string>(item);
                        maxSize = checked(maxSize + GetMaxSizeOf_2cc95cd1a66c4ee8be69e526009d0031(item));
                    }
                    return maxSize;
                }

                // Elements are fetched through the List<string> indexer rather than the IList
                // interface.
                List<string> list = value as List<string>;
                if (list != null)
                {
                    for (int index = 0; index < count; index++)
                    {
                        string item = list[index];
                        SerializationHelpers.EnsureNonNull<string>(item);
                        maxSize = checked(maxSize + GetMaxSizeOf_2cc95cd1a66c4ee8be69e526009d0031(item));
                    }
                    return maxSize;
                }

                // Fallback for any other IList<string>, using the interface indexer.
                for (int index = 0; index < count; index++)
                {
                    string item = value[index];
                    SerializationHelpers.EnsureNonNull<string>(item);
                    maxSize = checked(maxSize + GetMaxSizeOf_2cc95cd1a66c4ee8be69e526009d0031(item));
                }
                return maxSize;
            }

            /// <summary>
            /// Follows the uoffset at offset to the vector's start and wraps it in a vector of
            /// 4-byte offset slots. Elements are decoded when accessed, not here.
            /// </summary>
            private static IList<string> Read_b3bcfaef3a4040ad98577348852560f8<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, TableFieldContext fieldContext) where TInputBuffer : IInputBuffer
            {
                return new Finding.GeneratedSerializer.FlatBufferVector_3b20723d2fed454ba4f8321ebd7bc7f3<TInputBuffer>(buffer, checked(offset + InputBufferExtensions.ReadUOffset<TInputBuffer>(buffer, offset)), 4, remainingDepth, fieldContext);
            }

            /// <summary>
            /// Layout written: the field at offset gets a uoffset to a newly reserved vector. The
            /// vector begins with the int count, followed by one 4-byte slot per string, and each
            /// slot is filled by WriteString. Elements go through EnsureNonNull before being
            /// written, in the same order as the sizing pass.
            /// </summary>
            private static void WriteInlineValueOf_b3bcfaef3a4040ad98577348852560f8<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, IList<string> value, int offset, SerializationContext context, TableFieldContext fieldContext) where TSpanWriter : ISpanWriter
            {
                int count = value.Count;
                // Reserves room in the context for count slots of 4 bytes each and returns where
                // the vector starts.
                int vectorOffset = context.AllocateVector(4, count, 4);
                // Points the table field at the vector just reserved.
                SpanWriterExtensions.WriteUOffset<TSpanWriter>(spanWriter, span, offset, vectorOffset);
                // The element count is stored in the first 4 bytes of the vector.
                spanWriter.WriteInt(span, count, vectorOffset);
                // Moves past the count so the first string slot sits right after it. For example,
                // a vector at 100 has its count at 100 and its slots at 104, 108 and so on.
                vectorOffset = checked(vectorOffset + 4);

                string[] array = value as string[];
                if (array != null)
                {
                    for (int index = 0; index < array.Length; index++)
                    {
                        string item = array[index];
                        SerializationHelpers.EnsureNonNull<string>(item);
                        WriteInlineValueOf_2cc95cd1a66c4ee8be69e526009d0031<TSpanWriter>(spanWriter, span, item, vectorOffset, context, fieldContext);
                        // Each string's uoffset takes 4 bytes, so the slot position steps by 4 for
                        // every element.
                        vectorOffset = checked(vectorOffset + 4);
                    }
                    return;
                }

                List<string> list = value as List<string>;
                if (list != null)
                {
                    for (int index = 0; index < count; index++)
                    {
                        string item = list[index];
                        SerializationHelpers.EnsureNonNull<string>(item);
                        WriteInlineValueOf_2cc95cd1a66c4ee8be69e526009d0031<TSpanWriter>(spanWriter, span, item, vectorOffset, context, fieldContext);
                        vectorOffset = checked(vectorOffset + 4);
                    }
                    return;
                }

                for (int index = 0; index < count; index++)
                {
                    string item = value[index];
                    SerializationHelpers.EnsureNonNull<string>(item);
                    WriteInlineValueOf_2cc95cd1a66c4ee8be69e526009d0031<TSpanWriter>(spanWriter, span, item, vectorOffset, context, fieldContext);
                    vectorOffset = checked(vectorOffset + 4);
                }
            }

            /// <summary>
            /// Fixed bound for the double field, independent of the value.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_c66b746cb03346d98991eb9a92c1310c(double value)
            {
                return 15;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static double Read_c66b746cb03346d98991eb9a92c1310c<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                return buffer.ReadDouble(offset);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_c66b746cb03346d98991eb9a92c1310c<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, double value, int offset) where TSpanWriter : ISpanWriter
            {
                spanWriter.WriteDouble(span, value, offset);
            }

            /// <summary>
            /// Defers to SerializationHelpers.GetMaxSize, so a string's bound depends on its
            /// content, unlike the fixed scalar bounds.
            /// </summary>
            private static int GetMaxSizeOf_2cc95cd1a66c4ee8be69e526009d0031(string value)
            {
                return SerializationHelpers.GetMaxSize(value);
            }

            /// <summary>
            /// The slot at offset holds a uoffset. ReadString follows it and decodes the string
            /// there.
            /// </summary>
            private static string Read_2cc95cd1a66c4ee8be69e526009d0031<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                return InputBufferExtensions.ReadString<TInputBuffer>(buffer, offset);
            }

            /// <summary>
            /// Writes the string through the context and places its uoffset at offset, which is one
            /// of the vector's 4-byte slots.
            /// </summary>
            private static void WriteInlineValueOf_2cc95cd1a66c4ee8be69e526009d0031<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, string value, int offset, SerializationContext context, TableFieldContext fieldContext) where TSpanWriter : ISpanWriter
            {
                SpanWriterExtensions.WriteString<TSpanWriter>(spanWriter, span, value, offset, context);
            }

            /// <summary>
            /// Explicit interface form that forwards to the public Parse, passing the arguments by
            /// reference with in.
            /// </summary>
            Finding IGeneratedSerializer<Finding>.Parse<TInputBuffer>(TInputBuffer buffer, in GeneratedSerializerParseArguments arguments)
            {
                return this.Parse<TInputBuffer>(buffer, in arguments);
            }

            /// <summary>
            /// Read-only view over a serialized Finding. It keeps only the buffer, table offset,
            /// depth budget and vtable, and every property getter decodes its value again on each
            /// call. Nothing is cached.
            /// </summary>
            private sealed class tableReader_aca1f4da2de743f79b3feab225bea206<TInputBuffer> : Finding, IFlatBufferDeserializedObject where TInputBuffer : IInputBuffer
            {
                /// <summary>
                /// The buffer and offset locate the table. remainingDepth is passed to each field
                /// read, and __vtable maps field indices to offsets within the table.
                /// </summary>
                private TInputBuffer __buffer;
                private int __offset;
                private short __remainingDepth;
                private VTable8 __vtable;

                /// <summary>
                /// Always allocates a new reader. Two parses of the same offset produce two
                /// distinct objects.
                /// </summary>
                public static Finding.GeneratedSerializer.tableReader_aca1f4da2de743f79b3feab225bea206<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
                {
                    return new Finding.GeneratedSerializer.tableReader_aca1f4da2de743f79b3feab225bea206<TInputBuffer>(buffer, offset, remainingDepth);
                }

                /// <summary>
                /// Order matters here: the vtable must be loaded before OnFlatSharpDeserialized
                /// runs, so that any property read inside the hook can resolve its field.
                /// </summary>
                private tableReader_aca1f4da2de743f79b3feab225bea206(TInputBuffer buffer, int offset, short remainingDepth)
                    : base(__CtorContext)
                {
                    __buffer = buffer;
                    __offset = offset;
                    __remainingDepth = remainingDepth;
                    // Loads the table's vtable once, so each later property get only looks up its
                    // slot.
                    VTable8.Create<TInputBuffer>(buffer, offset, out __vtable);
                    OnFlatSharpDeserialized(__CtorContext);
                }

                /// <summary>
                /// Reports Finding rather than this subclass as the table type.
                /// </summary>
                Type IFlatBufferDeserializedObject.TableOrStructType
                {
                    get { return typeof(Finding); }
                }

                FlatBufferDeserializationContext IFlatBufferDeserializedObject.DeserializationContext
                {
                    get { return __CtorContext; }
                }

                IInputBuffer IFlatBufferDeserializedObject.InputBuffer
                {
                    get { return __buffer; }
                }

                /// <summary>
                /// Returns true, which tells callers this parsed object may be re-serialized by
                /// copying its bytes.
                /// </summary>
                bool IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy
                {
                    get { return true; }
                }

                /// <summary>
                /// Every setter on the reader throws NotMutableException, so a parsed Finding is
                /// read-only. To get a mutable instance, copy it with the Finding(Finding)
                /// constructor.
                /// </summary>
                public override ulong input_type
                {
                    get { return ReadIndex0Value(__buffer, __offset, __vtable, __remainingDepth); }
                    set { throw new NotMutableException(); }
                }

                public override ulong rule_id
                {
                    get { return ReadIndex1Value(__buffer, __offset, __vtable, __remainingDepth); }
                    set { throw new NotMutableException(); }
                }

                public override uint group_index
                {
                    get { return ReadIndex2Value(__buffer, __offset, __vtable, __remainingDepth); }
                    set { throw new NotMutableException(); }
                }

                public override uint input_index
                {
                    get { return ReadIndex3Value(__buffer, __offset, __vtable, __remainingDepth); }
                    set { throw new NotMutableException(); }
                }

                public override IList<string> matched_ids
                {
                    get { return ReadIndex4Value(__buffer, __offset, __vtable, __remainingDepth); }
                    set { throw new NotMutableException(); }
                }

                public override double score
                {
                    get { return ReadIndex5Value(__buffer, __offset, __vtable, __remainingDepth); }
                    set { throw new NotMutableException(); }
                }

                /// <summary>
                /// Looks up slot 0 in the vtable. An offset of 0 means the field is absent and the
                /// schema default 0 is returned. Otherwise the ulong is read at the table offset
                /// plus the field offset, with a checked addition.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static ulong ReadIndex0Value(TInputBuffer buffer, int offset, VTable8 vtable, short remainingDepth)
                {
                    // The field offset is relative to the table start, not to the buffer.
                    int fieldOffset = vtable.OffsetOf<TInputBuffer>(buffer, 0);
                    // Zero is the FlatBuffers marker for an omitted field. The other ReadIndex
                    // methods apply the same check.
                    if (fieldOffset == 0)
                    {
                        return 0ul;
                    }
                    return Finding.GeneratedSerializer.Read_4362f889ba4045158eca2de7eef39366<TInputBuffer>(buffer, checked(offset + fieldOffset), remainingDepth);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static ulong ReadIndex1Value(TInputBuffer buffer, int offset, VTable8 vtable, short remainingDepth)
                {
                    int fieldOffset = vtable.OffsetOf<TInputBuffer>(buffer, 1);
                    if (fieldOffset == 0)
                    {
                        return 0ul;
                    }
                    return Finding.GeneratedSerializer.Read_4362f889ba4045158eca2de7eef39366<TInputBuffer>(buffer, checked(offset + fieldOffset), remainingDepth);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static uint ReadIndex2Value(TInputBuffer buffer, int offset, VTable8 vtable, short remainingDepth)
                {
                    int fieldOffset = vtable.OffsetOf<TInputBuffer>(buffer, 2);
                    if (fieldOffset == 0)
                    {
                        return 0u;
                    }
                    return Finding.GeneratedSerializer.Read_e13f46c3d8cf4365ab92f6ae4b34b269<TInputBuffer>(buffer, checked(offset + fieldOffset), remainingDepth);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static uint ReadIndex3Value(TInputBuffer buffer, int offset, VTable8 vtable, short remainingDepth)
                {
                    int fieldOffset = vtable.OffsetOf<TInputBuffer>(buffer, 3);
                    if (fieldOffset == 0)
                    {
                        return 0u;
                    }
                    return Finding.GeneratedSerializer.Read_e13f46c3d8cf4365ab92f6ae4b34b269<TInputBuffer>(buffer, checked(offset + fieldOffset), remainingDepth);
                }

                /// <summary>
                /// An absent list reads back as null, not as an empty list. A present list becomes
                /// a new lazy vector on every get, tagged with the matched_ids field context.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static IList<string> ReadIndex4Value(TInputBuffer buffer, int offset, VTable8 vtable, short remainingDepth)
                {
                    int fieldOffset = vtable.OffsetOf<TInputBuffer>(buffer, 4);
                    if (fieldOffset == 0)
                    {
                        return null;
                    }
                    return Finding.GeneratedSerializer.Read_b3bcfaef3a4040ad98577348852560f8<TInputBuffer>(buffer, checked(offset + fieldOffset), remainingDepth, Finding.GeneratedSerializer.tableMetadata_d7d84cea58354514a3a9211ad0798823.matched_ids);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static double ReadIndex5Value(TInputBuffer buffer, int offset, VTable8 vtable, short remainingDepth)
                {
                    int fieldOffset = vtable.OffsetOf<TInputBuffer>(buffer, 5);
                    if (fieldOffset == 0)
                    {
                        return 0d;
                    }
                    return Finding.GeneratedSerializer.Read_c66b746cb03346d98991eb9a92c1310c<TInputBuffer>(buffer, checked(offset + fieldOffset), remainingDepth);
                }

                /// <summary>
                /// One Lazy context shared by every reader of this type. The protected base
                /// constructor receives it, and DeserializationContext returns it.
                /// </summary>
                private static readonly FlatBufferDeserializationContext __CtorContext = new FlatBufferDeserializationContext(FlatBufferDeserializationOption.Lazy);
            }

            /// <summary>
            /// One TableFieldContext per field, each carrying the field's fully qualified name.
            /// ReadIndex4Value passes the matched_ids entry to the vector it builds.
            /// </summary>
            private static class tableMetadata_d7d84cea58354514a3a9211ad0798823
            {
                public static readonly TableFieldContext input_type = new TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.input_type", false, false);
                public static readonly TableFieldContext rule_id = new TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.rule_id", false, false);
                public static readonly TableFieldContext group_index = new TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.group_index", false, false);
                public static readonly TableFieldContext input_index = new TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.input_index", false, false);
                public static readonly TableFieldContext matched_ids = new TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.matched_ids", false, false);
                public static readonly TableFieldContext score = new TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.score", false, false);
            }

            /// <summary>
            /// A string vector over the buffer. The base class locates each element from the vector
            /// offset and the 4-byte item size given at construction, then calls ParseItem for it.
            /// </summary>
            public sealed class FlatBufferVector_3b20723d2fed454ba4f8321ebd7bc7f3<TInputBuffer> : FlatBufferVector<string, TInputBuffer> where TInputBuffer : IInputBuffer
            {
                public FlatBufferVector_3b20723d2fed454ba4f8321ebd7bc7f3(TInputBuffer memory, int offset, int itemSize, short remainingDepth, TableFieldContext fieldContext)
                    : base(memory, offset, itemSize, remainingDepth, ref fieldContext)
                {
                }

                /// <summary>
                /// Decodes one element by following the 4-byte uoffset at its slot to the string.
                /// </summary>
                protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, TableFieldContext fieldContext, out string item)
                {
                    item = Finding.GeneratedSerializer.Read_2cc95cd1a66c4ee8be69e526009d0031<TInputBuffer>(memory, offset, remainingDepth);
                }

                /// <summary>
                /// Writing an element back into the buffer is refused for strings and throws
                /// NotSupportedException.
                /// </summary>
                protected override void WriteThrough(string item, Span<byte> data)
                {
                    throw new NotSupportedException("write through is not available for this type");
                }
            }
        }
    }
}
