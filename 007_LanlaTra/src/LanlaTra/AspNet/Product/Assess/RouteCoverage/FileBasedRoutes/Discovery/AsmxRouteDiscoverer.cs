/*
 * Collects ASMX web-service routes by reflecting over loaded assemblies and passes each assembly's
 * batch to the discovered-route repository. DiscoverForCurrentAssemblies first reloads a
 * signature-to-URL lookup from the supplied items, then scans every assembly in the current
 * AppDomain. AnalyzeNewAssembly runs the same scan for one assembly loaded later and keeps
 * whatever lookup the last full pass built. Failures are caught per assembly and logged as
 * warnings, so one bad assembly does not stop the others.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Services;
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    public partial class AsmxRouteDiscoverer : IAsmxRouteDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AsmxRouteDiscoverer");

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        /// <summary>
        /// Maps route signature to URL; it is replaced wholesale on each full discovery pass rather
        /// than merged.
        /// </summary>
        private ConcurrentDictionary<string, string> _asmxWebServiceList = new ConcurrentDictionary<string, string>();

        public AsmxRouteDiscoverer(IDiscoveredRouteRepository discoveredRouteRepository, IRouteSignatureBuilder routeSignatureBuilder)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _routeSignatureBuilder = routeSignatureBuilder;
        }

        public void DiscoverForCurrentAssemblies(List<DiscoveredRouteItem> asmxServices)
        {
            // The ConcurrentDictionary constructor throws ArgumentException on a repeated key, so
            // two input items with the same Signature abort the call here, before any assembly is
            // scanned and outside the per-assembly catch.
            _asmxWebServiceList = new ConcurrentDictionary<string, string>(
                asmxServices.Select(s => new KeyValuePair<string, string>(s.Signature, s.Url)));

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            for (var i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];

                try
                {
                    // Assemblies that RouteCoverageUtils rejects for the System.Web.Services check
                    // are skipped without scanning.
                    if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Services"))
                        continue;

                    List<DiscoveredRouteItem> routes = DiscoverRoutes(assembly);
                    Logger.Debug(() => $"Coverage - Discovered {routes.Count} Asmx Routes");

                    // Routes are added one assembly at a time, so assemblies before a failing one
                    // keep their results.
                    _discoveredRouteRepository.AddRoutes(routes);
                }
                catch (Exception e)
                {
                    Logger.Warn(e, () =>
                        $"Coverage - Error getting routes from {Log.Mask(assembly)}");
                }
            }
        }

        public void AnalyzeNewAssembly(Assembly assembly)
        {
            try
            {
                // Applies the same inspection filter as the full pass, so a late-loaded assembly
                // is treated like one found at startup.
                if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "System.Web.Services"))
                    return;

                List<DiscoveredRouteItem> routes = DiscoverRoutes(assembly);
                Logger.Debug(() => $"Coverage - Discovered {routes.Count} Asmx Routes");

                _discoveredRouteRepository.AddRoutes(routes);
            }
            catch (Exception e)
            {
                Logger.Warn(e, () =>
                    $"Coverage - Error getting routes from {Log.Mask(assembly)}");
            }
        }

        /// <summary>
        /// Attribute and base-class types are resolved once and kept static for the reflection
        /// checks on each scanned type.
        /// </summary>
        private static readonly Type WebServiceAttributeType = typeof(WebServiceAttribute);
        private static readonly Type WebServiceType = typeof(WebService);
        private static readonly Type WebMethodAttributeType = typeof(WebMethodAttribute);
    }
}
