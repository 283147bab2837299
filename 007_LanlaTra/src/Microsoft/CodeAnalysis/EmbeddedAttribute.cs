using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// This is a compilation-internal type automatically injected by the compiler into any
    /// compilation using C#8 nullable references.  The type is injected so that tools can easily
    /// access the <see cref="System.Runtime.CompilerServices.NullableAttribute"/> types for their own purposes.
    ///
    /// This type is not a part of the C# language.  It should never appear in source, but will
    /// appear as an attribute in certain generated assemblies.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
