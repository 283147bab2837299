/*
 * Declares the grouped Inputs table with four nullable string fields, and adds one Clone overload
 * for the table to the grouped helper class. The string overload it would need lives in the
 * grouped Finding file.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersGroupedBatch
{
	using global::System;
	using global::System.Collections.Generic;
	using global::FlatSharp;
	using global::FlatSharp.Attributes;
	
	[FlatBufferTable]
	public partial class Inputs
	{
		/// <summary>
		/// Indices 0 to 3 fix the serialized order Key, Value, Enc, Type.
		/// </summary>
		[FlatBufferItem(0)]
		public virtual string? Key { get; set; }
	
		[FlatBufferItem(1)]
		public virtual string? Value { get; set; }
	
		[FlatBufferItem(2)]
		public virtual string? Enc { get; set; }
	
		[FlatBufferItem(3)]
		public virtual string? Type { get; set; }
	}
}

namespace FlatSharp.Compiler.Generated
{

    internal static partial class CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4
    {
        /// <summary>
        /// A null input returns null; otherwise the Inputs(Inputs) constructor is used.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.Inputs Clone(global::AgentLibFlatbuffersGroupedBatch.Inputs item) 
        {
            return item is not null ? new global::AgentLibFlatbuffersGroupedBatch.Inputs(item) : default;
        }
    }
}
