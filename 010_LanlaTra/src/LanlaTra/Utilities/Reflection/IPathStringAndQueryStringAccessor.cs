/*
 * Reflection accessor that returns a path-and-query-string instance's value as a string.
 */
namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// PathStringAndQueryString accessor
    /// </summary>
    public interface IPathStringAndQueryStringAccessor : IObjectAccessor
    {
        string GetValue();
    }
}
