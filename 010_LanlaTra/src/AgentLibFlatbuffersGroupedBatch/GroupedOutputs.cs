/*
 * Serializes and lazily deserializes a GroupedOutputs table through the FlatSharp library; the
 * table holds two optional lists, one of Finding tables and one of Timing tables. GetMaxSize
 * computes an upper bound in bytes by adding fixed allowances for each table and vector to the
 * sizes of whichever children are present. The vector writers lay out each list as an element
 * count followed by four-byte slots that the element writers fill. Parse returns reader subclasses
 * that keep the buffer, the table offset and a vtable, and decode a field from the buffer each
 * time a property is read; their setters throw NotMutableException. Lists read back as
 * FlatBufferVector subclasses whose ParseItem calls the same per-element read helpers.
 */
namespace AgentLibFlatbuffersGroupedBatch
{

using global::System;
using global::System.Collections.Generic;
using global::FlatSharp;
using global::FlatSharp.Internal;

[FlatSharp.Attributes.FlatBufferTable]
public partial class GroupedOutputs : FlatSharp.IFlatBufferSerializable<GroupedOutputs>
{
        /// <summary>
        /// Index 0 is the vtable slot that ReadIndex0Value in the GroupedOutputs reader looks up,
        /// so changing this index changes where findings is stored in the buffer and which slot is
        /// read back.
        /// </summary>
        [FlatSharp.Attributes.FlatBufferItem(0)]
        public virtual System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Finding>? findings { get; set; }

        /// <summary>
        /// Index 1 matches the slot that ReadIndex1Value looks up. A null list is skipped by the
        /// size pass, and on read an absent slot comes back as null.
        /// </summary>
        [FlatSharp.Attributes.FlatBufferItem(1)]
        public virtual System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Timing>? elapsed_times { get; set; }
    
    /// <summary>
    /// Both lists start as null, which GetMaxSizeOf_c2d8f517705842ce8ab66d6eb678fa95 treats as
    /// absent, adding nothing for them.
    /// </summary>
    public GroupedOutputs()
    {
        // Assigning default makes the null start explicit; a caller must set a list before any
        // Finding or Timing will be written.
        this.findings = default;
        this.elapsed_times = default;
    }

    /// <summary>
    /// Takes a deserialization context and sets nothing, so the reader subclasses can chain to it
    /// through base(__CtorContext) without the property setters being called, since their
    /// overridden setters throw NotMutableException.
    /// </summary>
    protected GroupedOutputs(FlatSharp.FlatBufferDeserializationContext context)
    {
    }

    /// <summary>
    /// Copies another instance by passing each of its two lists to the Clone helper and assigning
    /// the result. A null source throws NullReferenceException when source.findings is read.
    /// </summary>
    public GroupedOutputs(GroupedOutputs source)
    {
        // The findings list is taken from source through its getter, so when source is a lazy
        // reader this read decodes the vector from that reader's buffer before it is cloned.
        findings = FlatSharp.Compiler.Generated.CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4.Clone(source.findings);
        // Same treatment for elapsed_times; the two assignments are independent, so their order
        // has no effect.
        elapsed_times = FlatSharp.Compiler.Generated.CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4.Clone(source.elapsed_times);
    }

    /// <summary>
    /// A serializer which handles this type.
    /// </summary>
    public static FlatSharp.ISerializer<AgentLibFlatbuffersGroupedBatch.GroupedOutputs> Serializer { get; } = FlatSharp.ISerializerExtensions.AsISerializer(new AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer());

    /// <summary>
    /// Explicit implementation of the generic interface member; it returns the same static
    /// Serializer instance, so every path to a serializer for this type shares one object.
    /// </summary>
    FlatSharp.ISerializer<AgentLibFlatbuffersGroupedBatch.GroupedOutputs> FlatSharp.IFlatBufferSerializable<AgentLibFlatbuffersGroupedBatch.GroupedOutputs>.Serializer
    {
        // Forwards to the static property rather than creating a serializer per call.
        get => Serializer;
    }
    
    /// <summary>
    /// The non-generic interface member also returns the static Serializer, so code that holds only
    /// IFlatBufferSerializable gets the same instance.
    /// </summary>
    FlatSharp.ISerializer FlatSharp.IFlatBufferSerializable.Serializer
    {
        // Same forwarding as the generic member above.
        get => Serializer;
    }
    
    /// <summary>
    /// A method called when deserialization takes place on this type.
    /// </summary>
    protected void OnFlatSharpDeserialized(FlatSharp.FlatBufferDeserializationContext context) {}

    /// <summary>
    /// A generated type responsible for serializing instances of type <typeparamref name="of global::AgentLibFlatbuffersGroupedBatch.GroupedOutputs"/>
    /// </summary>
    [FlatSharp.Attributes.FlatSharpGeneratedSerializer(FlatSharp.FlatBufferDeserializationOption.Lazy)]
    private sealed partial class GeneratedSerializer : FlatSharp.Internal.IGeneratedSerializer<AgentLibFlatbuffersGroupedBatch.GroupedOutputs>
    {
        /// <summary>
        /// Calls Write once for the ISpanWriter interface and once for the concrete SpanWriter, and
        /// calls Parse for each listed input buffer type. This names every one of those generic
        /// instantiations in code. Its final statement is a throw, so it has no useful result when
        /// called.
        /// </summary>
        public void __AotHelper()
            {
                // Passes a default writer, a ten-byte span and a null root; these arguments only
                // name the type arguments and are not meaningful data.
                this.Write<FlatSharp.ISpanWriter>(default!, new System.Span<byte>(new byte[10]), null, default, default!);
                // Second Write call with the concrete SpanWriter struct, so that instantiation
                // also appears in code.
                this.Write(new FlatSharp.SpanWriter(), new System.Span<byte>(new byte[10]), null, default, default!);
                {
                    // One argument struct is reused for every Parse call below; its Offset and
                    // DepthLimit stay at their defaults.
                    var arg = new FlatSharp.Internal.GeneratedSerializerParseArguments();
                    // Each Parse call below names a different buffer type: two interfaces, then
                    // four concrete buffers reached by casting default.
                    var result = this.Parse<FlatSharp.IInputBuffer>(buffer: default!, arg);
                    result = this.Parse<FlatSharp.IInputBuffer2>(default!, arg);
                    result = this.Parse((FlatSharp.MemoryInputBuffer)default, arg);
                    result = this.Parse((FlatSharp.ReadOnlyMemoryInputBuffer)default, arg);
                    result = this.Parse((FlatSharp.ArrayInputBuffer)default, arg);
                    result = this.Parse((FlatSharp.ArraySegmentInputBuffer)default, arg);
                    // Discarding result keeps the local in use without any further effect.
                    _ = result;
                }

                // The method always ends in this exception, so nothing may depend on calling it.
                throw new System.InvalidOperationException("__AotHelper is not intended to be invoked");
            }
        /// <summary>
        /// Gets the deserialization option for this serializer.
        /// </summary>
        public FlatSharp.FlatBufferDeserializationOption DeserializationOption => FlatSharp.FlatBufferDeserializationOption.Lazy;


        /// <summary>
        /// Implements IGeneratedSerializer.Write.
        /// </summary>
        public void Write<TSpanWriter>(TSpanWriter writer, System.Span<byte> target, AgentLibFlatbuffersGroupedBatch.GroupedOutputs? root, int offset, FlatSharp.Internal.SerializationContext context)
            where TSpanWriter : FlatSharp.ISpanWriter
            {
    // Forwards to the table writer with root null-forgiven; a null root is passed on unchanged,
    // and offset is where the table's reference is written.
    WriteInlineValueOf_c2d8f517705842ce8ab66d6eb678fa95(writer, target, root!, offset, context);
            }

        /// <summary>
        /// Implements IGeneratedSerializer.GetMaxSize.
        /// </summary>
        public int GetMaxSize(AgentLibFlatbuffersGroupedBatch.GroupedOutputs root)
        {
            // Returns the upper bound from the table helper; root is null-forgiven, and a null
            // root fails when the helper reads its first field.
            return GetMaxSizeOf_c2d8f517705842ce8ab66d6eb678fa95(root!);
        }

        /// <summary>
        /// Implements IGeneratedSerializer.Parse.
        /// </summary>
        public AgentLibFlatbuffersGroupedBatch.GroupedOutputs Parse<TInputBuffer>(TInputBuffer buffer, in FlatSharp.Internal.GeneratedSerializerParseArguments args)
                where TInputBuffer : FlatSharp.IInputBuffer
        {
            // Takes the start offset and the depth limit from the argument struct, so a caller
            // controls where the root reference is read and how deep reading may go.
            return Read_c2d8f517705842ce8ab66d6eb678fa95(buffer, args.Offset, args.DepthLimit);
        }


        #region Helper Methods
            /// <summary>
            /// Starts from a fixed allowance of 30 and adds the bound of each non-null list.
            /// Example: null findings and a two-item elapsed_times list give 30 + (14 + 46 + 46) =
            /// 136.
            /// </summary>
            private static int GetMaxSizeOf_c2d8f517705842ce8ab66d6eb678fa95(AgentLibFlatbuffersGroupedBatch.GroupedOutputs value) 
            {
                // This base allowance covers the table itself whatever its fields hold, so an
                // instance with both lists null still returns 30.
                int result = 30;
                
                // Each property is read once into a local, so a lazy reader is not decoded twice
                // for the null check and the size call.
                var field_findings = value.findings;
                // The cast to object makes this a plain reference check, so a null list adds
                // nothing and an empty list still adds its own vector allowance.
                if ((object)field_findings is not null)
                {
                    // checked makes a total beyond int.MaxValue throw OverflowException rather
                    // than wrap to a negative size.
                    result = checked(result + GetMaxSizeOf_d1f6ed1e53804d00b03399e0703d16c1(field_findings));
                }
                
                // Same pattern for elapsed_times; the two additions are independent, so their
                // order does not change the result.
                var field_elapsed_times = value.elapsed_times;
                if ((object)field_elapsed_times is not null)
                {
                    result = checked(result + GetMaxSizeOf_dd83c2c180a84d26ba7cd0d726063bf3(field_elapsed_times));
                }
                
                return result;
            }
            
            /// <summary>
            /// Reads the unsigned offset stored at offset and adds it to that position to find the
            /// table. Example: offset 0 holding 12 gives a table at 12. Each call creates a fresh
            /// lazy reader.
            /// </summary>
            private static AgentLibFlatbuffersGroupedBatch.GroupedOutputs Read_c2d8f517705842ce8ab66d6eb678fa95<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
            // checked throws OverflowException when offset plus the stored value passes
            // int.MaxValue, rather than producing a negative position.
            return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.tableReader_c75ed6d9447e4410acee92c44be6aee8<TInputBuffer>.GetOrCreate(buffer, checked(offset + buffer.ReadUOffset(offset)), remainingDepth);
            }
        
            /// <summary>
            /// Returns 14 plus each Finding's bound. The three switch branches give the same sum
            /// and differ only in how elements are fetched: array indexing, List indexing, or the
            /// IList indexer. Example: two Findings with null matched_ids give 14 + 90 + 90 = 194.
            /// </summary>
            private static int GetMaxSizeOf_d1f6ed1e53804d00b03399e0703d16c1(System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Finding> value) 
            {
                // An empty list still contributes this allowance, so an empty vector is not
                // counted as zero bytes.
                int result = 14;
                
                // Count is read once before the switch; only the default branch uses it, since the
                // array and List branches read their own lengths.
                var count = value.Count;

                // Type patterns are tried in order, so a Finding[] never reaches the List case,
                // and any other IList falls to the default branch.
                switch (value)
                {
                    case AgentLibFlatbuffersGroupedBatch.Finding[] array:
                        {
                            // The checked block makes any overflow in the running sum throw rather
                            // than wrap.
                            checked
                            {
                                    for (var i = 0; i < array.Length; ++i)
                                    {
                                        // Every element goes through EnsureNonNull before its size
                                        // is added, so a null entry is handled there rather than
                                        // at the matched_ids read in the size helper.
                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(array[i]);
                                        result += GetMaxSizeOf_1cf27d5cf4244ca99634d426ac5744dd(array[i]);
                                    }
                            }
                        }
                        break;
                        
                    // The List branch caches Count in listCount and indexes the list directly,
                    // without going through the interface.
                    case System.Collections.Generic.List<AgentLibFlatbuffersGroupedBatch.Finding> list:
                        {
                            checked
                            {
                                    var listCount = list.Count;
                                    for (var i = 0; i < listCount; ++i)
                                    {
                                        var memberValue = list[i];

                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                        result += GetMaxSizeOf_1cf27d5cf4244ca99634d426ac5744dd(memberValue);
                                    }
                            }
                        }
                        break;
                        
                    // The default branch uses the interface indexer over the count captured before
                    // the switch.
                    default:
                        {
                            checked
                            {
                                for (var i = 0; i < count; ++i)
                                {
                                    var memberValue = value[i];

                                    FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                    result += GetMaxSizeOf_1cf27d5cf4244ca99634d426ac5744dd(memberValue);
                                }
                            }
                        }
                        break;
                }
                
                return result;
            }
            
            /// <summary>
            /// Wraps the vector lazily: the uoffset stored at offset is followed to the vector
            /// start, and 4 is passed as the item size because each element is a four-byte
            /// reference slot. Each call builds a new vector object.
            /// </summary>
            private static System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Finding> Read_d1f6ed1e53804d00b03399e0703d16c1<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
            return new AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.FlatBufferVector_e9a5bf9664e14189a94da7e0f284280b<TInputBuffer>(buffer, checked(offset + buffer.ReadUOffset(offset)), 4, remainingDepth, fieldContext);
            }
        
            /// <summary>
            /// Reserves space for the vector through the context, writes a reference to it at
            /// offset, writes the element count, then fills one four-byte slot per Finding.
            /// Example: three items placed at 100 put the count at 100 and the slots at 104, 108
            /// and 112.
            /// </summary>
            private static void WriteInlineValueOf_d1f6ed1e53804d00b03399e0703d16c1<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Finding> value, int offset, FlatSharp.Internal.SerializationContext context)
                where TSpanWriter : FlatSharp.ISpanWriter
            {
                var itemCount = value.Count;

                // AllocateVector returns where the vector starts in the buffer; the arguments ask
                // for itemCount elements of four bytes each.
                int collectionBytes = context.AllocateVector(4, itemCount, 4);

                // Write our offset to the child vector in place.
                spanWriter.WriteUOffset(span, offset, collectionBytes);
                // The count is written at the vector start, before any element, so it precedes the
                // slots.
                spanWriter.WriteInt(span, itemCount, collectionBytes);
                // Moves past the count so collectionBytes now points at the first element slot;
                // checked makes an overflow throw.
                collectionBytes = checked(collectionBytes + 4);

                // The branches match those in the size helper, so the elements are written in the
                // same order they were sized.
                switch (value)
                {
                    case AgentLibFlatbuffersGroupedBatch.Finding[] array:
                        {
                            checked
                            {
                                    for (var i = 0; i < array.Length; ++i)
                                    {
                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(array[i]);
                                        // The element writer gets the slot's position, so each
                                        // Finding's reference lands in its own slot.
                                        WriteInlineValueOf_1cf27d5cf4244ca99634d426ac5744dd(spanWriter, span, array[i], collectionBytes, context);
                                        // Each slot is four bytes, so the next element's slot
                                        // follows directly after this one.
                                        collectionBytes += 4;
                                    }
                            }
                        }
                        break;
                        
                    case System.Collections.Generic.List<AgentLibFlatbuffersGroupedBatch.Finding> listValue:
                        {
                            checked
                            {
                                    // eCount is read once, so the loop runs over the length the
                                    // list had when the loop began.
                                    var eCount = listValue.Count;
                                    for (var i = 0; i < eCount; ++i)
                                    {
                                        var memberValue = listValue[i];

                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                        WriteInlineValueOf_1cf27d5cf4244ca99634d426ac5744dd(spanWriter, span, memberValue, collectionBytes, context);
                                        collectionBytes += 4;
                                    }
                            }
                        }
                        break;
                        
                    default:
                        {
                            checked
                            {
                                // itemCount is the same value already written as the vector's
                                // count, so the slots written match the count.
                                for (var i = 0; i < itemCount; ++i)
                                {
                                    var memberValue = value[i];

                                    FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                    WriteInlineValueOf_1cf27d5cf4244ca99634d426ac5744dd(spanWriter, span, memberValue, collectionBytes, context);
                                    collectionBytes += 4;
                                }
                            }
                        }
                        break;
                }
            }
        
            /// <summary>
            /// Same shape as the Finding vector bound, using each Timing's fixed 46. Example: three
            /// Timings give 14 + 3 × 46 = 152.
            /// </summary>
            private static int GetMaxSizeOf_dd83c2c180a84d26ba7cd0d726063bf3(System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Timing> value) 
            {
                // An empty Timing list still adds this allowance, as with Findings.
                int result = 14;
                
                // Used only by the default branch; the array and List branches read their own
                // lengths.
                var count = value.Count;

                switch (value)
                {
                    case AgentLibFlatbuffersGroupedBatch.Timing[] array:
                        {
                            checked
                            {
                                    for (var i = 0; i < array.Length; ++i)
                                    {
                                        // Each Timing is checked before sizing, even though its
                                        // own bound does not depend on its contents.
                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(array[i]);
                                        result += GetMaxSizeOf_a3a7c709a4d142e5a6ae03fbd6c4a6a4(array[i]);
                                    }
                            }
                        }
                        break;
                        
                    case System.Collections.Generic.List<AgentLibFlatbuffersGroupedBatch.Timing> list:
                        {
                            checked
                            {
                                    var listCount = list.Count;
                                    for (var i = 0; i < listCount; ++i)
                                    {
                                        var memberValue = list[i];

                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                        result += GetMaxSizeOf_a3a7c709a4d142e5a6ae03fbd6c4a6a4(memberValue);
                                    }
                            }
                        }
                        break;
                        
                    default:
                        {
                            checked
                            {
                                for (var i = 0; i < count; ++i)
                                {
                                    var memberValue = value[i];

                                    FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                    result += GetMaxSizeOf_a3a7c709a4d142e5a6ae03fbd6c4a6a4(memberValue);
                                }
                            }
                        }
                        break;
                }
                
                return result;
            }
            
            /// <summary>
            /// Follows the stored uoffset to the Timing vector and wraps it lazily with four-byte
            /// reference slots; a new vector object is built on every call.
            /// </summary>
            private static System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Timing> Read_dd83c2c180a84d26ba7cd0d726063bf3<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
            return new AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.FlatBufferVector_e53fec0600d1477886fa43f799aed98b<TInputBuffer>(buffer, checked(offset + buffer.ReadUOffset(offset)), 4, remainingDepth, fieldContext);
            }
        
            /// <summary>
            /// Same layout as the Finding vector writer: a reference at offset, the count at the
            /// vector start, then one four-byte slot per Timing filled by the Timing writer.
            /// </summary>
            private static void WriteInlineValueOf_dd83c2c180a84d26ba7cd0d726063bf3<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Timing> value, int offset, FlatSharp.Internal.SerializationContext context)
                where TSpanWriter : FlatSharp.ISpanWriter
            {
                var itemCount = value.Count;

                // Space is reserved for itemCount four-byte slots.
                int collectionBytes = context.AllocateVector(4, itemCount, 4);

                // Write our offset to the child vector in place.
                spanWriter.WriteUOffset(span, offset, collectionBytes);
                // Writes the count before advancing past it to the first slot.
                spanWriter.WriteInt(span, itemCount, collectionBytes);
                collectionBytes = checked(collectionBytes + 4);

                switch (value)
                {
                    case AgentLibFlatbuffersGroupedBatch.Timing[] array:
                        {
                            checked
                            {
                                    for (var i = 0; i < array.Length; ++i)
                                    {
                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(array[i]);
                                        // The Timing writer fills the reference slot at
                                        // collectionBytes.
                                        WriteInlineValueOf_a3a7c709a4d142e5a6ae03fbd6c4a6a4(spanWriter, span, array[i], collectionBytes, context);
                                        // Each loop step moves to the next four-byte slot.
                                        collectionBytes += 4;
                                    }
                            }
                        }
                        break;
                        
                    case System.Collections.Generic.List<AgentLibFlatbuffersGroupedBatch.Timing> listValue:
                        {
                            checked
                            {
                                    var eCount = listValue.Count;
                                    for (var i = 0; i < eCount; ++i)
                                    {
                                        var memberValue = listValue[i];

                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                        WriteInlineValueOf_a3a7c709a4d142e5a6ae03fbd6c4a6a4(spanWriter, span, memberValue, collectionBytes, context);
                                        collectionBytes += 4;
                                    }
                            }
                        }
                        break;
                        
                    default:
                        {
                            checked
                            {
                                for (var i = 0; i < itemCount; ++i)
                                {
                                    var memberValue = value[i];

                                    FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                    WriteInlineValueOf_a3a7c709a4d142e5a6ae03fbd6c4a6a4(spanWriter, span, memberValue, collectionBytes, context);
                                    collectionBytes += 4;
                                }
                            }
                        }
                        break;
                }
            }
        
            /// <summary>
            /// Starts from 90 for a Finding table and adds the matched_ids vector bound only when
            /// that list is non-null. Example: a list of two strings gives 90 + 14 + both string
            /// bounds.
            /// </summary>
            private static int GetMaxSizeOf_1cf27d5cf4244ca99634d426ac5744dd(AgentLibFlatbuffersGroupedBatch.Finding value) 
            {
                int result = 90;
                
                // The list is read once into a local; on a lazy reader a second read would build
                // another vector object.
                var field_matched_ids = value.matched_ids;
                if ((object)field_matched_ids is not null)
                {
                    // checked makes an overflow in this addition throw OverflowException.
                    result = checked(result + GetMaxSizeOf_f59985b7118642319e6e38dc019018b3(field_matched_ids));
                }
                
                return result;
            }
            
            /// <summary>
            /// Follows the uoffset stored at offset to the Finding table and returns a new lazy
            /// reader for it; this is what the Finding vector's ParseItem calls for each slot.
            /// </summary>
            private static AgentLibFlatbuffersGroupedBatch.Finding Read_1cf27d5cf4244ca99634d426ac5744dd<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
            // The uoffset is added to the position it was read from, so a slot holding 20 at 104
            // points to a table at 124.
            return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.tableReader_00e1908495b7481e917e24162f365d08<TInputBuffer>.GetOrCreate(buffer, checked(offset + buffer.ReadUOffset(offset)), remainingDepth);
            }
        
            /// <summary>
            /// A Timing's bound does not depend on its values, so the fixed 46 is returned for
            /// every instance, including one with default fields.
            /// </summary>
            private static int GetMaxSizeOf_a3a7c709a4d142e5a6ae03fbd6c4a6a4(AgentLibFlatbuffersGroupedBatch.Timing value) 
            {
                int result = 46;
                
                return result;
            }
            
            /// <summary>
            /// Follows the slot's uoffset to a Timing table and wraps it in a new lazy reader.
            /// </summary>
            private static AgentLibFlatbuffersGroupedBatch.Timing Read_a3a7c709a4d142e5a6ae03fbd6c4a6a4<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
            return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer>.GetOrCreate(buffer, checked(offset + buffer.ReadUOffset(offset)), remainingDepth);
            }
        
            /// <summary>
            /// Fixed bound for a ulong field, used for the ulong fields of Finding and Timing.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_f9c12aa369b3430e8bcdd898d34682c3(ulong value) 
            {
                int result = 15;
                
                return result;
            }
            
            /// <summary>
            /// Reads the eight-byte value stored at offset; nothing is checked beyond what the
            /// buffer's ReadULong does.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static ulong Read_f9c12aa369b3430e8bcdd898d34682c3<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
                // remainingDepth is not used here because a scalar has no children to read.
                return buffer.ReadULong(offset);
            }
        
            /// <summary>
            /// Writes the ulong in place at offset; no extra space is reserved.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_f9c12aa369b3430e8bcdd898d34682c3<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, ulong value, int offset)
                where TSpanWriter : FlatSharp.ISpanWriter
            {
                spanWriter.WriteULong(span, value, offset);
            }
        
            /// <summary>
            /// Fixed bound for a uint field, used by Finding's group_index and input_index.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_d4127fff7ed84de7a05183ea711a350c(uint value) 
            {
                int result = 7;
                
                return result;
            }
            
            /// <summary>
            /// Reads four bytes at offset as a uint.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static uint Read_d4127fff7ed84de7a05183ea711a350c<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
                return buffer.ReadUInt(offset);
            }
        
            /// <summary>
            /// Writes the uint in place at offset.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_d4127fff7ed84de7a05183ea711a350c<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, uint value, int offset)
                where TSpanWriter : FlatSharp.ISpanWriter
            {
                spanWriter.WriteUInt(span, value, offset);
            }
        
            /// <summary>
            /// Bound for a string vector: 14 plus each string's bound from
            /// SerializationHelpers.GetMaxSize. Example: an empty list gives 14.
            /// </summary>
            private static int GetMaxSizeOf_f59985b7118642319e6e38dc019018b3(System.Collections.Generic.IList<string> value) 
            {
                // The allowance is added even when the list is empty.
                int result = 14;
                
                var count = value.Count;

                switch (value)
                {
                    // string[] is tried first, then List<string>, then any other IList<string>;
                    // the sum is the same in every branch.
                    case string[] array:
                        {
                            checked
                            {
                                    for (var i = 0; i < array.Length; ++i)
                                    {
                                        // Strings are checked with EnsureNonNull before sizing, as
                                        // the Finding and Timing elements are.
                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(array[i]);
                                        result += GetMaxSizeOf_bd63f3de0c2b42679c039db181669fc8(array[i]);
                                    }
                            }
                        }
                        break;
                        
                    case System.Collections.Generic.List<string> list:
                        {
                            checked
                            {
                                    var listCount = list.Count;
                                    for (var i = 0; i < listCount; ++i)
                                    {
                                        var memberValue = list[i];

                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                        result += GetMaxSizeOf_bd63f3de0c2b42679c039db181669fc8(memberValue);
                                    }
                            }
                        }
                        break;
                        
                    default:
                        {
                            checked
                            {
                                for (var i = 0; i < count; ++i)
                                {
                                    var memberValue = value[i];

                                    FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                    result += GetMaxSizeOf_bd63f3de0c2b42679c039db181669fc8(memberValue);
                                }
                            }
                        }
                        break;
                }
                
                return result;
            }
            
            /// <summary>
            /// Follows the stored uoffset to the string vector and wraps it lazily with four-byte
            /// reference slots, passing the matched_ids field context through to the vector.
            /// </summary>
            private static System.Collections.Generic.IList<string> Read_f59985b7118642319e6e38dc019018b3<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
            return new AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.FlatBufferVector_de9466876bb742c2910b0e2e236c3bdc<TInputBuffer>(buffer, checked(offset + buffer.ReadUOffset(offset)), 4, remainingDepth, fieldContext);
            }
        
            /// <summary>
            /// Lays out the string vector as a reference at offset, the count, then one four-byte
            /// slot per string; the string writer takes the context because each string's bytes are
            /// placed separately from its slot.
            /// </summary>
            private static void WriteInlineValueOf_f59985b7118642319e6e38dc019018b3<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, System.Collections.Generic.IList<string> value, int offset, FlatSharp.Internal.SerializationContext context, FlatSharp.Internal.TableFieldContext fieldContext)
                where TSpanWriter : FlatSharp.ISpanWriter
            {
                var itemCount = value.Count;

                // Reserves itemCount four-byte slots for the string references.
                int collectionBytes = context.AllocateVector(4, itemCount, 4);

                // Write our offset to the child vector in place.
                spanWriter.WriteUOffset(span, offset, collectionBytes);
                // The count is written before collectionBytes is advanced to the first slot.
                spanWriter.WriteInt(span, itemCount, collectionBytes);
                collectionBytes = checked(collectionBytes + 4);

                switch (value)
                {
                    case string[] array:
                        {
                            checked
                            {
                                    for (var i = 0; i < array.Length; ++i)
                                    {
                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(array[i]);
                                        // The string is written through the context and its
                                        // reference goes in the slot at collectionBytes.
                                        WriteInlineValueOf_bd63f3de0c2b42679c039db181669fc8(spanWriter, span, array[i], collectionBytes, context, fieldContext);
                                        // Advances to the next four-byte slot after each string.
                                        collectionBytes += 4;
                                    }
                            }
                        }
                        break;
                        
                    case System.Collections.Generic.List<string> listValue:
                        {
                            checked
                            {
                                    var eCount = listValue.Count;
                                    for (var i = 0; i < eCount; ++i)
                                    {
                                        var memberValue = listValue[i];

                                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                        WriteInlineValueOf_bd63f3de0c2b42679c039db181669fc8(spanWriter, span, memberValue, collectionBytes, context, fieldContext);
                                        collectionBytes += 4;
                                    }
                            }
                        }
                        break;
                        
                    default:
                        {
                            checked
                            {
                                for (var i = 0; i < itemCount; ++i)
                                {
                                    var memberValue = value[i];

                                    FlatSharp.Internal.SerializationHelpers.EnsureNonNull(memberValue);
                                    WriteInlineValueOf_bd63f3de0c2b42679c039db181669fc8(spanWriter, span, memberValue, collectionBytes, context, fieldContext);
                                    collectionBytes += 4;
                                }
                            }
                        }
                        break;
                }
            }
        
            /// <summary>
            /// Fixed bound for a double field, used by Finding's score.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_a5e50bbabeb74e40b928f2faea52643a(double value) 
            {
                int result = 15;
                
                return result;
            }
            
            /// <summary>
            /// Reads eight bytes at offset as a double.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static double Read_a5e50bbabeb74e40b928f2faea52643a<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
                return buffer.ReadDouble(offset);
            }
        
            /// <summary>
            /// Writes the double in place at offset.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_a5e50bbabeb74e40b928f2faea52643a<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, double value, int offset)
                where TSpanWriter : FlatSharp.ISpanWriter
            {
                spanWriter.WriteDouble(span, value, offset);
            }
        
            /// <summary>
            /// Fixed bound for a long field, used by Timing's nanoseconds.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_95b52835b53e4e5384f2ab4656139dbf(long value) 
            {
                int result = 15;
                
                return result;
            }
            
            /// <summary>
            /// Reads eight bytes at offset as a long.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static long Read_95b52835b53e4e5384f2ab4656139dbf<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
                return buffer.ReadLong(offset);
            }
        
            /// <summary>
            /// Writes the long in place at offset.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_95b52835b53e4e5384f2ab4656139dbf<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, long value, int offset)
                where TSpanWriter : FlatSharp.ISpanWriter
            {
                spanWriter.WriteLong(span, value, offset);
            }
        
            /// <summary>
            /// The string bound is delegated to SerializationHelpers, which sizes it from the
            /// string's content.
            /// </summary>
            private static int GetMaxSizeOf_bd63f3de0c2b42679c039db181669fc8(string value) 
            {
                return FlatSharp.Internal.SerializationHelpers.GetMaxSize(value);
            }
            
            /// <summary>
            /// Reads the string at offset through the buffer; each call decodes it again, since the
            /// string vector does not keep results here.
            /// </summary>
            private static string Read_bd63f3de0c2b42679c039db181669fc8<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth)
                where TInputBuffer : FlatSharp.IInputBuffer
            {
                return buffer.ReadString(offset);
            }
        
            /// <summary>
            /// The string is written through WriteString with the serialization context, which
            /// places the string's bytes and writes its reference at offset.
            /// </summary>
            private static void WriteInlineValueOf_bd63f3de0c2b42679c039db181669fc8<TSpanWriter>(TSpanWriter spanWriter, System.Span<byte> span, string value, int offset, FlatSharp.Internal.SerializationContext context, FlatSharp.Internal.TableFieldContext fieldContext)
                where TSpanWriter : FlatSharp.ISpanWriter
            {
                spanWriter.WriteString(span, value, offset, context);
            }
        #endregion
        
        #region IGeneratedSerializer<AgentLibFlatbuffersGroupedBatch.GroupedOutputs> implementation.
        /// <summary>
        /// Implements IGeneratedSerializer.Parse.
        /// Allows explicit implementation so that the type-specific one is the default when binding to intellisense.
        /// </summary>
        AgentLibFlatbuffersGroupedBatch.GroupedOutputs FlatSharp.Internal.IGeneratedSerializer<AgentLibFlatbuffersGroupedBatch.GroupedOutputs>.Parse<TInputBuffer>(TInputBuffer buffer, in FlatSharp.Internal.GeneratedSerializerParseArguments arguments)
        {
            // The explicit interface member forwards to the public Parse, so both entry points
            // read the same offset and depth from arguments.
            return this.Parse<TInputBuffer>(buffer, in arguments);
        }
            /// <summary>
            /// Lazy view of a GroupedOutputs table. It stores the buffer, the table position and
            /// its four-byte vtable. Each getter decodes its field from the buffer on every read,
            /// and every setter throws NotMutableException, so the buffer must stay unchanged while
            /// the reader is in use.
            /// </summary>
            private sealed class tableReader_c75ed6d9447e4410acee92c44be6aee8<TInputBuffer> : AgentLibFlatbuffersGroupedBatch.GroupedOutputs, FlatSharp.IFlatBufferDeserializedObject
        where TInputBuffer : FlatSharp.IInputBuffer
    {
        /// <summary>
        /// The buffer holds every field value; nothing is copied out when the reader is built.
        /// </summary>
        private TInputBuffer __buffer;
        /// <summary>
        /// The table's start position; field positions are found by adding the vtable offsets to
        /// it.
        /// </summary>
        private int __offset;
        /// <summary>
        /// Passed to every field read so nested reads can use the same depth limit.
        /// </summary>
        private short __remainingDepth;
        /// <summary>
        /// Filled by VTable4.Create in the constructor and used by both ReadIndex helpers to find
        /// the fields.
        /// </summary>
        private FlatSharp.Internal.VTable4 __vtable;

        /// <summary>
        /// Always constructs a new reader; nothing is cached, so two calls for the same offset
        /// return different objects.
        /// </summary>
        public static tableReader_c75ed6d9447e4410acee92c44be6aee8<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
        {
            return new tableReader_c75ed6d9447e4410acee92c44be6aee8<TInputBuffer>(buffer, offset, remainingDepth);
        }

        /// <summary>
        /// One context shared by every reader of this type; it is passed to the base constructor
        /// and returned as the deserialization context.
        /// </summary>
        private static readonly FlatSharp.FlatBufferDeserializationContext __CtorContext
            = new FlatSharp.FlatBufferDeserializationContext(FlatSharp.FlatBufferDeserializationOption.Lazy);

        /// <summary>
        /// Chains to the protected base constructor, which assigns no fields, so the overridden
        /// setters that throw are never called during construction.
        /// </summary>
        private tableReader_c75ed6d9447e4410acee92c44be6aee8(TInputBuffer buffer, int offset, short remainingDepth)
            : base (__CtorContext)
        {
            this.__buffer = buffer;
            this.__remainingDepth = remainingDepth;
            // Reads the vtable for the table at offset out of the buffer; if the table is not
            // valid, construction fails here.
            FlatSharp.Internal.VTable4.Create<TInputBuffer>(buffer, offset, out this.__vtable);
            this.__offset = offset;
            // Called after the buffer, depth, vtable and offset are stored, so the hook sees a
            // complete reader.
            OnFlatSharpDeserialized(__CtorContext);
        }

        System.Type global::FlatSharp.IFlatBufferDeserializedObject.TableOrStructType
        {
            get
            {
                // Reports the public table type rather than the reader's own class.
                return typeof(AgentLibFlatbuffersGroupedBatch.GroupedOutputs);
            }
        }

        global::FlatSharp.FlatBufferDeserializationContext global::FlatSharp.IFlatBufferDeserializedObject.DeserializationContext 
        {
            get
            {
                // Returns the shared static context, the same one passed to the base constructor.
                return __CtorContext;
            }                
        }

        global::FlatSharp.IInputBuffer global::FlatSharp.IFlatBufferDeserializedObject.InputBuffer 
        {
            get
            {
                // Exposes the buffer this reader reads from.
                return this.__buffer;
            }                
        }

        /// <summary>
        /// Reports true for this reader type.
        /// </summary>
        bool global::FlatSharp.IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

/// <summary>
/// Returns the findings vector, or null when vtable slot 0 holds offset 0, meaning the field was
/// not written. Example: a table at 40 with slot 0 holding 8 reads the vector reference at 48.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Finding> ReadIndex0Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable4 vtable, short remainingDepth)
{
    // OffsetOf gives the field's position relative to the table start, or 0 when the field is
    // absent.
    int offsetOffset = vtable.OffsetOf(buffer, 0);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        // An absent list reads back as null, matching the null that the size pass skips when
        // writing.
        case 0: return null!;
    }

    // checked throws OverflowException if the field position passes int.MaxValue.
    var fieldOffset = checked(offset + offsetOffset);
    // The findings field context from tableMetadata_efe08b3d2b02459aadd348e4ab963b0b goes with the
    // vector.
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_d1f6ed1e53804d00b03399e0703d16c1<TInputBuffer>(buffer, fieldOffset, remainingDepth, AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.tableMetadata_efe08b3d2b02459aadd348e4ab963b0b.findings);
}

        /// <summary>
        /// Each get decodes again through ReadIndex0Value, so two reads return two distinct vector
        /// objects over the same bytes.
        /// </summary>
        public override System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Finding> findings { 
            get {
                return ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               // The reader cannot be changed; a copy made with the copy constructor can be
               // assigned to.
               throw new FlatSharp.NotMutableException();
            }
         }

/// <summary>
/// Same lookup for elapsed_times through vtable slot 1, returning null when that slot holds 0.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Timing> ReadIndex1Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable4 vtable, short remainingDepth)
{
    // Slot 1 matches FlatBufferItem(1) on the base property.
    int offsetOffset = vtable.OffsetOf(buffer, 1);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        case 0: return null!;
    }

    var fieldOffset = checked(offset + offsetOffset);
    // Passes the elapsed_times field context so the Timing vector carries it.
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_dd83c2c180a84d26ba7cd0d726063bf3<TInputBuffer>(buffer, fieldOffset, remainingDepth, AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.tableMetadata_efe08b3d2b02459aadd348e4ab963b0b.elapsed_times);
}

        /// <summary>
        /// Decoded again on every get, giving a new vector object each time.
        /// </summary>
        public override System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Timing> elapsed_times { 
            get {
                return ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               // Assigning elapsed_times on a parsed object throws rather than changing the
               // buffer.
               throw new FlatSharp.NotMutableException();
            }
         }
    }

        /// <summary>
        /// Holds one field context per GroupedOutputs list; the reader passes these to the vector
        /// read helpers.
        /// </summary>
        private static class tableMetadata_efe08b3d2b02459aadd348e4ab963b0b
        {
            public readonly static FlatSharp.Internal.TableFieldContext findings = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.GroupedOutputs.findings", false, false);
        
            public readonly static FlatSharp.Internal.TableFieldContext elapsed_times = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.GroupedOutputs.elapsed_times", false, false);
        }
            
        /// <summary>
        /// Lazy Finding vector: the base class handles count and indexing, and ParseItem turns each
        /// four-byte slot into a Finding reader.
        /// </summary>
        public sealed class FlatBufferVector_e9a5bf9664e14189a94da7e0f284280b<TInputBuffer> : FlatSharp.Internal.FlatBufferVector<AgentLibFlatbuffersGroupedBatch.Finding, TInputBuffer>
            where TInputBuffer : FlatSharp.IInputBuffer
        {
            public FlatBufferVector_e9a5bf9664e14189a94da7e0f284280b(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                : base(memory, offset, itemSize, remainingDepth, fieldContext)
            {
            }

            /// <summary>
            /// Called by the base class with a slot's offset; the Finding is built by following
            /// that slot's reference.
            /// </summary>
            protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out AgentLibFlatbuffersGroupedBatch.Finding item)
            {
                // The null-forgiving operator only silences a warning; the read helper always
                // returns a reader.
                item = AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_1cf27d5cf4244ca99634d426ac5744dd(memory, offset, remainingDepth)!;
            }

            protected override void WriteThrough(AgentLibFlatbuffersGroupedBatch.Finding item, System.Span<byte> data)
            {
                // Finding elements are references to tables, so replacing one in place is refused
                // with NotSupportedException.
                throw new System.NotSupportedException("write through is not available for this type");
            }
        }

        /// <summary>
        /// Lazy Timing vector with the same structure as the Finding vector.
        /// </summary>
        public sealed class FlatBufferVector_e53fec0600d1477886fa43f799aed98b<TInputBuffer> : FlatSharp.Internal.FlatBufferVector<AgentLibFlatbuffersGroupedBatch.Timing, TInputBuffer>
            where TInputBuffer : FlatSharp.IInputBuffer
        {
            public FlatBufferVector_e53fec0600d1477886fa43f799aed98b(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                : base(memory, offset, itemSize, remainingDepth, fieldContext)
            {
            }

            /// <summary>
            /// Turns a slot into a Timing reader through the Timing read helper.
            /// </summary>
            protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out AgentLibFlatbuffersGroupedBatch.Timing item)
            {
                item = AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_a3a7c709a4d142e5a6ae03fbd6c4a6a4(memory, offset, remainingDepth)!;
            }

            protected override void WriteThrough(AgentLibFlatbuffersGroupedBatch.Timing item, System.Span<byte> data)
            {
                // Replacing a Timing in place is refused, as for Findings.
                throw new System.NotSupportedException("write through is not available for this type");
            }
        }
            /// <summary>
            /// Lazy view of a Finding table. It uses an eight-byte vtable for its six fields at
            /// slots 0 to 5. Scalar getters return the type default when a slot is absent, and the
            /// list getter returns null.
            /// </summary>
            private sealed class tableReader_00e1908495b7481e917e24162f365d08<TInputBuffer> : AgentLibFlatbuffersGroupedBatch.Finding, FlatSharp.IFlatBufferDeserializedObject
        where TInputBuffer : FlatSharp.IInputBuffer
    {
        private TInputBuffer __buffer;
        private int __offset;
        private short __remainingDepth;
        /// <summary>
        /// VTable8 covers slots 0 through 5; slot numbers in the ReadIndex helpers must stay within
        /// that range.
        /// </summary>
        private FlatSharp.Internal.VTable8 __vtable;

        /// <summary>
        /// Always a new reader; each vector element read makes its own.
        /// </summary>
        public static tableReader_00e1908495b7481e917e24162f365d08<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
        {
            return new tableReader_00e1908495b7481e917e24162f365d08<TInputBuffer>(buffer, offset, remainingDepth);
        }

        private static readonly FlatSharp.FlatBufferDeserializationContext __CtorContext
            = new FlatSharp.FlatBufferDeserializationContext(FlatSharp.FlatBufferDeserializationOption.Lazy);

        private tableReader_00e1908495b7481e917e24162f365d08(TInputBuffer buffer, int offset, short remainingDepth)
            : base (__CtorContext)
        {
            this.__buffer = buffer;
            this.__remainingDepth = remainingDepth;
            // The vtable is read before __offset is stored; both come from the constructor
            // arguments, so the order has no effect on the result.
            FlatSharp.Internal.VTable8.Create<TInputBuffer>(buffer, offset, out this.__vtable);
            this.__offset = offset;
            // Runs once all four fields are set.
            OnFlatSharpDeserialized(__CtorContext);
        }

        System.Type global::FlatSharp.IFlatBufferDeserializedObject.TableOrStructType
        {
            get
            {
                return typeof(AgentLibFlatbuffersGroupedBatch.Finding);
            }
        }

        global::FlatSharp.FlatBufferDeserializationContext global::FlatSharp.IFlatBufferDeserializedObject.DeserializationContext 
        {
            get
            {
                return __CtorContext;
            }                
        }

        global::FlatSharp.IInputBuffer global::FlatSharp.IFlatBufferDeserializedObject.InputBuffer 
        {
            get
            {
                return this.__buffer;
            }                
        }

        /// <summary>
        /// Reports true for this reader type.
        /// </summary>
        bool global::FlatSharp.IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

/// <summary>
/// Reads input_type from slot 0 as a ulong, or returns 0 when the slot is absent.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static ulong ReadIndex0Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
{
    int offsetOffset = vtable.OffsetOf(buffer, 0);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        // An absent scalar reads as default, so a missing field and a stored zero give the same
        // value.
        case 0: return default!;
    }

    var fieldOffset = checked(offset + offsetOffset);
    // The field position is the table start plus the slot offset, read as eight bytes.
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_f9c12aa369b3430e8bcdd898d34682c3<TInputBuffer>(buffer, fieldOffset, remainingDepth);
}

        /// <summary>
        /// Re-read from the buffer on each access; no value is cached.
        /// </summary>
        public override ulong input_type { 
            get {
                return ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               throw new FlatSharp.NotMutableException();
            }
         }

/// <summary>
/// Reads rule_id from slot 1 as a ulong, with 0 for an absent slot.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static ulong ReadIndex1Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
{
    int offsetOffset = vtable.OffsetOf(buffer, 1);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        case 0: return default!;
    }

    // checked throws OverflowException instead of producing a wrapped position.
    var fieldOffset = checked(offset + offsetOffset);
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_f9c12aa369b3430e8bcdd898d34682c3<TInputBuffer>(buffer, fieldOffset, remainingDepth);
}

        public override ulong rule_id { 
            get {
                return ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               throw new FlatSharp.NotMutableException();
            }
         }

/// <summary>
/// Reads group_index from slot 2 as a uint, or 0 when absent.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static uint ReadIndex2Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
{
    int offsetOffset = vtable.OffsetOf(buffer, 2);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        case 0: return default!;
    }

    var fieldOffset = checked(offset + offsetOffset);
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_d4127fff7ed84de7a05183ea711a350c<TInputBuffer>(buffer, fieldOffset, remainingDepth);
}

        public override uint group_index { 
            get {
                return ReadIndex2Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               throw new FlatSharp.NotMutableException();
            }
         }

/// <summary>
/// Reads input_index from slot 3 as a uint, or 0 when absent.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static uint ReadIndex3Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
{
    int offsetOffset = vtable.OffsetOf(buffer, 3);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        case 0: return default!;
    }

    var fieldOffset = checked(offset + offsetOffset);
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_d4127fff7ed84de7a05183ea711a350c<TInputBuffer>(buffer, fieldOffset, remainingDepth);
}

        public override uint input_index { 
            get {
                return ReadIndex3Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               throw new FlatSharp.NotMutableException();
            }
         }

/// <summary>
/// Returns the matched_ids string vector from slot 4, or null when the slot holds 0.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static System.Collections.Generic.IList<string> ReadIndex4Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
{
    int offsetOffset = vtable.OffsetOf(buffer, 4);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        case 0: return null!;
    }

    var fieldOffset = checked(offset + offsetOffset);
    // Passes the matched_ids context from tableMetadata_5608bc66bedf423493d729eebc655325 to the
    // string vector.
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_f59985b7118642319e6e38dc019018b3<TInputBuffer>(buffer, fieldOffset, remainingDepth, AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.tableMetadata_5608bc66bedf423493d729eebc655325.matched_ids);
}

        /// <summary>
        /// Each get builds a new string vector over the same bytes.
        /// </summary>
        public override System.Collections.Generic.IList<string> matched_ids { 
            get {
                return ReadIndex4Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               throw new FlatSharp.NotMutableException();
            }
         }

/// <summary>
/// Reads score from slot 5 as a double, or 0.0 when absent.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static double ReadIndex5Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
{
    int offsetOffset = vtable.OffsetOf(buffer, 5);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        case 0: return default!;
    }

    var fieldOffset = checked(offset + offsetOffset);
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_a5e50bbabeb74e40b928f2faea52643a<TInputBuffer>(buffer, fieldOffset, remainingDepth);
}

        /// <summary>
        /// Decoded on every read; the setter below throws instead of storing.
        /// </summary>
        public override double score { 
            get {
                return ReadIndex5Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               throw new FlatSharp.NotMutableException();
            }
         }
    }

        /// <summary>
        /// Field contexts for Finding's six fields, assigned in a static constructor; only
        /// matched_ids is used in the readers above.
        /// </summary>
        private static class tableMetadata_5608bc66bedf423493d729eebc655325
        {
            public readonly static FlatSharp.Internal.TableFieldContext input_type;
        
            public readonly static FlatSharp.Internal.TableFieldContext rule_id;
        
            public readonly static FlatSharp.Internal.TableFieldContext group_index;
        
            public readonly static FlatSharp.Internal.TableFieldContext input_index;
        
            public readonly static FlatSharp.Internal.TableFieldContext matched_ids;
        
            public readonly static FlatSharp.Internal.TableFieldContext score;
            /// <summary>
            /// Every field is set here before the class is first used; the assignment order differs
            /// from the declaration order, which has no effect since each value is independent.
            /// </summary>
            static tableMetadata_5608bc66bedf423493d729eebc655325()
            {
                input_type = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.input_type", false, false);
                
                group_index = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.group_index", false, false);
                
                rule_id = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.rule_id", false, false);
                
                input_index = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.input_index", false, false);
                
                matched_ids = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.matched_ids", false, false);
                
                score = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Finding.score", false, false);
                
            }
        }
            /// <summary>
            /// Lazy view of a Timing table with two fields: rule_id at slot 0 and nanoseconds at
            /// slot 1. Both return 0 when absent, and setters throw NotMutableException.
            /// </summary>
            private sealed class tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer> : AgentLibFlatbuffersGroupedBatch.Timing, FlatSharp.IFlatBufferDeserializedObject
        where TInputBuffer : FlatSharp.IInputBuffer
    {
        private TInputBuffer __buffer;
        private int __offset;
        private short __remainingDepth;
        /// <summary>
        /// A four-byte vtable is enough for Timing's two slots.
        /// </summary>
        private FlatSharp.Internal.VTable4 __vtable;

        public static tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
        {
            // Each call creates a new reader; Timing vector reads do not share instances.
            return new tableReader_c1e2259779a24444a1ca947dbcdc7fb1<TInputBuffer>(buffer, offset, remainingDepth);
        }

        private static readonly FlatSharp.FlatBufferDeserializationContext __CtorContext
            = new FlatSharp.FlatBufferDeserializationContext(FlatSharp.FlatBufferDeserializationOption.Lazy);

        private tableReader_c1e2259779a24444a1ca947dbcdc7fb1(TInputBuffer buffer, int offset, short remainingDepth)
            : base (__CtorContext)
        {
            this.__buffer = buffer;
            this.__remainingDepth = remainingDepth;
            // The vtable is read from the buffer at the table position before the offset is
            // stored.
            FlatSharp.Internal.VTable4.Create<TInputBuffer>(buffer, offset, out this.__vtable);
            this.__offset = offset;
            // Called last, after all reader fields hold their values.
            OnFlatSharpDeserialized(__CtorContext);
        }

        System.Type global::FlatSharp.IFlatBufferDeserializedObject.TableOrStructType
        {
            get
            {
                return typeof(AgentLibFlatbuffersGroupedBatch.Timing);
            }
        }

        global::FlatSharp.FlatBufferDeserializationContext global::FlatSharp.IFlatBufferDeserializedObject.DeserializationContext 
        {
            get
            {
                return __CtorContext;
            }                
        }

        global::FlatSharp.IInputBuffer global::FlatSharp.IFlatBufferDeserializedObject.InputBuffer 
        {
            get
            {
                return this.__buffer;
            }                
        }

        /// <summary>
        /// Reports true for this reader type.
        /// </summary>
        bool global::FlatSharp.IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

/// <summary>
/// Reads rule_id from slot 0 as a ulong, with 0 for an absent slot.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static ulong ReadIndex0Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable4 vtable, short remainingDepth)
{
    int offsetOffset = vtable.OffsetOf(buffer, 0);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        case 0: return default!;
    }

    var fieldOffset = checked(offset + offsetOffset);
    // Uses the same ulong read helper as Finding's ulong fields.
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_f9c12aa369b3430e8bcdd898d34682c3<TInputBuffer>(buffer, fieldOffset, remainingDepth);
}

        public override ulong rule_id { 
            get {
                return ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               throw new FlatSharp.NotMutableException();
            }
         }

/// <summary>
/// Reads nanoseconds from slot 1 as a long, with 0 for an absent slot, so an absent value and a
/// stored zero look the same.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
private static long ReadIndex1Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable4 vtable, short remainingDepth)
{
    int offsetOffset = vtable.OffsetOf(buffer, 1);
    switch (offsetOffset is 0 ? 0 : 1)
    {
        case 0: return default!;
    }

    var fieldOffset = checked(offset + offsetOffset);
    return AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_95b52835b53e4e5384f2ab4656139dbf<TInputBuffer>(buffer, fieldOffset, remainingDepth);
}

        /// <summary>
        /// Decoded on each get from the buffer.
        /// </summary>
        public override long nanoseconds { 
            get {
                return ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
            } 

            set 
            {
               throw new FlatSharp.NotMutableException();
            }
         }
    }

        /// <summary>
        /// Holds field contexts for Timing's two fields.
        /// </summary>
        private static class tableMetadata_58b4d2544457468da166537f37abb558
        {
            public readonly static FlatSharp.Internal.TableFieldContext rule_id = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Timing.rule_id", false, false);
        
            public readonly static FlatSharp.Internal.TableFieldContext nanoseconds = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersGroupedBatch.Timing.nanoseconds", false, false);
        }
            
        /// <summary>
        /// Lazy string vector for matched_ids; each slot holds a reference that ParseItem follows
        /// to read the string.
        /// </summary>
        public sealed class FlatBufferVector_de9466876bb742c2910b0e2e236c3bdc<TInputBuffer> : FlatSharp.Internal.FlatBufferVector<string, TInputBuffer>
            where TInputBuffer : FlatSharp.IInputBuffer
        {
            public FlatBufferVector_de9466876bb742c2910b0e2e236c3bdc(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext)
                : base(memory, offset, itemSize, remainingDepth, fieldContext)
            {
            }

            /// <summary>
            /// Called with a slot offset; it decodes the string that the slot points to.
            /// </summary>
            protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out string item)
            {
                item = AgentLibFlatbuffersGroupedBatch.GroupedOutputs.GeneratedSerializer.Read_bd63f3de0c2b42679c039db181669fc8(memory, offset, remainingDepth)!;
            }

            protected override void WriteThrough(string item, System.Span<byte> data)
            {
                // Strings cannot be replaced in place in the buffer, so this throws
                // NotSupportedException.
                throw new System.NotSupportedException("write through is not available for this type");
            }
        }
        #endregion
    }
}
}
