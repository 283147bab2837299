using Microsoft.AspNetCore.Routing;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Takes any IRouter, while the accessor it returns describes a RouteHandler target.
    /// </summary>
    public interface IRouteHandlerRequestDelegateAccessorFactory
    {
        /// <summary>
        /// Creates a IRouteHandlerRequestDelegateAccessor instance from a given instance reference.
        /// </summary>
        /// <param name="instance">A managed only instance.</param>
        /// <returns>An IRouteHandlerRequestDelegateAccessor instance.</returns>
        IRouteHandlerRequestDelegateAccessor Create(IRouter instance);
    }
}
