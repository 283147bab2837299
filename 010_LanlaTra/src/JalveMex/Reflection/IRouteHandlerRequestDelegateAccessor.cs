using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a Microsoft.AspNetCore.Routing.Route.RouteHandler target instance.
    /// </summary>
    public interface IRouteHandlerRequestDelegateAccessor : IObjectAccessor
    {
        /// <summary>
        /// The RequestDelegate behind a RouteHandler, so callers can inspect the handler's
        /// delegate.
        /// </summary>
        RequestDelegate Target { get; }
    }
}
