using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using EvraRel.RouteCoverage;
using LanlaTra.RouteCoverage;

namespace EvraRel.RouteCoverage
{
    /// <summary>
    /// Finds ASP.NET MVC routes by matching the route patterns found in the loaded assemblies
    /// against each assembly, both at startup and as later assemblies load.
    /// </summary>
    public class MvcRouteAnalyzer : IRouteAnalyzer
    {
        private List<RoutePattern> _routePatterns;

        /// <summary>
        /// Begins analyzing of the .NET application to determine the application URL space
        /// Careful: Could be called multiple times if there are multiple app AppDomains. Use a syncronization primitive to protect
        /// logic when needed
        /// </summary>
        /// <remarks>
        /// There is no concept for route registration expiration; thus if an ASP.NET application, during ongoing execution,
        /// removes or modifies areas of the route provider there may be stale reflections of those routes in this implementation's
        /// return set steps
        /// </remarks>
        public bool Init(Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Debug, () => "Coverage - entering MvcRouteAnalyzer.Init");

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            _routePatterns = RouteAnalyzerUtils.GetRoutePatterns(assemblies);
            // With no patterns nothing can be matched, so the per-assembly scan is skipped and
            // false tells the caller this analyzer found no route patterns.
            if (_routePatterns == null || !_routePatterns.Any())
            {
                Logging.Log(LoggingLevel.Debug, () => "Coverage - MvcRouteAnalyzer.Init - route pattern was not found");
                return false;
            }

            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];
                // Each assembly is guarded on its own, so one that fails to reflect is logged and
                // the rest are still scanned.
                try
                {
                    RouteAnalyzerUtils.GetRoutes(assembly, discoveredRoutesCallback, "ASP.NET MVC", _routePatterns);
                }
                catch (Exception ex)
                {
                    Logging.Log(LoggingLevel.Error, () => $"Coverage - {nameof(MvcRouteAnalyzer)}.{nameof(Init)} - Error getting routes from {assembly.FullName}. Error: {ex.ToString()}");
                }
            }
            return true;
        }


        public void CurrentDomain_Assemblyload(AssemblyLoadEventArgs assemblyLoadEventArgs, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Debug, () => "Coverage - MvcRouteAnalyzer.CurrentDomain_Assemblyload - assembly: " +  assemblyLoadEventArgs.LoadedAssembly.FullName);
            // Patterns are only set by Init, so assemblies loaded before Init, or after an Init
            // that found none, add no routes.
            if (_routePatterns != null && _routePatterns.Any())
            {
                // Unlike Init, no try/catch here, so a failure reading this assembly propagates to
                // the load event's caller.
                RouteAnalyzerUtils.GetRoutes(assemblyLoadEventArgs.LoadedAssembly, discoveredRoutesCallback, "ASP.NET MVC", _routePatterns);
            }
        }

    }
}
