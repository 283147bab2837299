using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Builds middleware list accessors over an application builder, so callers depend on the
    /// interface rather than the reflection wrapper.
    /// </summary>
    public class MiddlewareComponentsAccessorFactory : IMiddlewareComponentsAccessorFactory
    {

        /// <summary>
        /// Create an accessor for the middleware.
        /// </summary>
        /// <param name="applicationBuilder"> Microsoft.AspNetCore.Builder.ApplicationBuilder. </param>
        /// <returns> An accessor for the middleware. </returns>
        /// <remarks>
        /// This uses the LanlaTra.Utilities.Reflection infrastructure in order to create an accessor of the
        /// basic types needed.
        /// </remarks>
        /// <seealso cref="LanlaTra.Utilities.Reflection"/>
        /// <seealso cref="Microsoft.AspNetCore.Builder"/>
        public IMiddlewareComponentsAccessor Create(IApplicationBuilder applicationBuilder)
        {

            // The builder is passed as a plain object; binding is checked against the concrete
            // ApplicationBuilder type inside the accessor.
            return new MiddlewareComponentsAccessor(applicationBuilder);
        }

    }
}
