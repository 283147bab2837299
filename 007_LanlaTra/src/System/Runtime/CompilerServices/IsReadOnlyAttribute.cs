/*
 * Declares an internal, sealed, non-inherited marker attribute with no members. It can be applied
 * once to structs, parameters, properties and return values.
 */
namespace System.Runtime.CompilerServices
{
    using global::System;

    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Struct |
        global::System.AttributeTargets.Parameter |
        global::System.AttributeTargets.Property |
        global::System.AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed class IsReadOnlyAttribute : global::System.Attribute
    {
    }
}
