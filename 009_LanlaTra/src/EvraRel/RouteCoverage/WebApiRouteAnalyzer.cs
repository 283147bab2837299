using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.RouteCoverage;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.Details;

namespace EvraRel.RouteCoverage
{
    /// <summary>
    /// Same flow as the MVC analyzer, with routes reported under the "ASP.NET Web Api" label
    /// instead.
    /// </summary>
    public class WebApiRouteAnalyzer : IRouteAnalyzer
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
            Logging.Log(LoggingLevel.Debug, () => "Coverage - entering WebApiRouteAnalyzer.Init");

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            _routePatterns = RouteAnalyzerUtils.GetRoutePatterns(assemblies);
            // An empty or null pattern list ends Init early with false, and the load handler then
            // stays idle as well.
            if (_routePatterns == null || !_routePatterns.Any())
            {
                Logging.Log(LoggingLevel.Debug, () => "Coverage - WebApiRouteAnalyzer.Init - route pattern was not found");
                return false;
            }

            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];
                // A failing assembly is logged and skipped, so one bad assembly does not stop
                // route discovery for the others.
                try
                {
                    RouteAnalyzerUtils.GetRoutes(assembly, discoveredRoutesCallback, "ASP.NET Web Api", _routePatterns);
                }
                catch (Exception ex)
                {
                    Logging.Log(LoggingLevel.Error, () => $"Coverage - {nameof(WebApiRouteAnalyzer)}.{nameof(Init)} - Error getting Web API routes from {assembly.FullName}. Error: {ex.ToString()}");
                }
            }
            return true;
        }

        public void CurrentDomain_Assemblyload(AssemblyLoadEventArgs assemblyLoadEventArgs, Action<IEnumerable<RouteBasedCoverageDTM>> discoveredRoutesCallback)
        {
            Logging.Log(LoggingLevel.Info, () => "Coverage - WebApiRouteAnalyzer.CurrentDomain_Assemblyload - assembly: " + assemblyLoadEventArgs.LoadedAssembly.FullName);
            // Without patterns from a successful Init, newly loaded assemblies are ignored.
            if (_routePatterns != null && _routePatterns.Any())
            {
                // Exceptions from scanning the new assembly are not caught here and reach the
                // caller.
                RouteAnalyzerUtils.GetRoutes(assemblyLoadEventArgs.LoadedAssembly, discoveredRoutesCallback, "ASP.NET Web Api", _routePatterns);
            }
        }
    }
}
