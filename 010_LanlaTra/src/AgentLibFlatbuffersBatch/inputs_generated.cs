/*
 * Serializes and reads the Inputs table, which holds two string lists, a ulong list and two ulong
 * bitsets, through FlatSharp with lazy deserialization. Writing starts at the shared Serializer
 * and goes into GeneratedSerializer. GetMaxSizeOf_ec0c12eb1aa249b99cf1b9cd828c6955 gives an upper
 * bound on the output size, and the vector writers lay down a length prefix followed by one slot
 * per element. Parsing copies no fields: Read_ec0c12eb1aa249b99cf1b9cd828c6955 returns a
 * tableReader subclass that keeps the buffer, table offset and vtable, and each property getter
 * reads its field from the buffer on every access. The tableMetadata contexts and the two
 * FlatBufferVector classes connect the vector fields to per-element parsing, and every setter on a
 * parsed object throws.
 */
using global::System;
using global::System.Collections.Generic;
using global::FlatSharp;
using global::FlatSharp.Internal;

namespace AgentLibFlatbuffersBatch
{
[global::FlatSharp.Attributes.FlatBufferTable]
public partial class Inputs : global::FlatSharp.IFlatBufferSerializable<AgentLibFlatbuffersBatch.Inputs>
{


    /// <summary>
    /// Gets a shared serializer instance for the type.
    /// </summary>
    public static global::FlatSharp.ISerializer<AgentLibFlatbuffersBatch.Inputs> Serializer { get; } = new GeneratedSerializer().AsISerializer<AgentLibFlatbuffersBatch.Inputs>();

    /// <summary>
    /// Both explicit interface Serializer properties return the same static instance, so callers
    /// that reach the type through the non-generic or the generic interface share one serializer.
    /// </summary>
    global::FlatSharp.ISerializer global::FlatSharp.IFlatBufferSerializable.Serializer => Serializer;
    global::FlatSharp.ISerializer<AgentLibFlatbuffersBatch.Inputs> global::FlatSharp.IFlatBufferSerializable<AgentLibFlatbuffersBatch.Inputs>.Serializer => Serializer;

    /// <summary>
    /// Builds an empty instance for writing: the lists start null and the two bitsets start at
    /// zero; a null list adds nothing to the GetMaxSizeOf_ec0c12eb1aa249b99cf1b9cd828c6955
    /// estimate.
    /// </summary>
    public Inputs()
    {
        this.input_keys = null;
        this.input_values = null;
        this.input_types = null;
        this.rules = default(ulong);
        this.eval_options = default(ulong);
    }

    /// <summary>
    /// Assigns no fields at all. tableReader passes its shared context here, so the base
    /// auto-properties stay unset, because the reader overrides every property and serves each
    /// value from the buffer.
    /// </summary>
    protected Inputs(global::FlatSharp.FlatBufferDeserializationContext context)
    {
    }


    /// <summary>
    /// Passes each of the five fields of source through a CloneHelpers Clone overload; source must
    /// not be null, since its fields are read straight away.
    /// </summary>
    public Inputs(AgentLibFlatbuffersBatch.Inputs source)
    {
        this.input_keys = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.input_keys);
        this.input_values = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.input_values);
        this.input_types = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.input_types);
        this.rules = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.rules);
        this.eval_options = global::FlatSharp.Compiler.Generated.CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63.Clone(source.eval_options);
    }

    /// <summary>
    /// Called once by tableReader's constructor, after the vtable has been read, with the shared
    /// lazy context; the body here does nothing.
    /// </summary>
    protected void OnFlatSharpDeserialized(global::FlatSharp.FlatBufferDeserializationContext context)
    {
    }


/// <summary>
/// An array of input values to be matched against the rules.
/// </summary>
    [global::FlatSharp.Attributes.FlatBufferItem(index: 0)]
    public virtual global::System.Collections.Generic.IList<string> input_values { get; set; }

/// <summary>
/// An array of input keys to be matched against the rules.
/// </summary>
    [global::FlatSharp.Attributes.FlatBufferItem(index: 1)]
    public virtual global::System.Collections.Generic.IList<string> input_keys { get; set; }

/// <summary>
/// An array of input types to be matched against the rules.
/// </summary>
    [global::FlatSharp.Attributes.FlatBufferItem(index: 2)]
    public virtual global::System.Collections.Generic.IList<ulong> input_types { get; set; }

/// <summary>
/// The bitset of input rules indexes that should be considered for evaluation.
/// </summary>
    [global::FlatSharp.Attributes.FlatBufferItem(index: 3)]
    public virtual ulong rules { get; set; }

/// <summary>
/// The bitset with eval options that should be considered in addition to the rules for evaluation.
/// </summary>
    [global::FlatSharp.Attributes.FlatBufferItem(index: 4)]
    public virtual ulong eval_options { get; set; }


    [global::FlatSharp.Attributes.FlatSharpGeneratedSerializer(FlatBufferDeserializationOption.Lazy)]
    private sealed partial class GeneratedSerializer : global::FlatSharp.Internal.IGeneratedSerializer<AgentLibFlatbuffersBatch.Inputs>
    {
        /// <summary>
        /// This is an aot helper method. It does nothing, but provides some hints to tools like ILLink and AOT compilers.
        /// </summary>
        public void __AotHelper()
        {
            // Each call names one concrete input buffer or span writer type, so that generic
            // instantiation of Parse or Write is referenced; the arguments are defaults or null
            // because the method is not meant to run.
            this.Parse<global::FlatSharp.ArrayInputBuffer>(default(global::FlatSharp.ArrayInputBuffer), default(global::FlatSharp.Internal.GeneratedSerializerParseArguments));
            this.Parse<global::FlatSharp.ArraySegmentInputBuffer>(default(global::FlatSharp.ArraySegmentInputBuffer), default(global::FlatSharp.Internal.GeneratedSerializerParseArguments));
            this.Parse<global::FlatSharp.IInputBuffer>(null, default(global::FlatSharp.Internal.GeneratedSerializerParseArguments));
            this.Parse<global::FlatSharp.IInputBuffer2>(null, default(global::FlatSharp.Internal.GeneratedSerializerParseArguments));
            this.Parse<global::FlatSharp.MemoryInputBuffer>(default(global::FlatSharp.MemoryInputBuffer), default(global::FlatSharp.Internal.GeneratedSerializerParseArguments));
            this.Parse<global::FlatSharp.ReadOnlyMemoryInputBuffer>(default(global::FlatSharp.ReadOnlyMemoryInputBuffer), default(global::FlatSharp.Internal.GeneratedSerializerParseArguments));
            this.Write<global::FlatSharp.SpanWriter>(default(global::FlatSharp.SpanWriter), new byte[10], null, 0, null);
            this.Write<global::FlatSharp.ISpanWriter>(null, new byte[10], null, 0, null);
            // Ends by throwing InvalidOperationException, so a real call fails even if every call
            // above returned.
            throw new InvalidOperationException("__AotHelper is not intended to be invoked");
        }

        /// <summary>
        /// Reports Lazy, matching the attribute on this class and the context tableReader passes to
        /// its base constructor, so parsed objects read their fields on demand.
        /// </summary>
        public FlatBufferDeserializationOption DeserializationOption => FlatBufferDeserializationOption.Lazy;

        public void Write<TSpanWriter>(TSpanWriter writer, global::System.Span<byte> target, AgentLibFlatbuffersBatch.Inputs root, global::System.Int32 offset, global::FlatSharp.Internal.SerializationContext context) where TSpanWriter : global::FlatSharp.ISpanWriter
        {
            WriteInlineValueOf_ec0c12eb1aa249b99cf1b9cd828c6955<TSpanWriter>(writer, target, root, offset, context);
        }

        /// <summary>
        /// Returns an upper bound, not an exact size: a fixed base plus the maximum for each
        /// non-null vector field.
        /// </summary>
        public global::System.Int32 GetMaxSize(AgentLibFlatbuffersBatch.Inputs root)
        {
            return GetMaxSizeOf_ec0c12eb1aa249b99cf1b9cd828c6955(root);
        }

        /// <summary>
        /// Takes the start offset and the depth limit from args; the depth value is carried into
        /// tableReader and into every vector it creates.
        /// </summary>
        public AgentLibFlatbuffersBatch.Inputs Parse<TInputBuffer>(TInputBuffer buffer, in global::FlatSharp.Internal.GeneratedSerializerParseArguments args) where TInputBuffer : global::FlatSharp.IInputBuffer
        {
            return Read_ec0c12eb1aa249b99cf1b9cd828c6955<TInputBuffer>(buffer, args.Offset, args.DepthLimit);
        }

        /// <summary>
        /// The estimate starts at a fixed 73 and adds only for vector fields, so the two ulong
        /// bitsets add nothing beyond the base. The checked block makes an overflowing sum throw
        /// OverflowException instead of wrapping.
        /// </summary>
        private static global::System.Int32 GetMaxSizeOf_ec0c12eb1aa249b99cf1b9cd828c6955(AgentLibFlatbuffersBatch.Inputs value)
        {
            checked
            {
                int sum = 73;
				// Keys and values reuse val because both are string lists measured by the same
				// helper; a null list is skipped. Example: keys ["a","b"], values null and types
				// [1,2,3] give 73 + (14 + 8 + two string maxima) + (14 + 24) = 133 plus the two
				// string maxima.
				var val = value.input_keys;
				if (val != null)
				{
					sum += GetMaxSizeOf_25105692d3d74596bc4d189d787fb813(val);
				}
				val = value.input_values;
				if (val != null)
				{
					sum += GetMaxSizeOf_25105692d3d74596bc4d189d787fb813(val);
				}
				var a_input_types = value.input_types;
				if (a_input_types != null)
				{
					sum += GetMaxSizeOf_523a9aefbe0f464b8d7ddf06d321f349(a_input_types);
				}
                return sum;
            }
        }

        private static global::AgentLibFlatbuffersBatch.Inputs Read_ec0c12eb1aa249b99cf1b9cd828c6955<TInputBuffer>(TInputBuffer buffer, global::System.Int32 offset, Int16 remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
        {
            // Reads the unsigned offset stored at offset and adds it to offset to reach the table
            // start. The sum is checked, so an offset that overflows int throws rather than wraps.
            // GetOrCreate then wraps that position in a new reader.
            return tableReader_b63878ac4a324f9dbb93711909c1d327<TInputBuffer>.GetOrCreate(buffer, checked(offset + buffer.ReadUOffset(offset)), remainingDepth);
        }

        /// <summary>
        /// The maximum size of a string vector is 14 fixed bytes, plus 4 per element for its offset
        /// slot, plus each string's own maximum from SerializationHelpers.GetMaxSize. Example:
        /// three strings give 14 + 12 = 26 plus three string maxima. The inner checked block
        /// governs all the arithmetic, so the outer unchecked has no effect.
        /// </summary>
        private static global::System.Int32 GetMaxSizeOf_25105692d3d74596bc4d189d787fb813(global::System.Collections.Generic.IList<System.String> value)
        {
            unchecked
            {
                checked
                {
                    int sum = 14;
                    int count = value.Count;
                    sum += 4 * count;
					string[] array___;
					// Arrays and List<string> are tested first so elements are read through the
					// concrete type rather than the IList interface; every path gives the same
					// sum, and each element passes EnsureNonNull before it is measured.
					if ((array___ = (value as String[])) != null)
					{
						Int32 l = 0;
						// The array path bounds its loop by array.Length, which equals count for
						// an array.
						while (l < array___.Length)
						{
							var val = array___[l];
							{
								FlatSharp.Internal.SerializationHelpers.EnsureNonNull(val);
								sum += GetMaxSizeOf_b132a8c517a34ed59002895ea20d0453(val);
							}
							l++;
						}
					}
					else
					{
						List<String> list___;
						if ((list___ = (value as List<String>)) != null)
						{
							for (Int32 i = 0; i < count; i++)
							{
								var val = list___[i];
								{
									FlatSharp.Internal.SerializationHelpers.EnsureNonNull(val);
									sum += GetMaxSizeOf_b132a8c517a34ed59002895ea20d0453(val);
								}
							}
						}
						else
						{
							// Fallback for any other IList<string> implementation, indexing
							// through the interface.
							for (Int32 i = 0; i < count; i++)
							{
								var val = value[i];
								{
									FlatSharp.Internal.SerializationHelpers.EnsureNonNull(val);
									sum += GetMaxSizeOf_b132a8c517a34ed59002895ea20d0453(val);
								}
							}
						}
					}
                    return sum;
                }
            }
        }

        private static global::System.Collections.Generic.IList<System.String> Read_25105692d3d74596bc4d189d787fb813<TInputBuffer>(TInputBuffer buffer, global::System.Int32 offset, Int16 remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext) where TInputBuffer : global::FlatSharp.IInputBuffer
        {
            // Builds a lazy string vector at the position reached by following the relative offset
            // stored at offset. The item size is 4 because each element is an offset to a string,
            // not the string bytes; fieldContext comes from tableMetadata.
            return new FlatBufferVector_791e02c2a6544f04b292fdb477388f81<TInputBuffer>(buffer, checked(offset + buffer.ReadUOffset(offset)), 4, remainingDepth, fieldContext);
        }

        /// <summary>
        /// Writes a string vector. It reserves space through context, stores at offset a relative
        /// offset that points to the vector, writes count as a length prefix, and then gives each
        /// string to WriteString with the position of its 4-byte slot. Example: a vector placed at
        /// 200 with two strings has its count at 200 and slots at 204 and 208.
        /// </summary>
        private static void WriteInlineValueOf_25105692d3d74596bc4d189d787fb813<TSpanWriter>(TSpanWriter spanWriter, global::System.Span<byte> span, global::System.Collections.Generic.IList<System.String> value, global::System.Int32 offset, global::FlatSharp.Internal.SerializationContext context, FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : global::FlatSharp.ISpanWriter
        {
            checked
            {
                int count = value.Count;
                // count must be known before this call, because space for the whole vector is
                // reserved at once; the returned value is the vector's start within span.
                int vectorOffset = context.AllocateVector(4, count, 4);
                spanWriter.WriteUOffset(span, offset, vectorOffset);
                spanWriter.WriteInt(span, count, vectorOffset);
                // Skips the 4-byte length prefix so the first element slot follows it directly.
                vectorOffset = vectorOffset + 4;
                string[] array___;
				if ((array___ = (value as String[])) != null)
				{
					Int32 l = 0;
					while (l < array___.Length)
					{
						var val = array___[l];
						{
							FlatSharp.Internal.SerializationHelpers.EnsureNonNull(val);
							WriteInlineValueOf_b132a8c517a34ed59002895ea20d0453(spanWriter, span, val, vectorOffset, context, fieldContext);
							// Each element moves one 4-byte slot forward; the checked add makes a
							// position past int.MaxValue throw.
							vectorOffset = checked(vectorOffset + 4);
						}
						l++;
					}
				}
				else
				{
					List<String> list___;
					if ((list___ = (value as List<String>)) != null)
					{
						for (Int32 i = 0; i < count; i++)
						{
							var val = list___[i];
							{
								FlatSharp.Internal.SerializationHelpers.EnsureNonNull(val);
								WriteInlineValueOf_b132a8c517a34ed59002895ea20d0453(spanWriter, span, val, vectorOffset, context, fieldContext);
								vectorOffset = checked(vectorOffset + 4);
							}
						}
					}
					else
					{
						for (Int32 i = 0; i < count; i++)
						{
							var val = value[i];
							{
								FlatSharp.Internal.SerializationHelpers.EnsureNonNull(val);
								WriteInlineValueOf_b132a8c517a34ed59002895ea20d0453(spanWriter, span, val, vectorOffset, context, fieldContext);
								vectorOffset = checked(vectorOffset + 4);
							}
						}
					}
				}
            }
        }

        /// <summary>
        /// The maximum size of a ulong vector is 14 plus 8 bytes per element, with no per-element
        /// extra because values are stored inline. Example: five values give 14 + 40 = 54.
        /// </summary>
        private static global::System.Int32 GetMaxSizeOf_523a9aefbe0f464b8d7ddf06d321f349(global::System.Collections.Generic.IList<System.UInt64> value)
        {
            checked
            {
                return 14 + value.Count * 8;
            }
        }

        private static global::System.Collections.Generic.IList<System.UInt64> Read_523a9aefbe0f464b8d7ddf06d321f349<TInputBuffer>(TInputBuffer buffer, global::System.Int32 offset, Int16 remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext) where TInputBuffer : global::FlatSharp.IInputBuffer
        {
            // Same pattern as the string vector reader, but with item size 8 because each ulong
            // sits inline in the vector.
            return new FlatBufferVector_ccf5eb22d81346238f6f15fd466c47da<TInputBuffer>(buffer, checked(offset + buffer.ReadUOffset(offset)), 8, remainingDepth, fieldContext);
        }

        /// <summary>
        /// Mirrors the string vector writer, but each 8-byte value goes straight into its slot
        /// through WriteULong. Example: a vector placed at 100 holding [7, 9] has its count at 100,
        /// 7 at 104 and 9 at 112.
        /// </summary>
        private static void WriteInlineValueOf_523a9aefbe0f464b8d7ddf06d321f349<TSpanWriter>(TSpanWriter spanWriter, global::System.Span<byte> span, global::System.Collections.Generic.IList<System.UInt64> value, global::System.Int32 offset, global::FlatSharp.Internal.SerializationContext context) where TSpanWriter : global::FlatSharp.ISpanWriter
        {
            checked
            {
                int count = value.Count;
                // Reserves 8-byte elements instead of the 4 used for string slots.
                int vectorOffset = context.AllocateVector(8, count, 8);
                spanWriter.WriteUOffset(span, offset, vectorOffset);
                spanWriter.WriteInt(span, count, vectorOffset);
                vectorOffset = vectorOffset + 4;
                UInt64[] array___;
				if ((array___ = (value as UInt64[])) != null)
				{
					Int32 l = 0;
					while (l < array___.Length)
					{
						var val = array___[l];
						{
							WriteInlineValueOf_8136afeac8f84008aef810b13477e77d(spanWriter, span, val, vectorOffset);
							vectorOffset = checked(vectorOffset + 8);
						}
						l++;
					}
				}
				else
				{
					List<UInt64> list___;
					if ((list___ = (value as List<UInt64>)) != null)
					{
						for (Int32 i = 0; i < count; i++)
						{
							var val = list___[i];
							{
								WriteInlineValueOf_8136afeac8f84008aef810b13477e77d(spanWriter, span, val, vectorOffset);
								vectorOffset = checked(vectorOffset + 8);
							}
						}
					}
					else
					{
						for (Int32 i = 0; i < count; i++)
						{
							var val = value[i];
							{
								WriteInlineValueOf_8136afeac8f84008aef810b13477e77d(spanWriter, span, val, vectorOffset);
								vectorOffset = checked(vectorOffset + 8);
							}
						}
					}
				}
            }
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining), global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060", Justification = "Generated code.")]
        private static global::System.Int32 GetMaxSizeOf_8136afeac8f84008aef810b13477e77d(UInt64 value)
        {
            // Returns a fixed 15 and ignores value.
            return 15;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining), global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060", Justification = "Generated code.")]
        private static global::System.UInt64 Read_8136afeac8f84008aef810b13477e77d<TInputBuffer>(TInputBuffer buffer, global::System.Int32 offset, Int16 remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
        {
            // Reads one ulong at exactly the given position; it is used both for the two bitset
            // fields and for each element of the ulong vector.
            return buffer.ReadULong(offset);
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining), global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060", Justification = "Generated code.")]
        private static void WriteInlineValueOf_8136afeac8f84008aef810b13477e77d<TSpanWriter>(TSpanWriter spanWriter, global::System.Span<byte> span, UInt64 value, global::System.Int32 offset) where TSpanWriter : global::FlatSharp.ISpanWriter
        {
            spanWriter.WriteULong(span, value, offset);
        }

        private static global::System.Int32 GetMaxSizeOf_b132a8c517a34ed59002895ea20d0453(global::System.String value)
        {
            return FlatSharp.Internal.SerializationHelpers.GetMaxSize(value);
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060", Justification = "Generated code.")]
        private static global::System.String Read_b132a8c517a34ed59002895ea20d0453<TInputBuffer>(TInputBuffer buffer, global::System.Int32 offset, Int16 remainingDepth) where TInputBuffer : global::FlatSharp.IInputBuffer
        {
            // Reads the string referenced at offset; it is called from the string vector's
            // ParseItem, once for each element parsed.
            return buffer.ReadString(offset);
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060", Justification = "Generated code.")]
        private static void WriteInlineValueOf_b132a8c517a34ed59002895ea20d0453<TSpanWriter>(TSpanWriter spanWriter, global::System.Span<byte> span, global::System.String value, global::System.Int32 offset, global::FlatSharp.Internal.SerializationContext context, FlatSharp.Internal.TableFieldContext fieldContext) where TSpanWriter : global::FlatSharp.ISpanWriter
        {
            // Called once per vector element, with that element's 4-byte slot position as offset
            // and the shared serialization context.
            spanWriter.WriteString(span, value, offset, context);
        }

        global::AgentLibFlatbuffersBatch.Inputs global::FlatSharp.Internal.IGeneratedSerializer<AgentLibFlatbuffersBatch.Inputs>.Parse<TInputBuffer>(TInputBuffer buffer, in global::FlatSharp.Internal.GeneratedSerializerParseArguments arguments)
        {
            // Forwards to the public Parse with the same buffer and arguments, passing the
            // arguments by in reference.
            return this.Parse<TInputBuffer>(buffer, in arguments);
        }

        /// <summary>
        /// Lazy view over a serialized Inputs. It derives from Inputs and overrides every property,
        /// so each get reads from the stored buffer. Nothing is cached, so every read of a vector
        /// property builds a new vector object.
        /// </summary>
        private sealed class tableReader_b63878ac4a324f9dbb93711909c1d327<TInputBuffer> : global::AgentLibFlatbuffersBatch.Inputs, IFlatBufferDeserializedObject where TInputBuffer : IInputBuffer
        {
            private TInputBuffer __buffer;
            private Int32 __offset;
            private Int16 __remainingDepth;
            private FlatSharp.Internal.VTable8 __vtable;

            /// <summary>
            /// Static in a generic class, so one context exists for each TInputBuffer type. It is
            /// passed to the base constructor and to OnFlatSharpDeserialized, and
            /// DeserializationContext reports it.
            /// </summary>
            private static readonly global::FlatSharp.FlatBufferDeserializationContext __CtorContext = new FlatBufferDeserializationContext(FlatBufferDeserializationOption.Lazy);

            /// <summary>
            /// Always constructs a new reader; no instance is cached or reused.
            /// </summary>
            public static tableReader_b63878ac4a324f9dbb93711909c1d327<TInputBuffer> GetOrCreate(TInputBuffer buffer, Int32 offset, Int16 remainingDepth)
            {
                return new tableReader_b63878ac4a324f9dbb93711909c1d327<TInputBuffer>(buffer, offset, remainingDepth);
            }

            /// <summary>
            /// Order matters here: the buffer, offset and depth are stored first, then the vtable
            /// at offset is read into __vtable, and only then is the hook called, so the hook runs
            /// on a reader whose getters already work.
            /// </summary>
            private tableReader_b63878ac4a324f9dbb93711909c1d327(TInputBuffer buffer, Int32 offset, Int16 remainingDepth) : base(__CtorContext)
            {
                this.__buffer = buffer;
                this.__offset = offset;
                this.__remainingDepth = remainingDepth;
                // VTable8.Create reads the table's field offsets once, here; every later property
                // get uses this stored copy.
                FlatSharp.Internal.VTable8.Create<TInputBuffer>(buffer, offset, out __vtable);
                this.OnFlatSharpDeserialized(__CtorContext);
            }

            Type IFlatBufferDeserializedObject.TableOrStructType => typeof(global::AgentLibFlatbuffersBatch.Inputs);
            FlatBufferDeserializationContext IFlatBufferDeserializedObject.DeserializationContext => __CtorContext;
            FlatSharp.IInputBuffer IFlatBufferDeserializedObject.InputBuffer => __buffer;
            bool IFlatBufferDeserializedObject.CanSerializeWithMemoryCopy => true;

            /// <summary>
            /// An array of input keys to be matched against the rules.
            /// </summary>
            public override global::System.Collections.Generic.IList<System.String> input_keys
            {
                get
                {
                    // input_keys is field index 1 and input_values is index 0, so these getters
                    // map to ReadIndex1Value and ReadIndex0Value regardless of declaration order.
                    return ReadIndex1Value(__buffer, __offset, __vtable, __remainingDepth);
                }
                // Parsed objects are read-only, and every setter throws NotMutableException; a new
                // Inputs built with the copy constructor has settable properties.
                set => throw new NotMutableException();
            }

            /// <summary>
            /// An array of input values to be matched against the rules.
            /// </summary>
            public override global::System.Collections.Generic.IList<System.String> input_values
            {
                get
                {
                    return ReadIndex0Value(__buffer, __offset, __vtable, __remainingDepth);
                }
                set => throw new NotMutableException();
            }

            /// <summary>
            /// An array of input types to be matched against the rules.
            /// </summary>
            public override global::System.Collections.Generic.IList<System.UInt64> input_types
            {
                get
                {
                    return ReadIndex2Value(__buffer, __offset, __vtable, __remainingDepth);
                }
                set => throw new NotMutableException();
            }

            /// <summary>
            /// The bitset of input rules indexes that should be considered for evaluation.
            /// </summary>
            public override UInt64 rules
            {
                get
                {
                    // A bitset is read as a single inline ulong; when the field is absent the
                    // result is 0.
                    return ReadIndex3Value(__buffer, __offset, __vtable, __remainingDepth);
                }
                set => throw new NotMutableException();
            }

            /// <summary>
            /// The bitset with eval options that should be considered in addition to the rules for evaluation.
            /// </summary>
            public override UInt64 eval_options
            {
                get
                {
                    return ReadIndex4Value(__buffer, __offset, __vtable, __remainingDepth);
                }
                set => throw new NotMutableException();
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static global::System.Collections.Generic.IList<System.String> ReadIndex0Value(TInputBuffer buffer, Int32 offset, FlatSharp.Internal.VTable8 vtable, Int16 remainingDepth)
            {
                checked
                {
                    // A voffset of 0 marks field index 0 as absent and yields null, not an empty
                    // list; otherwise the field sits at the table offset plus voffset, an addition
                    // checked against overflow.
                    var voffset = vtable.OffsetOf(buffer, 0);
                    return voffset switch
                    {
                        0 => null,
                        _ => Read_25105692d3d74596bc4d189d787fb813(buffer, offset + voffset, remainingDepth, tableMetadata_394d78b2e96a45bc98490d0d6f75cba7.input_values),
                    };
                }
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static global::System.Collections.Generic.IList<System.String> ReadIndex1Value(TInputBuffer buffer, Int32 offset, FlatSharp.Internal.VTable8 vtable, Int16 remainingDepth)
            {
                checked
                {
                    var voffset = vtable.OffsetOf(buffer, 1);
                    return voffset switch
                    {
                        0 => null,
                        _ => Read_25105692d3d74596bc4d189d787fb813(buffer, offset + voffset, remainingDepth, tableMetadata_394d78b2e96a45bc98490d0d6f75cba7.input_keys),
                    };
                }
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static global::System.Collections.Generic.IList<System.UInt64> ReadIndex2Value(TInputBuffer buffer, Int32 offset, FlatSharp.Internal.VTable8 vtable, Int16 remainingDepth)
            {
                checked
                {
                    // The ulong list follows the same pattern with index 2, so an absent field
                    // again yields null.
                    var voffset = vtable.OffsetOf(buffer, 2);
                    return voffset switch
                    {
                        0 => null,
                        _ => Read_523a9aefbe0f464b8d7ddf06d321f349(buffer, offset + voffset, remainingDepth, tableMetadata_394d78b2e96a45bc98490d0d6f75cba7.input_types),
                    };
                }
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static global::System.UInt64 ReadIndex3Value(TInputBuffer buffer, Int32 offset, FlatSharp.Internal.VTable8 vtable, Int16 remainingDepth)
            {
                checked
                {
                    // For the scalar bitsets, absence gives the default 0, so an unset field and a
                    // stored 0 read the same.
                    var voffset = vtable.OffsetOf(buffer, 3);
                    return voffset switch
                    {
                        0 => default,
                        _ => Read_8136afeac8f84008aef810b13477e77d(buffer, offset + voffset, remainingDepth),
                    };
                }
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            private static global::System.UInt64 ReadIndex4Value(TInputBuffer buffer, Int32 offset, FlatSharp.Internal.VTable8 vtable, Int16 remainingDepth)
            {
                checked
                {
                    var voffset = vtable.OffsetOf(buffer, 4);
                    return voffset switch
                    {
                        0 => default,
                        _ => Read_8136afeac8f84008aef810b13477e77d(buffer, offset + voffset, remainingDepth),
                    };
                }
            }

        }

        /// <summary>
        /// Holds one TableFieldContext per field, built from the field's full name. The vector
        /// readers pass the matching context on to each vector they create.
        /// </summary>
        private static class tableMetadata_394d78b2e96a45bc98490d0d6f75cba7
        {
            public static readonly global::FlatSharp.Internal.TableFieldContext input_values;
            public static readonly global::FlatSharp.Internal.TableFieldContext input_keys;
            public static readonly global::FlatSharp.Internal.TableFieldContext input_types;
            public static readonly global::FlatSharp.Internal.TableFieldContext rules;
            public static readonly global::FlatSharp.Internal.TableFieldContext eval_options;

            /// <summary>
            /// The static constructor assigns all five contexts before any of them can be read,
            /// with both boolean flags false for every field.
            /// </summary>
            static tableMetadata_394d78b2e96a45bc98490d0d6f75cba7()
            {
                input_values = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Inputs.input_values", false, false);
                input_keys = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Inputs.input_keys", false, false);
                input_types = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Inputs.input_types", false, false);
                rules = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Inputs.rules", false, false);
                eval_options = new global::FlatSharp.Internal.TableFieldContext("AgentLibFlatbuffersBatch.Inputs.eval_options", false, false);
            }
        }

#pragma warning disable SA1402 // File may only contain a single type
#pragma warning disable SA1649 // File name should match first type name
        /// <summary>
        /// Lazy string list over the buffer. The base FlatBufferVector receives the vector
        /// position, the 4-byte item size, the depth and the field context, and this subclass
        /// supplies how one element is parsed and written back.
        /// </summary>
        public sealed class FlatBufferVector_791e02c2a6544f04b292fdb477388f81<TInputBuffer> : FlatSharp.Internal.FlatBufferVector<string, TInputBuffer> where TInputBuffer : FlatSharp.IInputBuffer
        {
            public FlatBufferVector_791e02c2a6544f04b292fdb477388f81(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext) : base(memory, offset, itemSize, remainingDepth, in fieldContext)
            {
            }

            protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out string item)
            {
                // Parses a string element through Read_b132a8c517a34ed59002895ea20d0453 at the
                // element's position.
                item = Read_b132a8c517a34ed59002895ea20d0453(memory, offset, remainingDepth);
            }

            protected override void WriteThrough(string item, Span<byte> data)
            {
                // A string element cannot be written back into the buffer through this vector; any
                // attempt throws NotSupportedException.
                throw new NotSupportedException("write through is not available for this type");
            }
        }

        /// <summary>
        /// Same shape as the string list, for ulong elements of 8 bytes each.
        /// </summary>
        public sealed class FlatBufferVector_ccf5eb22d81346238f6f15fd466c47da<TInputBuffer> : FlatSharp.Internal.FlatBufferVector<ulong, TInputBuffer> where TInputBuffer : FlatSharp.IInputBuffer
        {
            public FlatBufferVector_ccf5eb22d81346238f6f15fd466c47da(TInputBuffer memory, int offset, int itemSize, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext) : base(memory, offset, itemSize, remainingDepth, in fieldContext)
            {
            }

            protected override void ParseItem(TInputBuffer memory, int offset, short remainingDepth, FlatSharp.Internal.TableFieldContext fieldContext, out ulong item)
            {
                item = Read_8136afeac8f84008aef810b13477e77d(memory, offset, remainingDepth);
            }

            protected override void WriteThrough(ulong item, Span<byte> data)
            {
                // Unlike strings, a ulong can be written in place. It is written from the start of
                // data with a default SpanWriter, so data needs at least 8 bytes.
                WriteInlineValueOf_8136afeac8f84008aef810b13477e77d(default(FlatSharp.SpanWriter), data, item, 0);
            }
        }
#pragma warning restore SA1649 // File name should match first type name
#pragma warning restore SA1402 // File may only contain a single type
    }
}
}
