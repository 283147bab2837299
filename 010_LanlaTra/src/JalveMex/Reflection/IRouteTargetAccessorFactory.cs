using Microsoft.AspNetCore.Routing;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Typed to Route, unlike the factories that take object, so only Route instances can be
    /// wrapped.
    /// </summary>
    public interface IRouteTargetAccessorFactory
    {
        /// <summary>
        /// Creates a IRouteTargetAccessor instance from a given instance reference.
        /// </summary>
        /// <param name="instance">A managed only instance.</param>
        /// <returns>An IRouteTargetAccessor instance.</returns>
        IRouteTargetAccessor Create(Route instance);
    }
}
