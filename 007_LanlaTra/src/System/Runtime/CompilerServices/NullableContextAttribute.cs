/*
 * Declares the compiler's nullable-context attribute for classes, structs, methods, interfaces and
 * delegates, holding one flag byte.
 */
namespace System.Runtime.CompilerServices
{
    using System.Diagnostics.CodeAnalysis;

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
    }
}
