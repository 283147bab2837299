/*
 * Serves as the base for accessors: it exposes the wrapped instance and whether the accessor is
 * fully bound.
 */
namespace LanlaTra.Utilities.Reflection
{
	public interface IObjectAccessor
	{
		bool IsFullyBound { get; }
		object Instance { get; }
	}
}
