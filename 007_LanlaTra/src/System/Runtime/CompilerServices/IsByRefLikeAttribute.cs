/*
 * Declares an empty internal sealed attribute whose only information is its presence.
 */
namespace System.Runtime.CompilerServices
{
	internal sealed class IsByRefLikeAttribute : global::System.Attribute
	{ }
}
