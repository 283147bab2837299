using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Routing;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a Microsoft.AspNetCore.Routing.Route Target instance.
    /// </summary>
    public interface IRouteTargetAccessor : IObjectAccessor
    {
        /// <summary>
        /// Gets the router.
        /// </summary>
        /// <value>The target.</value>
        IRouter Target { get; }
    }
}
