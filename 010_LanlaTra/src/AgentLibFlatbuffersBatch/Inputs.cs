/*
 * Declares the batch Inputs table, which holds one optional list of unsigned 64-bit tags, and adds
 * its Clone overloads to the same helper class as the batch Finding file. Cloning checks for null
 * first, and the tag list is handed to VectorCloneHelpers without a per-element callback.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersBatch
{
	using global::System;
	using global::System.Collections.Generic;
	using global::FlatSharp;
	using global::FlatSharp.Attributes;
	
	[FlatBufferTable]
	public partial class Inputs
	{
		/// <summary>
		/// Index 0; the list itself may be null when the field is absent.
		/// </summary>
		[FlatBufferItem(0)]
		public virtual IList<ulong>? TrackingTags { get; set; }
	}
}

namespace FlatSharp.Compiler.Generated
{

    internal static partial class CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63
    {
        /// <summary>
        /// A null input returns null; otherwise the Inputs(Inputs) constructor is used.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Inputs Clone(global::AgentLibFlatbuffersBatch.Inputs item) 
        {
            return item is not null ? new global::AgentLibFlatbuffersBatch.Inputs(item) : default;
        }
        /// <summary>
        /// No element callback is passed because each ulong element is a value.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<ulong> Clone(global::System.Collections.Generic.IList<ulong> item) 
        {
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone(item);
        }
    }
}
