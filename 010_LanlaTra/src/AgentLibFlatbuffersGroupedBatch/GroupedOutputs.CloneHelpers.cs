/*
 * Declares the GroupedOutputs table, which holds two parallel-typed lists: grouped Finding entries
 * and Timing entries. Its Clone overloads join the grouped helper class. Each list clone passes
 * the element overloads from the Finding and Timing files to VectorCloneHelpers, so every nested
 * table is cloned through its own null check.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersGroupedBatch
{
	using global::System;
	using global::System.Collections.Generic;
	using global::FlatSharp;
	using global::FlatSharp.Attributes;
	
	[FlatBufferTable]
	public partial class GroupedOutputs
	{
		/// <summary>
		/// Index 0: both the list and each entry are nullable.
		/// </summary>
		[FlatBufferItem(0)]
		public virtual IList<AgentLibFlatbuffersGroupedBatch.Finding?>? Findings { get; set; }
	
		/// <summary>
		/// Index 1: both the list and each entry are nullable.
		/// </summary>
		[FlatBufferItem(1)]
		public virtual IList<AgentLibFlatbuffersGroupedBatch.Timing?>? Timings { get; set; }
	}
}

namespace FlatSharp.Compiler.Generated
{

    internal static partial class CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4
    {
        /// <summary>
        /// A null input returns null; otherwise the GroupedOutputs(GroupedOutputs) constructor is
        /// used.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.GroupedOutputs Clone(global::AgentLibFlatbuffersGroupedBatch.GroupedOutputs item) 
        {
            return item is not null ? new global::AgentLibFlatbuffersGroupedBatch.GroupedOutputs(item) : default;
        }
        /// <summary>
        /// Resolves to the grouped Finding overload, which returns null for null entries.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Finding?> Clone(global::System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Finding?> item) 
        {
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone(item, Clone);
        }
        /// <summary>
        /// Resolves to the Timing overload, which returns null for null entries.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Timing?> Clone(global::System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Timing?> item) 
        {
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone(item, Clone);
        }
    }
}
