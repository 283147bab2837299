using System;
using System.Collections.Generic;

namespace LanlaTra.RouteCoverage
{
    /// <summary>
    /// Clients will provide a DiscoveredRouteCallback for route discoveries.
    /// </summary>
    public delegate void DiscoveredRouteCallback(IEnumerable<DiscoveredRouteCallbackItem> discoveredItems);

    public interface IRouteDiscoverer : IDisposable
    {
        /// <summary>
        /// Initialize a route discovery job, if applicable.
        /// </summary>
        /// <param name="discoveredRoutesCallback">The callback for handling newly discovered routes.</param>
        void Init(DiscoveredRouteCallback discoveredRoutesCallback);
    }
}
