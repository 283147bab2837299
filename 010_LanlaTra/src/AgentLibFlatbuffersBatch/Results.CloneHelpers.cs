/*
 * Declares the batch Results table, which holds a list of nullable Finding entries, and adds its
 * Clone overloads to the batch helper class. The list clone reuses the Finding overload defined in
 * the batch Finding file, so cloning a Results reaches each Finding through that shared overload
 * set.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersBatch
{
	using global::System;
	using global::System.Collections.Generic;
	using global::FlatSharp;
	using global::FlatSharp.Attributes;
	
	[FlatBufferTable]
	public partial class Results
	{
		/// <summary>
		/// Both the list and its individual entries are nullable.
		/// </summary>
		[FlatBufferItem(0)]
		public virtual IList<AgentLibFlatbuffersBatch.Finding?>? Findings { get; set; }
	}
}

namespace FlatSharp.Compiler.Generated
{

    internal static partial class CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63
    {
        /// <summary>
        /// A null input returns null; otherwise the Results(Results) constructor is used.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Results Clone(global::AgentLibFlatbuffersBatch.Results item) 
        {
            return item is not null ? new global::AgentLibFlatbuffersBatch.Results(item) : default;
        }
        /// <summary>
        /// Clone binds here to the Finding overload from the other partial file.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<AgentLibFlatbuffersBatch.Finding?> Clone(global::System.Collections.Generic.IList<AgentLibFlatbuffersBatch.Finding?> item) 
        {
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone(item, Clone);
        }
    }
}
