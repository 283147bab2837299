/*
 * Declares the GroupedInputs table: a list of nullable grouped Inputs plus a boolean flag. Its
 * Clone overloads join the grouped helper class, and the list clone sends each entry through the
 * Inputs overload defined in the grouped Inputs file.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersGroupedBatch
{
	using global::System;
	using global::System.Collections.Generic;
	using global::FlatSharp;
	using global::FlatSharp.Attributes;
	
	[FlatBufferTable]
	public partial class GroupedInputs
	{
		/// <summary>
		/// Index 0: the list may be null, and any entry may be null.
		/// </summary>
		[FlatBufferItem(0)]
		public virtual IList<AgentLibFlatbuffersGroupedBatch.Inputs?>? Inputs { get; set; }
	
		/// <summary>
		/// Index 1: a bool value field, which reads false when nothing is assigned.
		/// </summary>
		[FlatBufferItem(1)]
		public virtual bool InputTrigger { get; set; }
	}
}

namespace FlatSharp.Compiler.Generated
{

    internal static partial class CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4
    {
        /// <summary>
        /// A null input returns null; otherwise the GroupedInputs(GroupedInputs) constructor is
        /// used.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.GroupedInputs Clone(global::AgentLibFlatbuffersGroupedBatch.GroupedInputs item) 
        {
            return item is not null ? new global::AgentLibFlatbuffersGroupedBatch.GroupedInputs(item) : default;
        }
        /// <summary>
        /// Clone here resolves to the grouped Inputs overload from the other partial file.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Inputs?> Clone(global::System.Collections.Generic.IList<AgentLibFlatbuffersGroupedBatch.Inputs?> item) 
        {
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone(item, Clone);
        }
        /// <summary>
        /// A bool is copied on return, so the argument comes back as is.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Boolean Clone(global::System.Boolean item)
        {
            return item;
        }
    }
}
