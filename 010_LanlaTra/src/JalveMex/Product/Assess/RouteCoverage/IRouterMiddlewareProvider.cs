/*
 * Pulls router middleware out of an IApplicationBuilder and returns each as an
 * IMiddlewareAccessor, so callers can inspect its type and arguments.
 */
using System.Collections.Generic;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Builder;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public interface IRouterMiddlewareProvider
    {
        IEnumerable<IMiddlewareAccessor> GetRouterMiddleware(IApplicationBuilder applicationBuilder);
    }
}
