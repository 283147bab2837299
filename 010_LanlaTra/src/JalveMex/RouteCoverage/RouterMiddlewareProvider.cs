using JalveMex.Reflection;
using Microsoft.AspNetCore.Builder;
using System.Collections.Generic;

namespace JalveMex.RouteCoverage
{
    /// <summary>
    /// Gets the app's router middleware.
    /// Unlike GlobalRouteProvider we want to route all of the /routecoverage routes through the middleware
    /// so the configs will update.
    /// </summary>
    public class RouterMiddlewareProvider : IRouterMiddlewareProvider
    {
        /// <summary>
        /// Produces the accessor that reads an application builder's registered middleware
        /// components; one accessor is created per call to GetRouterMiddleware.
        /// </summary>
        private readonly IMiddlewareComponentsAccessorFactory _middlewareComponentsAccessorFactory;

        /// <summary>
        /// Instantiates a new instance of RouterMiddlewareProvider.
        /// This constructor signature is expected by the CLR.
        /// </summary>
        public RouterMiddlewareProvider(IMiddlewareComponentsAccessorFactory middlewareComponentsAccessorFactory)
            => _middlewareComponentsAccessorFactory = middlewareComponentsAccessorFactory;

        /// <summary>
        /// Gets the router middleware from applicationBuilder.
        /// </summary>
        public IEnumerable<IMiddlewareAccessor> GetRouterMiddleware(IApplicationBuilder applicationBuilder)
        {
            // This method is an iterator, so nothing here runs until the caller enumerates the
            // result, and each enumeration builds a fresh accessor.
            var middlewareComponentsAccessor = _middlewareComponentsAccessorFactory.Create(applicationBuilder);
            // If the component list could not be bound, the sequence is empty rather than failing.
            if (!middlewareComponentsAccessor.IsFullyBound)
            {
                yield break;
            }

            foreach (var component in middlewareComponentsAccessor.MiddlewareComponents)
            {
                // Components are matched by exact full type name, so subclasses or other routing
                // middleware are never returned; a null Type is skipped.
                if (!component.IsFullyBound ||
                    component.Type?.FullName != "Microsoft.AspNetCore.Builder.RouterMiddleware")
                {
                    continue;
                }

                yield return component;
            }
        }
    }
}
