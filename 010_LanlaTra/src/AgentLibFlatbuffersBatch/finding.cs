/*
 * Holds a FlatBuffers table of a string list, two ulongs, a uint and a double, with the serializer
 * that writes it to bytes and reads it back. Serializer wraps GeneratedSerializer, whose
 * GetMaxSize bounds the bytes a Finding can need and whose Write stores the string list as a
 * counted vector of 4-byte offset slots. Parse is lazy: it returns a tableReader subclass that
 * keeps the buffer, the table offset and a vtable, and decodes a field from the buffer each time
 * its getter runs. Setters on that subclass throw NotMutableException, and a field absent from the
 * vtable reads back as null for the list and zero for the numbers.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Runtime.CompilerServices;
using global::FlatSharp;
using global::FlatSharp.Attributes;
using global::FlatSharp.Internal;

#nullable enable
#pragma warning disable CS1591

namespace AgentLibFlatbuffersBatch
{
    [FlatBufferTable]
    public partial class Finding : IFlatBufferSerializable<Finding>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Finding"/> class.
        /// </summary>
        public Finding()
        {
            // A new Finding has a null matched_ids and all numbers at zero; GetMaxSize copes with
            // the null list by adding nothing for it.
            matched_ids = default;
            rule_id = default;
            input_type = default;
            input_index = default;
            score = default;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="Finding"/> class.
        /// Initializes with data copied from <paramref name="source"/>
        /// </summary>
        /// <param name="source">The source.</param>
        public Finding(AgentLibFlatbuffersBatch.Finding source)
        {
            // The source is read through its virtual getters, so copying a lazily parsed Finding
            // decodes each field from its buffer here; a null source throws NullReferenceException
            // on this first access.
            this.matched_ids = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.matched_ids); 
            this.rule_id = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.rule_id); 
            this.input_type = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.input_type); 
            this.input_index = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.input_index); 
            this.score = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.score); 
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Finding"/> class from an Memory.
        /// </summary>
        /// <param name="context">The context.</param>
        protected Finding(FlatSharp.FlatBufferDeserializationContext context)
        {
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <param name="context">The context.</param>
        protected void OnFlatSharpDeserialized(FlatSharp.FlatBufferDeserializationContext? context)
        {
        }
        /// <summary>
        /// Gets or sets the matched_ids.
        /// </summary>
        [global::FlatSharp.Attributes.FlatBufferItem(0)]
        public virtual global::System.Collections.Generic.IList<string> matched_ids { get; set; }
        
        /// <summary>
        /// Gets or sets the rule_id.
        /// </summary>
        [global::FlatSharp.Attributes.FlatBufferItem(1)]
        public virtual ulong rule_id { get; set; }
        
        /// <summary>
        /// Gets or sets the input_type.
        /// </summary>
        [global::FlatSharp.Attributes.FlatBufferItem(2)]
        public virtual ulong input_type { get; set; }
        
        /// <summary>
        /// Gets or sets the input_index.
        /// </summary>
        [global::FlatSharp.Attributes.FlatBufferItem(3)]
        public virtual uint input_index { get; set; }
        
        /// <summary>
        /// Gets or sets the score.
        /// </summary>
        [global::FlatSharp.Attributes.FlatBufferItem(4)]
        public virtual double score { get; set; }
        
    
        
        /// <summary><inheritdoc cref="IFlatBufferSerializable.Serializer"/></summary>
        global::FlatSharp.ISerializer IFlatBufferSerializable.Serializer => Serializer;
        
        /// <summary><inheritdoc cref="IFlatBufferSerializable{TSelf}.Serializer"/></summary>
        global::FlatSharp.ISerializer<AgentLibFlatbuffersBatch.Finding> IFlatBufferSerializable<AgentLibFlatbuffersBatch.Finding>.Serializer => Serializer;

        /// <summary><inheritdoc cref="IFlatBufferSerializable{TSelf}.Serializer"/></summary>
        public static ISerializer<AgentLibFlatbuffersBatch.Finding> Serializer { get; } = new AgentLibFlatbuffersBatch.Finding.GeneratedSerializer().AsISerializer();

        [global::FlatSharp.Attributes.FlatSharpGeneratedSerializer(global::FlatSharp.FlatBufferDeserializationOption.Lazy)]
        private sealed partial class GeneratedSerializer : global::FlatSharp.Internal.IGeneratedSerializer<AgentLibFlatbuffersBatch.Finding>
        {
            #pragma warning disable 0219
            /// <summary>
            /// Calls Write with each writer type and Parse with each input buffer type, so those
            /// generic forms are referenced in code; the method is not meant to run and ends by
            /// throwing InvalidOperationException.
            /// </summary>
            public void __AotHelper()
            {
                this.Write<FlatSharp.ISpanWriter>(null!, new byte[10], null!, 0, null!);
                this.Write<FlatSharp.SpanWriter>(default(FlatSharp.SpanWriter), new byte[10], null!, 0, null!);
                this.Parse<FlatSharp.IInputBuffer>(default(FlatSharp.IInputBuffer)!, default);
                this.Parse<FlatSharp.IInputBuffer2>(default(FlatSharp.IInputBuffer2)!, default);
                this.Parse<FlatSharp.MemoryInputBuffer>(default(FlatSharp.MemoryInputBuffer)!, default);
                this.Parse<FlatSharp.ReadOnlyMemoryInputBuffer>(default(FlatSharp.ReadOnlyMemoryInputBuffer)!, default);
                this.Parse<FlatSharp.ArrayInputBuffer>(default(FlatSharp.ArrayInputBuffer)!, default);
                this.Parse<FlatSharp.ArraySegmentInputBuffer>(default(FlatSharp.ArraySegmentInputBuffer)!, default);
                throw new InvalidOperationException("__AotHelper is not intended to be invoked");
            }
            #pragma warning restore 0219

            /// <summary>
            /// Initializes a new instance of the <see cref="GeneratedSerializer"/> class.
            /// </summary>
            public GeneratedSerializer()
            {

            }
            /// <summary><inheritdoc cref="FlatSharp.Internal.IGeneratedSerializer{{TRoot}}.DeserializationOption"/></summary>
            public global::FlatSharp.FlatBufferDeserializationOption DeserializationOption => global::FlatSharp.FlatBufferDeserializationOption.Lazy;

            /// <summary>
            /// The interface form of Parse forwards to the public Parse below, passing the same
            /// buffer and arguments.
            /// </summary>
            global::AgentLibFlatbuffersBatch.Finding global::FlatSharp.Internal.IGeneratedSerializer<global::AgentLibFlatbuffersBatch.Finding>.Parse<TInputBuffer>(TInputBuffer buffer, in global::FlatSharp.Internal.GeneratedSerializerParseArguments arguments) => this.Parse(buffer, arguments);

            /// <summary><inheritdoc cref="FlatSharp.Internal.IGeneratedSerializer{{TRoot}}.Write{{TSpanWriter}}"/></summary>
            public void Write<TSpanWriter>(TSpanWriter writer, Span<byte> target, global::AgentLibFlatbuffersBatch.Finding root, int offset, FlatSharp.Internal.SerializationContext context) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                 // Writing the root is handed to the table writer at the offset the caller gives;
                 // the context carries the vector and string allocations that later writes (such
                 // as the string list) rely on.
                 WriteInlineValueOf_d54278b1c85c48c88afea4460002a302(writer, target, root, offset, context);
            }
            /// <summary><inheritdoc cref="FlatSharp.Internal.IGeneratedSerializer{{TRoot}}.GetMaxSize"/></summary>
            public int GetMaxSize(global::AgentLibFlatbuffersBatch.Finding root)
            {
                // The bound covers the whole table including the string list, so a buffer of this
                // many bytes is large enough for root.
                return GetMaxSizeOf_d54278b1c85c48c88afea4460002a302(root);
            }
            /// <summary><inheritdoc cref="FlatSharp.Internal.IGeneratedSerializer{{TRoot}}.Parse{{TInputBuffer}}"/></summary>
            public global::AgentLibFlatbuffersBatch.Finding Parse<TInputBuffer>(TInputBuffer buffer, in global::FlatSharp.Internal.GeneratedSerializerParseArguments args) where TInputBuffer : IInputBuffer
            {
                // Starts at args.Offset and keeps args.DepthLimit as the remaining depth passed
                // down to every nested read.
                return  Read_d54278b1c85c48c88afea4460002a302(buffer, args.Offset, args.DepthLimit);
            }

            /// <summary>
            /// Adds a fixed 81 to the cost of the string list when it is present. For example, a
            /// Finding whose matched_ids is null costs 81, and one with two strings costs 81 + 14 +
            /// 8 plus the worst case of each string.
            /// </summary>
            private static int GetMaxSizeOf_d54278b1c85c48c88afea4460002a302(global::AgentLibFlatbuffersBatch.Finding value)
            {

                // checked makes a total too large for an int throw OverflowException instead of
                // wrapping to a small size.
                return checked(81
                    + (value.matched_ids != null
                        ? GetMaxSizeOf_046783a7330e41b9b2bcb9ced46a4a8b(value.matched_ids)
                        : 0));
            }

            /// <summary>
            /// Nothing in the table is decoded yet; the returned reader only remembers where the
            /// table sits.
            /// </summary>
            private static global::AgentLibFlatbuffersBatch.Finding Read_d54278b1c85c48c88afea4460002a302<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                // The root offset holds a relative offset to the table, so the table lies at
                // offset plus that value; with offset 0 and a stored 12 the table starts at byte
                // 12, and an overflowing sum throws.
                return Finding.GeneratedSerializer.tableReader_12566c9242424323893f86b7171d70ae<TInputBuffer>.GetOrCreate(buffer, checked(offset + buffer.ReadUOffset(offset)), remainingDepth);
            }

            /// <summary>
            /// Sums the worst-case size of a string vector: the base cost from the comment below
            /// plus each string's own maximum.
            /// </summary>
            private static int GetMaxSizeOf_046783a7330e41b9b2bcb9ced46a4a8b(global::System.Collections.Generic.IList<string> value)
            {
                int count = value.Count;
                // 14 covers the list's length prefix, the padding needed to align it, and slack,
                // plus one 4-byte offset slot per string, before any strings are counted. Each
                // string then adds its own worst case. An empty list costs exactly 14.
                int runningSum = checked(14 + 4 * count);

                // The type tests let an array or a List<string> be indexed directly instead of
                // through IList; all three branches add the same amounts.
                if (value is string[] array)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        string text = array[i];
                        // Each element goes through EnsureNonNull before it is sized, and the
                        // write loop repeats the same check.
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(text);
                        runningSum = checked(runningSum + GetMaxSizeOf_fca4b0c3a58e45f39f5b18444f8e23fd(text));
                    }
                }
                else if (value is List<string> list)
                {
                    for (int i = 0; i < count; i++)
                    {
                        string text = list[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(text);
                        runningSum = checked(runningSum + GetMaxSizeOf_fca4b0c3a58e45f39f5b18444f8e23fd(text));
                    }
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        string text = value[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(text);
                        runningSum = checked(runningSum + GetMaxSizeOf_fca4b0c3a58e45f39f5b18444f8e23fd(text));
                    }
                }

                return runningSum;
            }

            /// <summary>
            /// The slot at offset holds a relative offset to the vector, and 4 is the size of each
            /// item slot; the strings are not read here but when the returned vector is indexed.
            /// </summary>
            private static global::System.Collections.Generic.IList<string> Read_046783a7330e41b9b2bcb9ced46a4a8b<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext) where TInputBuffer : IInputBuffer
            {

                // Each call builds a new vector object over the same bytes, so two reads of
                // matched_ids give two distinct lists.
                return new FlatBufferVector_0b2a7ccf86fd40dd96439140843313da<TInputBuffer>(buffer, checked(offset + buffer.ReadUOffset(offset)), 4, remainingDepth, fieldContext);
            }

            /// <summary>
            /// Writes the list as a vector: its place is reserved in the context, the field slot at
            /// offset is pointed at it, the count goes in its first 4 bytes, and each string is
            /// written into a 4-byte slot after that.
            /// </summary>
            private static void WriteInlineValueOf_046783a7330e41b9b2bcb9ced46a4a8b<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, global::System.Collections.Generic.IList<string> value, int offset, FlatSharp.Internal.SerializationContext context, FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
                int count = value.Count;
                // The vector is reserved through the context, so its position comes from the
                // allocator rather than from offset.
                int vectorOffset = context.AllocateVector(4, count, 4);
                // This links the field slot in the table to the vector; readers follow it with
                // ReadUOffset in the read path above.
                spanWriter.WriteUOffset(span, offset, vectorOffset);
                spanWriter.WriteInt(span, count, vectorOffset);
                // Item slots start right after the 4-byte count; with count 3 they sit at
                // vectorOffset + 4, + 8 and + 12.
                vectorOffset = checked(vectorOffset + 4);

                // As in GetMaxSize, the branches differ only in how elements are indexed; each
                // writes one string per slot in list order.
                if (value is string[] array)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        string text = array[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(text);
                        // The string is handed the slot position and the context, and WriteString
                        // stores it so the slot refers to its text.
                        WriteInlineValueOf_fca4b0c3a58e45f39f5b18444f8e23fd(spanWriter, span, text, vectorOffset, context, fieldContext);
                        // The slot position moves 4 bytes per element, matching the item size the
                        // reader uses when it parses the vector.
                        vectorOffset = checked(vectorOffset + 4);
                    }
                }
                else if (value is List<string> list)
                {
                    for (int i = 0; i < count; i++)
                    {
                        string text = list[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(text);
                        WriteInlineValueOf_fca4b0c3a58e45f39f5b18444f8e23fd(spanWriter, span, text, vectorOffset, context, fieldContext);
                        vectorOffset = checked(vectorOffset + 4);
                    }
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        string text = value[i];
                        FlatSharp.Internal.SerializationHelpers.EnsureNonNull(text);
                        WriteInlineValueOf_fca4b0c3a58e45f39f5b18444f8e23fd(spanWriter, span, text, vectorOffset, context, fieldContext);
                        vectorOffset = checked(vectorOffset + 4);
                    }
                }
            }
            
            /// <summary>
            /// The three size, read and write helpers for a ulong field follow; the fixed bound of
            /// 15 does not depend on the value.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_94697faf5fc148019b1d1b95b1bb4cda(ulong value)
            {
                return 15;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static ulong Read_94697faf5fc148019b1d1b95b1bb4cda<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                // Reads at the absolute offset already computed by the caller from the table
                // offset and the vtable entry.
                return buffer.ReadULong(offset);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_94697faf5fc148019b1d1b95b1bb4cda<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, ulong value, int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
               // Writes at the given absolute position; the caller decides where in the table that
               // is.
               spanWriter.WriteULong(span, value, offset);
            }

            /// <summary>
            /// Bound, read and write helpers for the uint field, used for input_index.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_a856515e7e08411293fa646a14c0baa9(uint value)
            {
                return 7;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static uint Read_a856515e7e08411293fa646a14c0baa9<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                // offset is absolute, as worked out by ReadIndex3Value from the table start and
                // the vtable.
                return buffer.ReadUInt(offset);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_a856515e7e08411293fa646a14c0baa9<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, uint value, int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
               spanWriter.WriteUInt(span, value, offset);
            }

            /// <summary>
            /// Bound, read and write helpers for the double field, used for score.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int GetMaxSizeOf_9a9b2fb144c2425099302110c18ce790(double value)
            {
                return 15;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static double Read_9a9b2fb144c2425099302110c18ce790<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {
                return buffer.ReadDouble(offset);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void WriteInlineValueOf_9a9b2fb144c2425099302110c18ce790<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, double value, int offset) where TSpanWriter : global::FlatSharp.ISpanWriter
            {
               spanWriter.WriteDouble(span, value, offset);
            }


            /// <summary>
            /// A string's worst case depends on its length, so this defers to SerializationHelpers
            /// instead of returning a constant.
            /// </summary>
            private static int GetMaxSizeOf_fca4b0c3a58e45f39f5b18444f8e23fd(string value)
            {

                return FlatSharp.Internal.SerializationHelpers.GetMaxSize(value);
            }

            /// <summary>
            /// Used for each element of the matched_ids vector; offset is that element's slot,
            /// which ReadString follows to the text.
            /// </summary>
            private static string Read_fca4b0c3a58e45f39f5b18444f8e23fd<TInputBuffer>(TInputBuffer buffer, int offset, short remainingDepth) where TInputBuffer : IInputBuffer
            {

                return buffer.ReadString(offset);
            }

            private static void WriteInlineValueOf_fca4b0c3a58e45f39f5b18444f8e23fd<TSpanWriter>(TSpanWriter spanWriter, Span<byte> span, string value, int offset, FlatSharp.Internal.SerializationContext context, FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : global::FlatSharp.ISpanWriter
            {

               // The context is passed along so the string's bytes can be placed through the same
               // allocator as the vector.
               spanWriter.WriteString(span, value, offset, context);
            }

            /// <summary>
            /// Holds one TableFieldContext per field, created once by the static constructor and
            /// shared by every read.
            /// </summary>
            private static class tableMetadata_864303a6a0c94261ab5bd5d6cbf698d5
            {
                public static readonly FlatSharp.Internal.TableFieldContext matched_ids;
    
                public static readonly FlatSharp.Internal.TableFieldContext rule_id;
    
                public static readonly FlatSharp.Internal.TableFieldContext input_type;
    
                public static readonly FlatSharp.Internal.TableFieldContext input_index;
    
                public static readonly FlatSharp.Internal.TableFieldContext score;
    
                static tableMetadata_864303a6a0c94261ab5bd5d6cbf698d5()
                {
                    
                    // Each context is named after its field and built with the same two false
                    // flags; only matched_ids is passed on, into the vector read.
                    matched_ids = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.matched_ids", false, false);
                    rule_id = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.rule_id", false, false);
                    input_type = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.input_type", false, false);
                    input_index = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.input_index", false, false);
                    score = new FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Finding.score", false, false);
                }
            }


            /// <summary>
            /// The lazy view of a parsed Finding: it derives from Finding so it can be returned as
            /// one, and each overridden property decodes its field from the buffer on every get.
            /// </summary>
            private sealed class tableReader_12566c9242424323893f86b7171d70ae<TInputBuffer>: global::AgentLibFlatbuffersBatch.Finding, global::FlatSharp.IFlatBufferDeserializedObject where TInputBuffer : IInputBuffer
            {
                /// <summary>
                /// The buffer this object reads from; it must stay valid for as long as the
                /// object's properties are read.
                /// </summary>
                private TInputBuffer __buffer;
                /// <summary>
                /// Absolute start of the table in the buffer; every field position is this plus a
                /// vtable entry.
                /// </summary>
                private int __offset;
                /// <summary>
                /// Depth budget passed to nested reads, so the matched_ids vector gets the depth
                /// that was left at the table.
                /// </summary>
                private short __remainingDepth;
                /// <summary>
                /// Filled once in the constructor, so looking up a field's place later needs no
                /// second parse of the vtable.
                /// </summary>
                private FlatSharp.Internal.VTable8 __vtable;

                /// <summary>
                /// Gets or sets the matched_ids.
                /// </summary>
                public override global::System.Collections.Generic.IList<string> matched_ids
                {
                    // Each get builds a new list over the buffer, so a caller that reads it often
                    // may keep the result.
                    get => ReadIndex0Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    // Every setter throws, so a parsed Finding is read-only; to change values,
                    // copy it with the copy constructor first.
                    set => throw new global::FlatSharp.NotMutableException();
                }

                /// <summary>
                /// Gets or sets the rule_id.
                /// </summary>
                public override ulong rule_id
                {
                    get => ReadIndex1Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    set => throw new global::FlatSharp.NotMutableException();
                }

                /// <summary>
                /// Gets or sets the input_type.
                /// </summary>
                public override ulong input_type
                {
                    get => ReadIndex2Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    set => throw new global::FlatSharp.NotMutableException();
                }

                /// <summary>
                /// Gets or sets the input_index.
                /// </summary>
                public override uint input_index
                {
                    get => ReadIndex3Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    set => throw new global::FlatSharp.NotMutableException();
                }

                /// <summary>
                /// Gets or sets the score.
                /// </summary>
                public override double score
                {
                    get => ReadIndex4Value(this.__buffer, this.__offset, this.__vtable, this.__remainingDepth);
                    set => throw new global::FlatSharp.NotMutableException();
                }
    

                /// <summary>
                /// Returns a new reader on each call; no instance is cached or shared.
                /// </summary>
                public static global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableReader_12566c9242424323893f86b7171d70ae<TInputBuffer> GetOrCreate(TInputBuffer buffer, int offset, short remainingDepth)
                {

                    return new global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableReader_12566c9242424323893f86b7171d70ae<TInputBuffer>(buffer, offset, remainingDepth);
                }

                /// <summary>
                /// The base constructor taking a context sets no fields, which suits this type
                /// since every property is overridden and reads from the buffer.
                /// </summary>
                private tableReader_12566c9242424323893f86b7171d70ae(TInputBuffer buffer, int offset, short remainingDepth) : base(global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableReader_12566c9242424323893f86b7171d70ae<TInputBuffer>.__CtorContext)
                {
                    this.__buffer = buffer;
                    this.__offset = offset;
                    this.__remainingDepth = remainingDepth;
                    // The vtable is read here at construction, so a table whose vtable can't be
                    // read fails when parsed, not when a field is first used.
                    global::FlatSharp.Internal.VTable8.Create(buffer, offset, out this.__vtable);
                    // The hook receives the same shared Lazy context as the base constructor; in
                    // Finding it does nothing.
                    OnFlatSharpDeserialized(global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableReader_12566c9242424323893f86b7171d70ae<TInputBuffer>.__CtorContext);
                }

                /// <summary>
                /// Reports the schema type Finding, not this reader subclass, to code that inspects
                /// deserialized objects.
                /// </summary>
                Type global::FlatSharp.IFlatBufferDeserializedObject.TableOrStructType => typeof(global::AgentLibFlatbuffersBatch.Finding);

                global::FlatSharp.FlatBufferDeserializationContext global::FlatSharp.IFlatBufferDeserializedObject.DeserializationContext => global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableReader_12566c9242424323893f86b7171d70ae<TInputBuffer>.__CtorContext;

                /// <summary>
                /// The stored buffer is cast to IInputBuffer, which TInputBuffer is constrained to
                /// implement.
                /// </summary>
                global::FlatSharp.IInputBuffer global::FlatSharp.IFlatBufferDeserializedObject.InputBuffer => (IInputBuffer)this.__buffer;
                /// <summary>
                /// Returning true marks this object as one that can be written again by copying its
                /// bytes.
                /// </summary>
                bool global::FlatSharp.IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

                /// <summary>
                /// Field 0 is matched_ids, matching FlatBufferItem(0) on the property; ReadIndexN
                /// uses the index N of its field.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static global::System.Collections.Generic.IList<string> ReadIndex0Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // OffsetOf gives the field's distance from the table start, or 0 when the
                    // vtable holds no entry for it.
                    int q = vtable.OffsetOf(buffer, 0);
                    if (q == 0)
                    {
                        // An absent list reads as null, not as an empty list, so callers must
                        // check before using it.
                        return null!;
                    }

                    // For a table at 100 with a vtable entry of 8 the field is at 108; an overflow
                    // throws rather than wrapping.
                    int num = checked(offset + q);
                    
                    // Passes the matched_ids context from tableMetadata along with the vector
                    // read.
                    return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_046783a7330e41b9b2bcb9ced46a4a8b<TInputBuffer>(buffer, num, remainingDepth, global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.tableMetadata_864303a6a0c94261ab5bd5d6cbf698d5.matched_ids);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static ulong ReadIndex1Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // Index 1 is rule_id; when it is absent the read returns 0, the same value a
                    // new Finding holds.
                    int q = vtable.OffsetOf(buffer, 1);
                    if (q == 0)
                    {
                        return 0uL;
                    }

                    int num = checked(offset + q);
                    
                    return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_94697faf5fc148019b1d1b95b1bb4cda<TInputBuffer>(buffer, num, remainingDepth);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static ulong ReadIndex2Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // Index 2 is input_type, read the same way as rule_id through the shared ulong
                    // reader.
                    int q = vtable.OffsetOf(buffer, 2);
                    if (q == 0)
                    {
                        return 0uL;
                    }

                    int num = checked(offset + q);
                    
                    return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_94697faf5fc148019b1d1b95b1bb4cda<TInputBuffer>(buffer, num, remainingDepth);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static uint ReadIndex3Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // Index 3 is input_index, a 4-byte unsigned read; absent gives 0.
                    int q = vtable.OffsetOf(buffer, 3);
                    if (q == 0)
                    {
                        return 0u;
                    }

                    int num = checked(offset + q);
                    
                    return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_a856515e7e08411293fa646a14c0baa9<TInputBuffer>(buffer, num, remainingDepth);
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static double ReadIndex4Value(TInputBuffer buffer, int offset, FlatSharp.Internal.VTable8 vtable, short remainingDepth)
                {
                    // Index 4 is score; an absent entry gives 0.0.
                    int q = vtable.OffsetOf(buffer, 4);
                    if (q == 0)
                    {
                        return 0.0;
                    }

                    int num = checked(offset + q);
                    
                    return global::AgentLibFlatbuffersBatch.Finding.GeneratedSerializer.Read_9a9b2fb144c2425099302110c18ce790<TInputBuffer>(buffer, num, remainingDepth);

                }

                /// <summary>
                /// One context with the Lazy option per buffer type, shared by every reader built
                /// with that type.
                /// </summary>
                private static readonly FlatSharp.FlatBufferDeserializationContext __CtorContext = new FlatSharp.FlatBufferDeserializationContext(FlatSharp.FlatBufferDeserializationOption.Lazy);

            }

            /// <summary>
            /// A read-only string list over a vector in the buffer; the FlatSharp base class finds
            /// each item slot from offset and item size and calls ParseItem for it.
            /// </summary>
            public sealed class FlatBufferVector_0b2a7ccf86fd40dd96439140843313da<TInputBuffer> : global::FlatSharp.Internal.FlatBufferVector<string, TInputBuffer> where TInputBuffer : IInputBuffer
            {
                public FlatBufferVector_0b2a7ccf86fd40dd96439140843313da(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext) : base(memory, offset, itemSize, remainingDepth, in fieldContext)
                {
                }
                protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out string item)
                {
                    // Each item slot holds an offset to a string, which ReadString follows to
                    // decode the text.
                    item = Read_fca4b0c3a58e45f39f5b18444f8e23fd(memory, offset, remainingDepth);                }
                protected override void WriteThrough(string item, global::System.Span<byte> data)
                {
                    // Strings can't be written back into the buffer in place, so write-through
                    // always throws NotSupportedException.
                    throw new NotSupportedException("write through is not available for this type");
                }
            }
        }        
    
    }

}


#pragma warning restore CS1591
