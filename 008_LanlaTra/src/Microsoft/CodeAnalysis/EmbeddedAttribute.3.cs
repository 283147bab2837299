#if NETSTANDARD2_0
namespace Microsoft.CodeAnalysis
{
    using System;
    sealed class EmbeddedAttribute : Attribute {} 
}
#endif
