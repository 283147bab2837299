namespace JalveMex.Reflection
{
    /// <summary>
    /// Wraps a single middleware delegate so callers can reach the object it was created on.
    /// </summary>
    public class MiddlewareDelegateAccessorFactory : IMiddlewareDelegateAccessorFactory
    {

        /// <summary>
        /// Create an accessor for the middleware.
        /// </summary>
        /// <param name="instance"> The middleware delegate. </param>
        /// <returns> An accessor for the middleware. </returns>
        /// <remarks>
        /// This uses the LanlaTra.Utilities.Reflection infrastructure in order to create an accessor of the
        /// basic types needed.
        /// </remarks>
        /// <seealso cref="LanlaTra.Utilities.Reflection"/>
        /// <seealso cref="Microsoft.AspNetCore.Builder"/>
        public IMiddlewareDelegateAccessor Create(object instance)
        {
            // No binding happens here; the accessor's IsFullyBound shows whether the delegate had
            // the expected type.
            return new MiddlewareDelegateAccessor(instance);
        }

    }
}
