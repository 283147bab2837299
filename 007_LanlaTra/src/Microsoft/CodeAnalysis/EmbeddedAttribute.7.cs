/*
 * Declares an internal, sealed marker attribute with no members. It can be applied once per target
 * to assemblies, modules, types, members, events, interfaces and delegates.
 */
namespace Microsoft.CodeAnalysis
{
    using global::System;
    using global::System.Runtime.CompilerServices;

    [CompilerGenerated]
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false)]
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
