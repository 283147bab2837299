namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// System.Range accessor factory
    /// </summary>
    public interface IRangeAccessorFactory
    {
        /// <summary>
        /// Wraps a Range instance in an accessor.
        /// </summary>
        IRangeAccessor Create(object instance);
    }
}
