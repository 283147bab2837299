/*
 * Declares the grouped-batch Finding table, which adds a TelemetryIds string list at index 2 and
 * moves Confidence to 3 and FindingType to 4. Its Clone overloads go into a separate helper class,
 * shared by the grouped-batch files. These overloads cover the table, ulong, uint, the string
 * list, double and string, and the other grouped files rely on them.
 */
#pragma warning disable CS1591

namespace AgentLibFlatbuffersGroupedBatch
{
	using global::System;
	using global::System.Collections.Generic;
	using global::FlatSharp;
	using global::FlatSharp.Attributes;
	
	[FlatBufferTable]
	public partial class Finding
	{
		/// <summary>
		/// Index 0; the numbering differs from the batch Finding, so the two tables' serialized
		/// layouts differ.
		/// </summary>
		[FlatBufferItem(0)]
		public virtual ulong FindingId { get; set; }
	
		[FlatBufferItem(1)]
		public virtual uint FindingTypeId { get; set; }
	
		/// <summary>
		/// Index 2: a nullable list whose string entries may also be null.
		/// </summary>
		[FlatBufferItem(2)]
		public virtual IList<string?>? TelemetryIds { get; set; }
	
		/// <summary>
		/// Index 3 here, where the batch Finding uses 2.
		/// </summary>
		[FlatBufferItem(3)]
		public virtual double Confidence { get; set; }
	
		/// <summary>
		/// Index 4: the last field of the table.
		/// </summary>
		[FlatBufferItem(4)]
		public virtual string? FindingType { get; set; }
	}
}

namespace FlatSharp.Compiler.Generated
{

    internal static partial class CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4
    {
        /// <summary>
        /// A null input returns null; otherwise the Finding(Finding) constructor is used.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::AgentLibFlatbuffersGroupedBatch.Finding Clone(global::AgentLibFlatbuffersGroupedBatch.Finding item) 
        {
            return item is not null ? new global::AgentLibFlatbuffersGroupedBatch.Finding(item) : default;
        }
        /// <summary>
        /// Value types are copied on return, so this returns its argument.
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
        /// <summary>
        /// Each element passes through the string? overload below.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Collections.Generic.IList<string?> Clone(global::System.Collections.Generic.IList<string?> item) 
        {
            return global::FlatSharp.Internal.VectorCloneHelpers.Clone(item, Clone);
        }
        /// <summary>
        /// Value types are copied on return, so this returns its argument.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.Double Clone(global::System.Double item)
        {
            return item;
        }
        /// <summary>
        /// Strings are immutable, so the same reference is returned; the grouped Inputs fields rely
        /// on this overload too.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static global::System.String? Clone(global::System.String? item)
        {
            return item;
        }
    }
}
