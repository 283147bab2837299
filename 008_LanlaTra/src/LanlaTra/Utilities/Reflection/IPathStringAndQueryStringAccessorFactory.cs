/*
 * Creates a path-and-query accessor bound to the given object instance.
 */
namespace LanlaTra.Utilities.Reflection
{
	public interface IPathStringAndQueryStringAccessorFactory
	{
		IPathStringAndQueryStringAccessor Create(object instance);
	}
}
