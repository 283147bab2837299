/*
 * Declares the Timing table, which holds a single signed 64-bit Time field. Its Clone overloads
 * join the grouped helper class and are used per element by the GroupedOutputs Timings list clone.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersGroupedBatch
{
	using global::System;
	using global::System.Collections.Generic;
	using global::FlatSharp;
	using global::FlatSharp.Attributes;

	[FlatBufferTable]
	public partial class Timing
	{
		/// <summary>
		/// Index 0: a long value field that reads 0 when unset.
		/// </summary>
		[FlatBufferItem(0)]
		public virtual long Time { get; set; }
	}
}

namespace FlatSharp.Compiler.Generated
{

    internal static partial class CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4
    {
        /// <summary>
        /// A null input returns null; otherwise the Timing(Timing) constructor is used.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.Timing Clone(global::AgentLibFlatbuffersGroupedBatch.Timing item) 
        {
            return item is not null ? new global::AgentLibFlatbuffersGroupedBatch.Timing(item) : default;
        }
        /// <summary>
        /// A long is copied on return, so the argument comes back as is.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Int64 Clone(global::System.Int64 item)
        {
            return item;
        }
    }
}
