/*
 * Discovers MVC routes for coverage and stores them in the route repository. Init reads route
 * patterns from every loaded assembly, then asks the route parser for each assembly's routes and
 * saves them. It then subscribes to AssemblyLoad so that assemblies loaded later are scanned with
 * the same patterns. _routePatterns is set once in Init and read by the load handler. Dispose
 * removes the subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc;
using NLog;

namespace LanlaTra.AspNet.RouteCoverage
{
    public class MvcDiscoverRoutesTask : IDiscoverRoutesTask, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MvcDiscoverRoutesTask");
        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IMvcRoutePatternParser _mvcRoutePatternParser;
        private readonly IDiscoveredRouteParser _routeParser;

        /// <summary>
        /// Set in Init and never refreshed, so assemblies loaded later are matched only against the
        /// patterns found at Init time.
        /// </summary>
        private List<RoutePattern> _routePatterns;

        public MvcDiscoverRoutesTask(IDiscoveredRouteRepository discoveredRouteRepository,
            IMvcRoutePatternParser mvcRoutePatternParser, IDiscoveredRouteParser routeParser)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _mvcRoutePatternParser = mvcRoutePatternParser;
            _routeParser = routeParser;
        }

        public void Init()
        {
            // Discover current routes
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            _routePatterns = _mvcRoutePatternParser.GetRoutePatterns(assemblies);
            // `!= true` treats both a null and an empty result as "no patterns". Returning here
            // also skips the AssemblyLoad subscription, so no later assembly is ever scanned.
            if (_routePatterns?.Any() != true)
            {
                Logger.Debug("Coverage - Route pattern was not found.");
                return;
            }

            foreach (var assembly in assemblies)
            {
                // Each assembly has its own try, so one failing assembly is logged with its name
                // masked and the rest are still scanned.
                try
                {
                    var routes = _routeParser.GetRoutes(new SelectMvcControllersFromAssembly(assembly), _routePatterns);
                    _discoveredRouteRepository.AddRoutes(routes);
                }
                catch (Exception e)
                {
                    Logger.Warn(e, () => $"Coverage - Error getting routes from {Log.Mask(assembly.FullName)}.");
                }
            }

            // Handle newly loaded assemblies
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
        }

        private void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Logger.Debug(() => $"Coverage - Assembly: {args.LoadedAssembly.FullName}");

            // Guards against the handler running with no patterns, which would yield nothing
            // useful from the parser.
            if (_routePatterns == null || (_routePatterns?.Any() == false)) return;
            try
            {
                var routes = _routeParser.GetRoutes(new SelectMvcControllersFromAssembly(args.LoadedAssembly), _routePatterns);
                _discoveredRouteRepository.AddRoutes(routes);
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => $"Coverage - Error getting routes from {Log.Mask(args.LoadedAssembly.FullName)}.");
            }
        }

        /// <summary>
        /// Unhooks the AppDomain-wide event. Without this, the event keeps this instance reachable
        /// and it keeps adding routes after disposal.
        /// </summary>
        public void Dispose()
        {
            // Detach
            AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomainAssemblyLoad;
        }
    }
}
