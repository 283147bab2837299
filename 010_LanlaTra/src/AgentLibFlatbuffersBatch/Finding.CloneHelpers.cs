/*
 * Declares the batch Finding table with four numbered fields, and adds Clone overloads to a static
 * partial helper class. Every file of this namespace that uses the same helper class name adds
 * overloads to that class, so they form one overload set. Table clones check for null and then
 * call the Finding(Finding) constructor. List clones pass the matching element overload to
 * VectorCloneHelpers. Value and string overloads return their argument unchanged.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersBatch
{
	using global::System;
	using global::System.Collections.Generic;
	using global::FlatSharp;
	using global::FlatSharp.Attributes;
	
	[FlatBufferTable]
	public partial class Finding
	{
		/// <summary>
		/// Index 0 in the FlatBuffer table; each property's number fixes its slot in the serialized
		/// schema.
		/// </summary>
		[FlatBufferItem(0)]
		public virtual ulong FindingId { get; set; }
	
		[FlatBufferItem(1)]
		public virtual uint FindingTypeId { get; set; }
	
		[FlatBufferItem(2)]
		public virtual double Confidence { get; set; }
	
		/// <summary>
		/// Nullable because a string field may be left unset in the buffer.
		/// </summary>
		[FlatBufferItem(3)]
		public virtual string? FindingType { get; set; }
	}
}

namespace FlatSharp.Compiler.Generated
{

    internal static partial class CloneHelpers_4e41fbf8fc854e2991d86d8e75dc2c63
    {
        /// <summary>
        /// A null input returns default, which is null for this class type; any other input goes
        /// through the copy constructor.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersBatch.Finding Clone(global::AgentLibFlatbuffersBatch.Finding item) 
        {
            return item is not null ? new global::AgentLibFlatbuffersBatch.Finding(item) : default;
        }
        /// <summary>
        /// Passing the method group Clone lets overload resolution pick the string? overload below
        /// for each element.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<string?> Clone(global::System.Collections.Generic.IList<string?> item) 
        {
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone(item, Clone);
        }
        /// <summary>
        /// Value-type and string overloads return their argument, since value types are copied on
        /// return and .NET strings are immutable.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.UInt64 Clone(global::System.UInt64 item)
        {
            return item;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.UInt32 Clone(global::System.UInt32 item)
        {
            return item;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Double Clone(global::System.Double item)
        {
            return item;
        }
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.String? Clone(global::System.String? item)
        {
            return item;
        }
    }
}
