namespace JalveMex.Reflection
{
    /// <summary>
    /// Takes an untyped instance, because the wrapped framework type is read only through the
    /// accessor.
    /// </summary>
    public interface IMiddlewareDelegateAccessorFactory
    {
        /// <summary>
        /// Creates a IMiddlewareDelegateAccessor instance from a given instance reference.
        /// </summary>
        /// <param name="instance">A managed only instance.</param>
        /// <returns>An IMiddlewareDelegateAccessor instance.</returns>
        IMiddlewareDelegateAccessor Create(object instance);
    }
}
