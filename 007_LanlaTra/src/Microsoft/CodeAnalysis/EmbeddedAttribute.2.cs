/*
 * Declares an empty internal sealed attribute that carries no data of its own.
 */
namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : global::System.Attribute
	{
	}
}
