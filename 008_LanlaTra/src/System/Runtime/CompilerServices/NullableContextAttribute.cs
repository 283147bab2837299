namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Interface
        | AttributeTargets.Method
        | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="System.Runtime.CompilerServices.NullableContextAttribute"/> class.
        /// </summary>
        /// <param name="a">The flag.</param>
        public NullableContextAttribute(byte a)
        {
            this.Flag = a;
        }
    }
}
