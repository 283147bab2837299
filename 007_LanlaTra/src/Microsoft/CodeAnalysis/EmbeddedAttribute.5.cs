/*
 * Declares an empty attribute type visible only inside this assembly.
 */
namespace Microsoft.CodeAnalysis
{
	/// <summary>
	/// Sealed and without members, it carries no data when applied.
	/// </summary>
	internal sealed class EmbeddedAttribute : System.Attribute
	{
	}
}
