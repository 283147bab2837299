namespace Microsoft.CodeAnalysis
{
    using System;

    internal sealed class EmbeddedAttribute : System.Attribute { }
}
