namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// PathStringAndQueryString accessor factory
    /// </summary>
    public interface IPathStringAndQueryStringAccessorFactory
    {
        /// <summary>
        /// Wraps the instance in an accessor.
        /// </summary>
        IPathStringAndQueryStringAccessor Create(object instance);
    }
}
