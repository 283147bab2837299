using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// This attribute is required to use C# 8 with runtimes prior to .NET Core 3
    /// <para><see href="https://stackoverflow.com/questions/58540343/system-runtime-compilerservices-nullablecontextattribute-is-inaccessible-due-to" />.</para>
    /// <para><see href="https://github.com/dotnet/roslyn/blob/master/docs/features/nullable-metadata.md#type-nullableattribute" />.</para>
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute()
        { }
    }
}
