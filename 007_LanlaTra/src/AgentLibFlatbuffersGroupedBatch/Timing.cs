/*
 * Defines a FlatBuffers table that holds a rule id and a signed nanosecond count, along with the
 * serializer that writes it and reads it lazily. Callers use the static Serializer. Its Parse
 * follows the root offset to the table and returns a reader subclass instead of a filled-in
 * Timing. That reader keeps the input buffer, the table offset and the parsed vtable, and each
 * property get decodes its field from the buffer again. Fields missing from the vtable read as 0,
 * which matches the defaults set by the public constructor. Reader instances reject writes, so
 * values can only be changed on Timing objects built by the constructors.
 */
using System;
using FlatSharp;
using FlatSharp.Internal;

namespace AgentLibFlatbuffersGroupedBatch
{
    /// <summary>
    /// The attribute marks the class as a table, so fields are located through a vtable and may be
    /// absent, unlike a fixed-layout struct.
    /// </summary>
    [global::FlatSharp.Attributes.FlatBufferTable]    
    public class Timing : global::FlatSharp.IFlatBufferSerializable<Timing>
    {
        /// <summary>
        /// Zero is also the value a reader returns for a field absent from the buffer, so a new
        /// object and a parsed empty table agree.
        /// </summary>
        public Timing()
        {
            this.rule_id = 0;
            this.nanoseconds = 0;
        }
            
        /// <summary>
        /// Copies both fields through the clone helper; a null source throws NullReferenceException
        /// on the first field access.
        /// </summary>
        public Timing(Timing source)
        {
            this.rule_id = global::FlatSharp.Compiler.Generated.CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone(source.rule_id);
            this.nanoseconds = global::FlatSharp.Compiler.Generated.CloneHelpers_ba211d326ce14e8baaed053db6df76e1.Clone(source.nanoseconds);
        }
            
        /// <summary>
        /// Sets nothing, because the only shown caller is the reader subclass, whose overridden
        /// properties read from the buffer instead of backing fields.
        /// </summary>
        protected Timing(global::FlatSharp.FlatBufferDeserializationContext context)
        {
        }
                
        /// <summary>
        /// Empty hook that the reader constructor calls last, after the vtable is parsed, so code
        /// added here can already read fields.
        /// </summary>
        protected void OnFlatSharpDeserialized(global::FlatSharp.FlatBufferDeserializationContext context)
        {
        }
            
        /// <summary>
        /// Index 0 is the vtable slot that ReadIndex0Value looks up; the property is virtual so the
        /// reader can replace it with a buffer read.
        /// </summary>
        [global::FlatSharp.Attributes.FlatBufferItem((ushort)0)]        
        virtual public ulong rule_id { get; set; }
        
        /// <summary>
        /// Index 1 is the vtable slot that ReadIndex1Value looks up; changing either index changes
        /// which slot is read from existing buffers.
        /// </summary>
        [global::FlatSharp.Attributes.FlatBufferItem((ushort)1)]        
        virtual public long nanoseconds { get; set; }
        
        /// <summary>
        /// Both explicit interface members return the same static instance, so an object used
        /// through either interface reaches one serializer.
        /// </summary>
        global::FlatSharp.ISerializer global::FlatSharp.IFlatBufferSerializable.Serializer => AgentLibFlatbuffersGroupedBatch.Timing.Serializer;
        global::FlatSharp.ISerializer<AgentLibFlatbuffersGroupedBatch.Timing> global::FlatSharp.IFlatBufferSerializable<AgentLibFlatbuffersGroupedBatch.Timing>.Serializer => AgentLibFlatbuffersGroupedBatch.Timing.Serializer;
        
        /// <summary>
        /// Built once when the type initializes and shared by every caller; it wraps the nested
        /// serializer behind the ISerializer interface.
        /// </summary>
        public static global::FlatSharp.ISerializer<AgentLibFlatbuffersGroupedBatch.Timing> Serializer { get; } = new AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer().AsISerializer<AgentLibFlatbuffersGroupedBatch.Timing>();

        /// <summary>
        /// With Lazy, parsed objects hold the buffer and decode fields on each access, so values
        /// read later reflect the buffer's bytes at that time.
        /// </summary>
        [global::FlatSharp.Attributes.FlatSharpGeneratedSerializer(global::FlatSharp.FlatBufferDeserializationOption.Lazy)]
        sealed class GeneratedSerializer : global::FlatSharp.Internal.IGeneratedSerializer<Timing>
        {
            /// <summary>
            /// Each case names one concrete writer or input buffer type, so those generic Write and
            /// Parse instantiations appear in code; the switch passes default instances.
            /// </summary>
            public void __AotHelper()
            {
                var context = new global::FlatSharp.Internal.GeneratedSerializerParseArguments();
                // The loop runs i up to 8, and only i == 8 reaches the default branch.
                for (int i = 0; i < 9; ++i)
                {
                    switch (i)
                    {
                        case 0: this.Write(default(global::FlatSharp.ISpanWriter), new byte[10], null, 0, null); break;
                        case 1: this.Write(default(global::FlatSharp.SpanWriter), new byte[10], null, 0, null); break;
                        case 2: this.Parse(default(global::FlatSharp.IInputBuffer), in context); break;
                        case 3: this.Parse(default(global::FlatSharp.IInputBuffer2), in context); break;
                        case 4: this.Parse(default(global::FlatSharp.MemoryInputBuffer), in context); break;
                        case 5: this.Parse(default(global::FlatSharp.ReadOnlyMemoryInputBuffer), in context); break;
                        case 6: this.Parse(default(global::FlatSharp.ArrayInputBuffer), in context); break;
                        case 7: this.Parse(default(global::FlatSharp.ArraySegmentInputBuffer), in context); break;
                        default: throw new InvalidOperationException("__AotHelper is not intended to be invoked");
                    }
                }
            }
            
            public global::FlatSharp.FlatBufferDeserializationOption DeserializationOption => global::FlatSharp.FlatBufferDeserializationOption.Lazy;
            
            global::AgentLibFlatbuffersGroupedBatch.Timing global::FlatSharp.Internal.IGeneratedSerializer<global::AgentLibFlatbuffersGroupedBatch.Timing>.Parse<TInputBuffer>(
                TInputBuffer buffer,
                in global::FlatSharp.Internal.GeneratedSerializerParseArguments arguments) => this.Parse(buffer, in arguments);
            
            /// <summary>
            /// Writes the table at offset in target by handing every argument to the inline writer
            /// for Timing.
            /// </summary>
            public void Write<TSpanWriter>(
                TSpanWriter writer,
                Span<byte> target,
                global::AgentLibFlatbuffersGroupedBatch.Timing root,
                int offset,
                global::FlatSharp.Internal.SerializationContext context) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                WriteInlineValueOf_c6e6033993fb4f188b03d576f1601451<TSpanWriter>(writer, target, root, offset, context);            
            }
            
            /// <summary>
            /// The bound comes from the Timing size helper and does not depend on root, so every
            /// instance gets the same answer.
            /// </summary>
            public int GetMaxSize(global::AgentLibFlatbuffersGroupedBatch.Timing root)
            {
                return GetMaxSizeOf_c6e6033993fb4f188b03d576f1601451(root);
            }

            /// <summary>
            /// args.Offset is where the root offset sits, not the table itself; args.DepthLimit is
            /// passed down as the remaining depth.
            /// </summary>
            public global::AgentLibFlatbuffersGroupedBatch.Timing Parse<TInputBuffer>(
                TInputBuffer buffer,
                in global::FlatSharp.Internal.GeneratedSerializerParseArguments args) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                return Read_c6e6033993fb4f188b03d576f1601451<TInputBuffer>(buffer, args.Offset, args.DepthLimit);
            }

            /// <summary>
            /// Fixed upper bound for a ulong field, whatever value is passed in.
            /// </summary>
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static int GetMaxSizeOf_44df9abbc36f4864a7f0d7b9e80b3a88(ulong value)
            {
                return 15;
            }
            
            /// <summary>
            /// Reads the ulong at the exact position given; remainingDepth is not used because a
            /// scalar holds no nested objects.
            /// </summary>
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static ulong Read_44df9abbc36f4864a7f0d7b9e80b3a88<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                return buffer.ReadULong(offset);
            }
            
            /// <summary>
            /// Writes value at offset in span through the writer passed in, so the writer type
            /// decides how the bytes are stored.
            /// </summary>
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static void WriteInlineValueOf_44df9abbc36f4864a7f0d7b9e80b3a88<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, ulong value, int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                spanWriter.WriteULong(span, value, offset);
            }
            
            /// <summary>
            /// Same fixed bound as the ulong helper, for the signed long field.
            /// </summary>
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static int GetMaxSizeOf_af14cb182e8641cabb059839dfd92ba4(long value)
            {
                return 15;
            }
            
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static long Read_af14cb182e8641cabb059839dfd92ba4<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                return buffer.ReadLong(offset);
            }
            
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            static void WriteInlineValueOf_af14cb182e8641cabb059839dfd92ba4<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, long value, int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                spanWriter.WriteLong(span, value, offset);
            }

            /// <summary>
            /// Returns a constant, so the bound for a Timing does not depend on its field values.
            /// </summary>
            static int GetMaxSizeOf_c6e6033993fb4f188b03d576f1601451(global::AgentLibFlatbuffersGroupedBatch.Timing value)
            {
                int size = 46;
                
                return size;
            }
            
            /// <summary>
            /// Turns the position of a uoffset into a reader for the table that it points to.
            /// </summary>
            static global::AgentLibFlatbuffersGroupedBatch.Timing
                Read_c6e6033993fb4f188b03d576f1601451<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                // The table lies at offset plus the stored uoffset; for example, a uoffset of 12
                // read at offset 0 places the table at 12. checked makes a sum past int.MaxValue
                // throw OverflowException instead of wrapping.
                return tableReader_435a91d28fc143eba3084872be66fc74<TInputBuffer>.GetOrCreate(buffer, checked(offset + buffer.ReadUOffset(offset)), remainingDepth);
            }
            
            /// <summary>
            /// Holds one TableFieldContext per field, each named by the table's full field path.
            /// </summary>
            static class tableMetadata_e56fc7d003c845e8a1731bc10826b1d6
            {
                public static readonly global::FlatSharp.Internal.TableFieldContext rule_id = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Timing.rule_id", false, false);
                public static readonly global::FlatSharp.Internal.TableFieldContext nanoseconds = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Timing.nanoseconds", false, false);
            }
            
            /// <summary>
            /// Subclasses Timing so parsed data can be returned as a Timing; it stores only the
            /// buffer, the offset and the vtable, and reads fields on demand.
            /// </summary>
            sealed class tableReader_435a91d28fc143eba3084872be66fc74<TInputBuffer> : global::AgentLibFlatbuffersGroupedBatch.Timing, global::FlatSharp.IFlatBufferDeserializedObject where TInputBuffer : global::FlatSharp.IInputBuffer
            {
                /// <summary>
                /// Creates a new reader on every call with no caching, so parsing the same offset
                /// twice gives two distinct objects.
                /// </summary>
                public static global::AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_435a91d28fc143eba3084872be66fc74<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
                {
                    return new global::AgentLibFlatbuffersGroupedBatch.Timing.GeneratedSerializer.tableReader_435a91d28fc143eba3084872be66fc74<TInputBuffer>(buffer, offset, remainingDepth);
                }
                System.Type FlatSharp.IFlatBufferDeserializedObject.TableOrStructType => typeof(AgentLibFlatbuffersGroupedBatch.Timing);

                /// <summary>
                /// Returns the single static Lazy context, which all readers of this type share.
                /// </summary>
                FlatSharp.FlatBufferDeserializationContext FlatSharp.IFlatBufferDeserializedObject.DeserializationContext => __CtorContext;

                global::FlatSharp.IInputBuffer global::FlatSharp.IFlatBufferDeserializedObject.InputBuffer => this.__buffer;

                global::System.Boolean FlatSharp.IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

                /// <summary>
                /// These fields are set once in the constructor, and every property get reads
                /// through them.
                /// </summary>
                readonly TInputBuffer __buffer;
                readonly int __offset;
                readonly short __remainingDepth;
                /// <summary>
                /// Parsed vtable of this table; OffsetOf on it gives each field's position relative
                /// to __offset, or 0 when the field is absent.
                /// </summary>
                readonly global::FlatSharp.Internal.VTable4 __vtable;

                static readonly global::FlatSharp.FlatBufferDeserializationContext __CtorContext = new global::FlatSharp.FlatBufferDeserializationContext(global::FlatSharp.FlatBufferDeserializationOption.Lazy);
                
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                static ulong ReadIndex0Value(
                    TInputBuffer buffer,
                    int offset,
                    global::FlatSharp.Internal.VTable4 vtable,
                    short remainingDepth)
                {
                    // The field index passed here matches FlatBufferItem index 0 on rule_id.
                    int fieldDataOffset = vtable.OffsetOf(buffer, 0);
                    // Zero means the field was not written, so the reader returns the default 0
                    // instead of reading bytes.
                    if (fieldDataOffset == 0)
                    {
                        return 0;
                    }
                    
                    // The field position is the table offset plus the vtable entry; for a table at
                    // 12 with entry 4, the ulong is read at 16. checked throws OverflowException
                    // if the sum exceeds int.MaxValue.
                    int positionOfField = checked(offset + fieldDataOffset);
                    return Read_44df9abbc36f4864a7f0d7b9e80b3a88<TInputBuffer>(buffer, positionOfField, remainingDepth);
                }
                
                /// <summary>
                /// Same lookup as ReadIndex0Value but for vtable slot 1, returning a signed long,
                /// or 0 when the field is absent.
                /// </summary>
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                static long ReadIndex1Value(
                    TInputBuffer buffer,
                    int offset,
                    global::FlatSharp.Internal.VTable4 vtable,
                    short remainingDepth)
                {
                    int fieldDataOffset = vtable.OffsetOf(buffer, 1);
                    if (fieldDataOffset == 0)
                    {
                        return 0;
                    }
                    
                    int positionOfField = checked(offset + fieldDataOffset);
                    return Read_af14cb182e8641cabb059839dfd92ba4<TInputBuffer>(buffer, positionOfField, remainingDepth);
                }
                
                /// <summary>
                /// Passes the static context to the protected base constructor, which sets no state
                /// in the base.
                /// </summary>
                tableReader_435a91d28fc143eba3084872be66fc74(TInputBuffer buffer, int offset, short remainingDepth) : base(__CtorContext)
                {
                    this.__buffer = buffer;
                    this.__offset = offset;
                    this.__remainingDepth = remainingDepth;
                    
                    // Parses the vtable once here, so each property get reuses __vtable instead of
                    // locating it again.
                    global::FlatSharp.Internal.VTable4.Create(buffer, offset, out this.__vtable);
                    // Runs the hook last, after all the fields above are assigned.
                    this.OnFlatSharpDeserialized(__CtorContext);
                }
                
                /// <summary>
                /// Every get re-reads the buffer, so the value reflects the buffer's bytes at the
                /// time of the call.
                /// </summary>
                override public ulong rule_id
                {
                    get => tableReader_435a91d28fc143eba3084872be66fc74<TInputBuffer>.ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    // Setters throw NotMutableException, so parsed objects are read-only; to
                    // change a value, build a new Timing with the copy constructor.
                    set => throw new global::FlatSharp.NotMutableException();
                }
                
                /// <summary>
                /// Same pattern as rule_id, but reading through vtable slot 1.
                /// </summary>
                override public long nanoseconds
                {
                    get => tableReader_435a91d28fc143eba3084872be66fc74<TInputBuffer>.ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    set => throw new global::FlatSharp.NotMutableException();
                }
            }
        }
    }
}
