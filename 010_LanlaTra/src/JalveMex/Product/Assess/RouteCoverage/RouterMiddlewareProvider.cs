/*
 * Filters an application builder's middleware stack down to its RouterMiddleware entries. The
 * accessor from the factory must be fully bound and expose components, or nothing is yielded; each
 * component that is bound and whose type name matches is yielded lazily. Because this is an
 * iterator, the factory call and checks run only on enumeration, and again each time.
 */
using System.Collections.Generic;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Builder;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public class RouterMiddlewareProvider : IRouterMiddlewareProvider
    {
        private readonly IMiddlewareComponentsAccessorFactory _middlewareComponentsAccessorFactory;

        public RouterMiddlewareProvider(IMiddlewareComponentsAccessorFactory middlewareComponentsAccessorFactory)
        {
            _middlewareComponentsAccessorFactory = middlewareComponentsAccessorFactory;
        }

        /// <summary>
        /// Finds the RouterMiddleware entries in the middleware stack.
        /// </summary>
        public IEnumerable<IMiddlewareAccessor> GetRouterMiddleware(IApplicationBuilder applicationBuilder)
        {
            var middlewareComponentsAccessor = _middlewareComponentsAccessorFactory.Create(applicationBuilder);

            if (!middlewareComponentsAccessor.IsFullyBound) {
                yield break;
            }

            var middlewareComponents = middlewareComponentsAccessor.MiddlewareComponents;

            if (middlewareComponents == null)
            {
                yield break;
            }

            foreach (var middlewareItem in middlewareComponents)
            {
                if (!middlewareItem.IsFullyBound)
                {
                    continue;
                }

                // The comparison is an exact full-name match, so a component with a null Type, or
                // any other router type, is skipped.
                if (middlewareItem.Type?.FullName != "Microsoft.AspNetCore.Builder.RouterMiddleware")
                {
                    continue;
                }

                yield return middlewareItem;
            }
        }
    }
}
