using Microsoft.AspNetCore.Builder;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Counterpart to IMiddlewareDelegateAccessorFactory for builders: it wraps an
    /// IApplicationBuilder so that its components can be read.
    /// </summary>
    public interface IMiddlewareComponentsAccessorFactory
    {
        /// <summary>
        /// Buiders a IMiddlewareComponentsAccessor instance from a given IApplicationBuilder instance.
        /// </summary>
        /// <param name="applicationBuilder">A managed only IApplicationBuilder instance.</param>
        /// <returns>A IMiddlewareComponentsAccessor instance.</returns>
        IMiddlewareComponentsAccessor Create(IApplicationBuilder applicationBuilder);
    }
}
