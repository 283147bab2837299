namespace Microsoft.CodeAnalysis
{
    using System;

    /// <summary>
    /// A polyfill for Microsoft.CodeAnalysis.EmbeddedAttribute.
    /// This must have the same fully qualified name as the original type.
    /// i.e. namespace and type name must be an exact match.
    /// </summary>
    sealed class EmbeddedAttribute : Attribute
    {
    }
}
