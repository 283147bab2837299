using System;
using DalteNo.TeamServerMessages.Details;
using System.Collections.Generic;

namespace LanlaTra.RouteCoverage
{
    /// <summary>
    /// Discovers information about the routes in an application. Useful for
    /// gaining in-depth knowledge of an application's structure.
    ///
    /// The <see cref="IDisposable.Dispose"/> method must be called after you are
    /// finished to stop collecting data. Failure to do so will leave the collector
    /// in memory forever and it will consume resources. Disposal of the discoverer
    /// is also what signals the associated callback to execute with the collected
    /// routes - not calling this method will mean that your callback isn't
    /// triggered.
    /// </summary>
    public interface IRouteDiscoverer : IDisposable
    {
        /// <summary>
        /// Registers a callback to be called when discovered routes are ready.
        /// This function must be called before the discoverer will do anything.
        /// </summary>
        /// <param name="discoveredRoutesCallback">
        /// The callback to invoke with the routes that were discovered during
        /// the collector's lifetime
        /// </param>
        void Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback);
    }
}
