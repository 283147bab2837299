namespace JalveMex.Reflection
{
    /// <summary>
    /// Expects a UseMiddlewareInterface delegate instance, which is the type IUseDelegateAccessor
    /// describes.
    /// </summary>
    public interface IUseDelegateAccessorFactory
    {
        /// <summary>
        /// Creates a IUseDelegateAccessor instance from a given instance reference.
        /// </summary>
        /// <param name="instance">A managed only instance.</param>
        /// <returns>An IUseDelegateAccessor instance.</returns>
        IUseDelegateAccessor Create(object instance);
    }
}
