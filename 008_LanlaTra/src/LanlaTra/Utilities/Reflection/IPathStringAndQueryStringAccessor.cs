/*
 * Gives access to the wrapped path-and-query value, read as one string.
 */
namespace LanlaTra.Utilities.Reflection
{
	public interface IPathStringAndQueryStringAccessor : IObjectAccessor
	{
		string GetValue();
	}
}
