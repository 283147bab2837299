namespace Microsoft.CodeAnalysis
{
    /// <summary>Specifies that the attributed type is visible only within its containing assembly.</summary>
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
