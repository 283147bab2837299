namespace JalveMex.Reflection
{
    /// <summary>
    /// A class factory used to create <see cref="WebApplicationBuilderAccessor"/>.
    /// </summary>
    public class WebApplicationBuilderAccessorFactory : IWebApplicationBuilderAccessorFactory
    {
        /// <summary>
        /// Creates the specified middleware instance.
        /// </summary>
        /// <param name="middlewareInstance">The middleware instance.</param>
        /// <returns>An instance of the <see cref="WebApplicationBuilderAccessor"/>.</returns>
        public IWebApplicationBuilderAccessor Create(object middlewareInstance)
        {
            // A new accessor is built on every call, and each one binds its own reflection
            // delegate, so callers that want to reuse the binding should cache the result.
            return new WebApplicationBuilderAccessor(middlewareInstance);
        }
    }
}
