namespace System.Runtime.CompilerServices
{
    /// <summary>The flags for a nullable type.</summary>
    [AttributeUsage(AttributeTargets.Event
        | AttributeTargets.Property
        | AttributeTargets.Field
        | AttributeTargets.Parameter
        | AttributeTargets.ReturnValue
        | AttributeTargets.GenericParameter
        | AttributeTargets.Class,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="System.Runtime.CompilerServices.NullableAttribute"/> class.
        /// </summary>
        /// <param name="a">The type flag.</param>
        public NullableAttribute(byte a)
        {
            NullableFlags = new[] { a };
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="System.Runtime.CompilerServices.NullableAttribute"/> class.
        /// </summary>
        /// <param name="a">The set of flags.</param>
        public NullableAttribute(byte[] a)
        {
            NullableFlags = a;
        }
    }
}
