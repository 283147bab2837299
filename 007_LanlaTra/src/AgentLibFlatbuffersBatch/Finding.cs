/*
 * Defines Finding, a FlatBuffers table with five fields (a list of string ids, two 64-bit unsigned
 * numbers, a 32-bit index and a double score), together with its FlatSharp serializer. Writing
 * runs through the shared Serializer: GetMaxSize first bounds the output from a fixed base plus
 * the list's cost, then Write lays the fields out. Parsing is lazy: Parse follows the root offset
 * and returns a Finding subclass that keeps the buffer, the table position and the parsed vtable,
 * decodes a field on every property get and rejects every set. The string list comes back as a
 * vector view that decodes each string from its 4-byte slot when that item is read.
 */
namespace AgentLibFlatbuffersBatch
{
	#pragma warning disable CS1591

    [global::FlatSharp.Attributes.FlatBufferTable]
		public partial class Finding : global::FlatSharp.IFlatBufferSerializable<Finding>, global::FlatSharp.IFlatBufferSerializable
		{
        /// <summary>
        /// Fields start at the values the lazy reader returns for a field missing from the vtable:
        /// null for matched_ids and zero for the four numbers. A new Finding and a parsed table
        /// that stored nothing therefore read the same.
        /// </summary>
        public Finding()
				{
					this.matched_ids = default;
					this.rule_id = 0;
					this.input_type = 0;
					this.input_index = 0;
					this.score = 0;
				}

        /// <summary>
        /// Sets no property. The lazy reader below calls it through base, and that reader overrides
        /// every property, so the base holds no values to set.
        /// </summary>
        protected Finding(global::FlatSharp.FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// Reads each of source's five properties through its getter and passes it to CloneHelpers,
        /// so a lazy reader can be the source and the result is a plain Finding whose setters work.
        /// A null source throws NullReferenceException on the first property access.
        /// </summary>
        public Finding(Finding source)
				{
					this.matched_ids = global::FlatSharp.Compiler.Generated.CloneHelpers_99b82fa66ef744889b1f174b4a17e2b6.Clone(source.matched_ids);
					this.rule_id = global::FlatSharp.Compiler.Generated.CloneHelpers_99b82fa66ef744889b1f174b4a17e2b6.Clone(source.rule_id);
					this.input_type = global::FlatSharp.Compiler.Generated.CloneHelpers_99b82fa66ef744889b1f174b4a17e2b6.Clone(source.input_type);
					this.input_index = global::FlatSharp.Compiler.Generated.CloneHelpers_99b82fa66ef744889b1f174b4a17e2b6.Clone(source.input_index);
					this.score = global::FlatSharp.Compiler.Generated.CloneHelpers_99b82fa66ef744889b1f174b4a17e2b6.Clone(source.score);
				}

        /// <summary>
        /// Called by the lazy reader as the last step of its constructor, once the buffer, offset
        /// and vtable are stored; the body here is empty.
        /// </summary>
        protected void OnFlatSharpDeserialized(global::FlatSharp.FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// Indexes 0 to 4 are the vtable slots for the five properties. The reader's
        /// ReadIndexNValue methods look fields up by these same numbers, so changing one side
        /// without the other reads the wrong slot.
        /// </summary>
        [global::FlatSharp.Attributes.FlatBufferItem(0)]
        public virtual global::System.Collections.Generic.IList<global::System.String> matched_ids { get; set; }

        [global::FlatSharp.Attributes.FlatBufferItem(1)]
        public virtual global::System.UInt64 rule_id { get; set; }

        [global::FlatSharp.Attributes.FlatBufferItem(2)]
        public virtual global::System.UInt64 input_type { get; set; }

        [global::FlatSharp.Attributes.FlatBufferItem(3)]
        public virtual global::System.UInt32 input_index { get; set; }

        [global::FlatSharp.Attributes.FlatBufferItem(4)]
        public virtual global::System.Double score { get; set; }
        
        /// <summary>
        /// A single serializer created when Finding is first initialized. Both explicit interface
        /// members below return this same instance.
        /// </summary>
        public static global::FlatSharp.ISerializer<Finding> Serializer { get; } = new GeneratedSerializer().AsISerializer();
        global::FlatSharp.ISerializer global::FlatSharp.IFlatBufferSerializable.Serializer => Serializer;
        global::FlatSharp.ISerializer<Finding> global::FlatSharp.IFlatBufferSerializable<Finding>.Serializer => Serializer;

[global::FlatSharp.Attributes.FlatSharpGeneratedSerializer(global::FlatSharp.FlatBufferDeserializationOption.Lazy)]
private sealed partial class GeneratedSerializer : global::FlatSharp.Internal.IGeneratedSerializer<global::AgentLibFlatbuffersBatch.Finding>
{
    /// <summary>
    /// Names each Write and Parse instantiation for the listed span writer and input buffer types,
    /// so that they are present in ahead-of-time builds. It is not meant to run, and if execution
    /// reaches its last line that line throws InvalidOperationException.
    /// </summary>
    public void __AotHelper()
    {
        this.Write<global::FlatSharp.ISpanWriter>(default, new byte[10], default, default, default);
        this.Write<global::FlatSharp.SpanWriter>(default, new byte[10], default, default, default);
        this.Parse<global::FlatSharp.IInputBuffer>(default, default);
        this.Parse<global::FlatSharp.IInputBuffer2>(default, default);
        this.Parse<global::FlatSharp.MemoryInputBuffer>(default, default);
        this.Parse<global::FlatSharp.ReadOnlyMemoryInputBuffer>(default, default);
        this.Parse<global::FlatSharp.ArrayInputBuffer>(default, default);
        this.Parse<global::FlatSharp.ArraySegmentInputBuffer>(default, default);
        throw new global::System.InvalidOperationException("__AotHelper is not intended to be invoked");
    }

    public GeneratedSerializer()
    {
    }

    /// <summary>
    /// Lazy matches what Parse produces: a view over the buffer that reads fields on demand, rather
    /// than an object filled up front.
    /// </summary>
    public FlatSharp.FlatBufferDeserializationOption DeserializationOption => global::FlatSharp.FlatBufferDeserializationOption.Lazy;

    /// <summary>
    /// Hands root, the target offset and the shared serialization context to a write routine for
    /// the whole table.
    /// </summary>
    public void Write<TSpanWriter>(TSpanWriter writer, System.Span<byte> target, global::AgentLibFlatbuffersBatch.Finding root, int offset, FlatSharp.Internal.SerializationContext context) where TSpanWriter : global::FlatSharp.ISpanWriter
    {
        global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.WriteInlineValueOf_2e1c2858475e431eb489029ef95847bb(writer, target, root, offset, context);
    }

    /// <summary>
    /// Returns an upper bound on the bytes needed for root, not its exact size.
    /// </summary>
    public int GetMaxSize(global::AgentLibFlatbuffersBatch.Finding root)
    {
        return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.GetMaxSizeOf_2e1c2858475e431eb489029ef95847bb(root);
    }

    /// <summary>
    /// Uses only args.Offset and args.DepthLimit. The depth limit is stored in the reader as
    /// remainingDepth and passed along to the list read.
    /// </summary>
    public global::AgentLibFlatbuffersBatch.Finding Parse<TInputBuffer>(TInputBuffer buffer, in global::FlatSharp.Internal.GeneratedSerializerParseArguments args) where TInputBuffer : FlatSharp.IInputBuffer
    {
        return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_2e1c2858475e431eb489029ef95847bb(buffer, args.Offset, args.DepthLimit);
    }

    // Implementation below.

    private static int GetMaxSizeOf_2e1c2858475e431eb489029ef95847bb(Finding value)
    {
        unchecked
        {
            // The bound starts at a fixed 81 whatever the scalar values are, and only a non-null
            // list adds to it. Example: a list of two strings gives 81 + 14 + 2 * 4 = 103, plus
            // each string's own bound.
            var maxSize = 81;

            var item0 = value.matched_ids;
            
            // A null list adds nothing, which matches the reader returning null when the
            // matched_ids slot is absent.
            if (item0 is not null)
            {
                maxSize += GetMaxSizeOf_cd280399d08c4179b4b088ffbf602f83(item0);
            }
            
            return maxSize;
        }
    }

    private static global::AgentLibFlatbuffersBatch.Finding Read_2e1c2858475e431eb489029ef95847bb<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : FlatSharp.IInputBuffer
    {
        unchecked
        {
            // The word at offset is an unsigned offset relative to that position, so the table
            // starts at offset plus that value. For example, offset 0 holding 16 puts the table at
            // 16. The sum is checked, so an overflow throws OverflowException instead of wrapping.
            return tableReader_c243de25c1ef4218be0aa7cfd9d50eaf<TInputBuffer>.GetOrCreate(buffer, checked(offset + FlatSharp.Internal.InputBufferExtensions.ReadUOffset<TInputBuffer>(buffer, offset)), remainingDepth);
        }
    }

    /// <summary>
    /// A read-only Finding that keeps the buffer and the table position and decodes a field again
    /// on every get, copying nothing in advance. Each property setter throws NotMutableException.
    /// </summary>
    private sealed class tableReader_c243de25c1ef4218be0aa7cfd9d50eaf<TInputBuffer>: AgentLibFlatbuffersBatch.Finding, global::FlatSharp.IFlatBufferDeserializedObject where TInputBuffer : FlatSharp.IInputBuffer
    {
        private TInputBuffer __buffer;
        private int __offset;
        private short __remainingDepth;
        /// <summary>
        /// Filled once in the constructor from the table at __offset. Each ReadIndexNValue asks it
        /// where field N lives or whether that field is absent.
        /// </summary>
        private global::FlatSharp.Internal.VTable8 __vtable;
        /// <summary>
        /// Creates a new reader on every call, so two calls for the same offset return two separate
        /// objects.
        /// </summary>
        public static global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableReader_c243de25c1ef4218be0aa7cfd9d50eaf<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
        {
            return new AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableReader_c243de25c1ef4218be0aa7cfd9d50eaf<TInputBuffer>(buffer, offset, remainingDepth);
        }

        /// <summary>
        /// One context shared by every reader of this buffer type. It is given to the base
        /// constructor and the deserialized hook, and it is returned as DeserializationContext.
        /// </summary>
        private static readonly global::FlatSharp.FlatBufferDeserializationContext __CtorContext = new FlatSharp.FlatBufferDeserializationContext(global::FlatSharp.FlatBufferDeserializationOption.Lazy);

        private tableReader_c243de25c1ef4218be0aa7cfd9d50eaf(TInputBuffer buffer, int offset, short remainingDepth): base(__CtorContext)
        {
            this.__buffer = buffer;
            this.__offset = offset;
            this.__remainingDepth = remainingDepth;
            // Must run before any property get, because every ReadIndexNValue looks up its field's
            // position in __vtable.
            global::FlatSharp.Internal.VTable8.Create<TInputBuffer>(buffer, offset, out this.__vtable);
            
            // Runs only after buffer, offset, depth and vtable are set, so anything reading
            // properties at this point sees a complete reader.
            this.OnFlatSharpDeserialized(__CtorContext);
        }

        /// <summary>
        /// These interface members report to FlatSharp the declared table type, the shared context
        /// and the buffer that this view reads from.
        /// </summary>
        System.Type global::FlatSharp.IFlatBufferDeserializedObject.TableOrStructType => typeof(global::AgentLibFlatbuffersBatch.Finding);
        FlatSharp.FlatBufferDeserializationContext global::FlatSharp.IFlatBufferDeserializedObject.DeserializationContext => __CtorContext;
        FlatSharp.IInputBuffer global::FlatSharp.IFlatBufferDeserializedObject.InputBuffer => __buffer;
        bool global::FlatSharp.IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;


        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]        
        private static global::System.Collections.Generic.IList<global::System.String> ReadIndex0Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
        {
            unchecked
            {
                int fieldOffset;
                // A vtable entry of 0 means matched_ids was never written, so the property yields
                // null, the same as a freshly built Finding.
                if (vtable.OffsetOf<TInputBuffer>(buffer, 0) is var vo && vo == 0)
                {
                    return null;
                }
                else
                {
                    // A non-zero entry is relative to the table start. The checked addition throws
                    // on overflow instead of producing a wrapped position.
                    fieldOffset = checked(offset + (int)vo);
                }
            
                // Follows the list's offset at fieldOffset and wraps the vector it points to,
                // passing the matched_ids field context along.
                return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_cd280399d08c4179b4b088ffbf602f83<TInputBuffer>(buffer, fieldOffset, remainingDepth, AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableMetadata_7e10e1df4e274bcdb904bf6f62ceebfe.matched_ids);
            }
        }
        
        /// <summary>
        /// Each get builds a new vector view, so two reads return different list objects over the
        /// same bytes.
        /// </summary>
        public override global::System.Collections.Generic.IList<global::System.String> matched_ids
        {
            get => ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            set => throw new FlatSharp.NotMutableException();
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]        
        private static global::System.UInt64 ReadIndex1Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
        {
            unchecked
            {
                int fieldOffset;
                // A missing rule_id reads as 0, so a stored 0 and an absent field cannot be told
                // apart here.
                if (vtable.OffsetOf<TInputBuffer>(buffer, 1) is var vo && vo == 0)
                {
                    return 0;
                }
                else
                {
                    fieldOffset = checked(offset + (int)vo);
                }
            
                // Reads 8 bytes as an unsigned long at the field's absolute position.
                return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_f3cbbc00548740439100fcbca379784e<TInputBuffer>(buffer, fieldOffset, remainingDepth);
            }
        }
        
        public override global::System.UInt64 rule_id
        {
            get => ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            set => throw new FlatSharp.NotMutableException();
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]        
        private static global::System.UInt64 ReadIndex2Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
        {
            unchecked
            {
                int fieldOffset;
                // Same rule as rule_id: a vtable entry of 0 gives 0.
                if (vtable.OffsetOf<TInputBuffer>(buffer, 2) is var vo && vo == 0)
                {
                    return 0;
                }
                else
                {
                    fieldOffset = checked(offset + (int)vo);
                }
            
                // input_type uses the same 8-byte unsigned read as rule_id.
                return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_f3cbbc00548740439100fcbca379784e<TInputBuffer>(buffer, fieldOffset, remainingDepth);
            }
        }
        
        public override global::System.UInt64 input_type
        {
            get => ReadIndex2Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            set => throw new FlatSharp.NotMutableException();
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]        
        private static global::System.UInt32 ReadIndex3Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
        {
            unchecked
            {
                int fieldOffset;
                // A missing input_index reads as 0.
                if (vtable.OffsetOf<TInputBuffer>(buffer, 3) is var vo && vo == 0)
                {
                    return 0;
                }
                else
                {
                    fieldOffset = checked(offset + (int)vo);
                }
            
                // Reads 4 bytes as an unsigned int at the field's position.
                return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_f9173bd25ee3454ca75e770cb29ba499<TInputBuffer>(buffer, fieldOffset, remainingDepth);
            }
        }
        
        public override global::System.UInt32 input_index
        {
            get => ReadIndex3Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            set => throw new FlatSharp.NotMutableException();
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]        
        private static global::System.Double ReadIndex4Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
        {
            unchecked
            {
                int fieldOffset;
                // A missing score reads as 0.0.
                if (vtable.OffsetOf<TInputBuffer>(buffer, 4) is var vo && vo == 0)
                {
                    return 0;
                }
                else
                {
                    fieldOffset = checked(offset + (int)vo);
                }
            
                // Reads 8 bytes as a double at the field's position.
                return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_7ddeb83f5ac04dc38bab6d5551ff0cda<TInputBuffer>(buffer, fieldOffset, remainingDepth);
            }
        }
        
        public override global::System.Double score
        {
            get => ReadIndex4Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            set => throw new FlatSharp.NotMutableException();
        }
    }

    private static int GetMaxSizeOf_cd280399d08c4179b4b088ffbf602f83(global::System.Collections.Generic.IList<global::System.String> value)
    {
        unchecked
        {
            // count is read once. The List and default loops use it, and the array loop uses
            // arr.Length, which holds the same number.
            var count = value.Count;
            // The vector starts from a fixed allowance for its length prefix and offset alignment,
            // plus one 4-byte offset slot per element. Each string then adds its own worst case, so
            // an empty list still costs this base amount.
            var maxSize = checked(14 + 4 * count);
            // The array and List cases index their concrete types directly instead of through
            // IList, and all three cases do the same work per element. Example: ["a", "bc"] gives
            // 14 + 2 * 4 = 22 before the two strings' bounds are added.
            switch (value)
            {
                case global::System.String[] arr:
                    for (int i = 0; i < arr.Length; ++i)
                    {
                        var inner = arr[i];
                        // Every element goes through EnsureNonNull before its bound is added, both
                        // here and in the write loop.
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(inner);
                        // The addition is checked, so a total past int.MaxValue throws
                        // OverflowException instead of returning a small wrong bound.
                        maxSize = checked(maxSize + AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.GetMaxSizeOf_0c21b7a2484345e58c96cb3c27c79c73(inner));
                    }
                    break;
                case global::System.Collections.Generic.List<global::System.String> list:
                    for (int i = 0; i < count; ++i)
                    {
                        var inner = list[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(inner);
                        maxSize = checked(maxSize + AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.GetMaxSizeOf_0c21b7a2484345e58c96cb3c27c79c73(inner));
                    }
                    break;
                default:
                    for (int i = 0; i < count; ++i)
                    {
                        var inner = value[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(inner);
                        maxSize = checked(maxSize + AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.GetMaxSizeOf_0c21b7a2484345e58c96cb3c27c79c73(inner));
                    }
                    break;
            }

            return maxSize;
        }
    }

    private static global::System.Collections.Generic.IList<global::System.String> Read_cd280399d08c4179b4b088ffbf602f83<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, global::FlatSharp.Internal.TableFieldContext fieldContext) where TInputBuffer : FlatSharp.IInputBuffer
    {
        unchecked
        {
            // Adds the relative offset stored at offset to find the vector's start, and gives item
            // size 4 because each string is reached through one 4-byte slot.
            return new global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.FlatBufferVector_3be6c6bf64f642c392dfafb5bc726f58<TInputBuffer>(buffer, checked(offset + FlatSharp.Internal.InputBufferExtensions.ReadUOffset<TInputBuffer>(buffer, offset)), 4, remainingDepth, fieldContext);
        }
    }

    private static void WriteInlineValueOf_cd280399d08c4179b4b088ffbf602f83<TSpanWriter>(
        TSpanWriter spanWriter,
        System.Span<byte> span,
        global::System.Collections.Generic.IList<global::System.String> value,
        int offset,
        global::FlatSharp.Internal.SerializationContext context,
        global::FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : global::FlatSharp.ISpanWriter
    {
        unchecked
        {
            var length = value.Count;
            // The position returned holds the element count, and the string slots follow it in
            // 4-byte steps, as the lines below show.
            int vectorOffset = context.AllocateVector(4, length, 4);
            // Stores at offset the relative offset to vectorOffset, which links the table field to
            // the vector before the vector itself is filled.
            FlatSharp.Internal.SpanWriterExtensions.WriteUOffset(spanWriter, span, offset, vectorOffset);
            spanWriter.WriteInt(span, length, vectorOffset);
            // offset now walks the slots. Example: with vectorOffset 100 and three strings, the
            // slots sit at 104, 108 and 112.
            offset = checked(vectorOffset + 4);
            switch (value)
            {
                case global::System.String[] arr:
                    for (int i = 0; i < arr.Length; ++i)
                    {
                        var inner = arr[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(inner);
                        // Each string is handed its slot position together with the context, and
                        // WriteString is left to place the string and fill the slot.
                        global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.WriteInlineValueOf_0c21b7a2484345e58c96cb3c27c79c73(spanWriter, span, inner, offset, context, fieldContext);
                        offset = checked(offset + 4);
                    }
                    break;
                case global::System.Collections.Generic.List<global::System.String> list:
                    for (int i = 0; i < length; ++i)
                    {
                        var inner = list[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(inner);
                        global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.WriteInlineValueOf_0c21b7a2484345e58c96cb3c27c79c73(spanWriter, span, inner, offset, context, fieldContext);
                        offset = checked(offset + 4);
                    }
                    break;
                default:
                    for (int i = 0; i < length; ++i)
                    {
                        var inner = value[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(inner);
                        global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.WriteInlineValueOf_0c21b7a2484345e58c96cb3c27c79c73(spanWriter, span, inner, offset, context, fieldContext);
                        offset = checked(offset + 4);
                    }
                    break;
            }
        }
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetMaxSizeOf_f3cbbc00548740439100fcbca379784e(global::System.UInt64 value)
    {
        // A fixed bound for an unsigned long that does not depend on value.
        return 15;
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static global::System.UInt64 Read_f3cbbc00548740439100fcbca379784e<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : FlatSharp.IInputBuffer
    {
        unchecked
        {
            // offset is already absolute, because the caller added the vtable entry to the table
            // start.
            return buffer.ReadULong(offset);
        }
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void WriteInlineValueOf_f3cbbc00548740439100fcbca379784e<TSpanWriter>(
        TSpanWriter spanWriter,
        System.Span<byte> span,
        global::System.UInt64 value,
        int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
    {
        unchecked
        {
            // Writes the 8-byte value at offset inside span.
            spanWriter.WriteULong(span, value, offset);
        }
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetMaxSizeOf_f9173bd25ee3454ca75e770cb29ba499(global::System.UInt32 value)
    {
        // A fixed bound for an unsigned int, independent of value.
        return 7;
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static global::System.UInt32 Read_f9173bd25ee3454ca75e770cb29ba499<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : FlatSharp.IInputBuffer
    {
        unchecked
        {
            // Reads 4 bytes at the absolute offset the caller computed.
            return buffer.ReadUInt(offset);
        }
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void WriteInlineValueOf_f9173bd25ee3454ca75e770cb29ba499<TSpanWriter>(
        TSpanWriter spanWriter,
        System.Span<byte> span,
        global::System.UInt32 value,
        int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
    {
        unchecked
        {
            // Writes the 4-byte value at offset inside span.
            spanWriter.WriteUInt(span, value, offset);
        }
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetMaxSizeOf_7ddeb83f5ac04dc38bab6d5551ff0cda(global::System.Double value)
    {
        // A fixed bound for a double, the same as for an unsigned long.
        return 15;
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static global::System.Double Read_7ddeb83f5ac04dc38bab6d5551ff0cda<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : FlatSharp.IInputBuffer
    {
        unchecked
        {
            // Reads 8 bytes as a double at the absolute offset the caller computed.
            return buffer.ReadDouble(offset);
        }
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void WriteInlineValueOf_7ddeb83f5ac04dc38bab6d5551ff0cda<TSpanWriter>(
        TSpanWriter spanWriter,
        System.Span<byte> span,
        global::System.Double value,
        int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
    {
        unchecked
        {
            spanWriter.WriteDouble(span, value, offset);
        }
    }

    private static int GetMaxSizeOf_0c21b7a2484345e58c96cb3c27c79c73(global::System.String value)
    {
        // Delegates to SerializationHelpers.GetMaxSize, so each string's share of the list bound
        // depends on that string.
        return FlatSharp.Internal.SerializationHelpers.GetMaxSize(value);
    }

    private static global::System.String Read_0c21b7a2484345e58c96cb3c27c79c73<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : FlatSharp.IInputBuffer
    {
        unchecked
        {
            // Called by the vector view for each item, with offset set to that item's slot
            // position in the vector.
            return FlatSharp.Internal.InputBufferExtensions.ReadString<TInputBuffer>(buffer, offset);
        }
    }

    private static void WriteInlineValueOf_0c21b7a2484345e58c96cb3c27c79c73<TSpanWriter>(
        TSpanWriter spanWriter,
        System.Span<byte> span,
        global::System.String value,
        int offset,
        global::FlatSharp.Internal.SerializationContext context,
        global::FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : global::FlatSharp.ISpanWriter
    {
        unchecked
        {
            // Passes the slot position and the context to WriteString, which writes the string's
            // bytes and its offset.
            FlatSharp.Internal.SpanWriterExtensions.WriteString(spanWriter, span, value, offset, context);
        }
    }

    /// <summary>
    /// Explicit interface form that forwards to the public Parse with the same buffer and
    /// arguments.
    /// </summary>
    AgentLibFlatbuffersBatch.Finding FlatSharp.Internal.IGeneratedSerializer<AgentLibFlatbuffersBatch.Finding>.Parse<TInputBuffer>(TInputBuffer buffer, in FlatSharp.Internal.GeneratedSerializerParseArguments arguments)
    {
        return this.Parse(buffer, arguments);
    }

    /// <summary>
    /// Holds one TableFieldContext per field, each labeled with its full field path and created
    /// once in the static constructor. The matched_ids context travels with the list read into the
    /// vector view.
    /// </summary>
    private static class tableMetadata_7e10e1df4e274bcdb904bf6f62ceebfe
    {
        public static readonly global::FlatSharp.Internal.TableFieldContext matched_ids;
        public static readonly global::FlatSharp.Internal.TableFieldContext rule_id;
        public static readonly global::FlatSharp.Internal.TableFieldContext input_type;
        public static readonly global::FlatSharp.Internal.TableFieldContext input_index;
        public static readonly global::FlatSharp.Internal.TableFieldContext score;

        static tableMetadata_7e10e1df4e274bcdb904bf6f62ceebfe()
        {
            matched_ids = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.matched_ids", false, false);
            rule_id = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.rule_id", false, false);
            input_type = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.input_type", false, false);
            input_index = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.input_index", false, false);
            score = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.score", false, false);
        }
    }

    /// <summary>
    /// A read-only string list over a vector. It passes the buffer, the vector start, item size 4,
    /// the depth and the field context to FlatBufferVector, which hands each item's position to
    /// ParseItem.
    /// </summary>
    public sealed class FlatBufferVector_3be6c6bf64f642c392dfafb5bc726f58<TInputBuffer> : FlatSharp.Internal.FlatBufferVector<string, TInputBuffer> where TInputBuffer : FlatSharp.IInputBuffer
    {
        public FlatBufferVector_3be6c6bf64f642c392dfafb5bc726f58(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext) : base(memory, offset, itemSize, remainingDepth, ref fieldContext)
        {
        }

        /// <summary>
        /// Decodes one string each time the base asks for an item, so repeated reads of the same
        /// index decode it again.
        /// </summary>
        protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out string item)
        {
            item = AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_0c21b7a2484345e58c96cb3c27c79c73<TInputBuffer>(memory, offset, remainingDepth);
        }

        /// <summary>
        /// Writing an item back into the buffer is refused for strings, and this always throws
        /// NotSupportedException.
        /// </summary>
        protected override void WriteThrough(string item, System.Span<byte> data)
        {
            throw new System.NotSupportedException("write through is not available for this type");
        }
    }
}
}
}
