namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// System.Index accessor factory
    /// </summary>
    public interface IIndexAccessorFactory
    {
        /// <summary>
        /// Wraps an Index instance in an accessor.
        /// </summary>
        IIndexAccessor Create(object instance);
    }
}
