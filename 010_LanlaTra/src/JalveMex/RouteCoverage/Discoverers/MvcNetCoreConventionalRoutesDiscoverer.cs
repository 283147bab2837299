/*
 * Finds the conventional MVC routes of an application and stores them in the discovered-route
 * repository. ProcessApplication is the entry point: it asks
 * DiscoverConventionalRoutesForApplication for the routes and passes them to the repository. That
 * method is a lazy iterator. It needs the action descriptor provider from the build context, then
 * walks each router middleware instance and streams the routes found for each one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Controllers;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Routing;
using NLog;

namespace JalveMex.RouteCoverage.Discoverers
{
    public partial class MvcNetCoreConventionalRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("MvcNetCoreConventionalRoutesDiscoverer");

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IMvcNetCoreRouteMapper _descriptionToRouteMapper;
        private readonly IRouterMiddlewareProvider _routerMiddlewareProvider;
        private readonly IRouteTargetAccessorFactory _routeTargetAccessorFactory;
        private readonly IMvcTemplateMatcherWrapperFactory _mvcTemplateMatcherWrapperFactory;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;

        public int Order => 0;

        public MvcNetCoreConventionalRoutesDiscoverer(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IMvcNetCoreRouteMapper descriptionToRouteMapper,
            IRouterMiddlewareProvider routerMiddlewareProvider,
            IRouteTargetAccessorFactory routeTargetAccessorFactory,
            IMvcTemplateMatcherWrapperFactory mvcTemplateMatcherWrapperFactory,
            IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _descriptionToRouteMapper = descriptionToRouteMapper;
            _routerMiddlewareProvider = routerMiddlewareProvider;
            _routeTargetAccessorFactory = routeTargetAccessorFactory;
            _mvcTemplateMatcherWrapperFactory = mvcTemplateMatcherWrapperFactory;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
        }

        /// <summary>
        /// Any exception is logged and swallowed, so callers never see a failure. The work is
        /// synchronous, so the returned task is always already completed.
        /// </summary>
        public Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            Logger.Debug("Discovering controller conventional routes.");
            try
            {
                // Nothing in the iterator runs here. Its body, including any error it throws, only
                // runs when the sequence is enumerated.
                var discoveredRoutes = DiscoverConventionalRoutesForApplication(context);
                _discoveredRouteRepository.AddRoutes(discoveredRoutes);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Coverage - Error getting conventional routes");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// With a null build context or no descriptor provider, this yields an empty sequence
        /// instead of throwing.
        /// </summary>
        public IEnumerable<DiscoveredRouteItem> DiscoverConventionalRoutesForApplication(IApplicationBuildContext buildContext)
        {
            // The null-conditional call makes a null buildContext produce a null provider, which
            // is then handled by the check below.
            var actionDescriptorCollectionProvider = buildContext?.GetActionDescriptorCollectionProvider();

            if (actionDescriptorCollectionProvider == null)
            {
                Logger.Debug("Could not get the action descriptor provider. Conventional MVC routes will not be discovered.");
                yield break;
            }

            // Routes come out grouped by router, in the order the provider returns the routers.
            var routerMiddlewareInstances = _routerMiddlewareProvider.GetRouterMiddleware(buildContext.ApplicationBuilder);

            foreach (var router in routerMiddlewareInstances)
            {
                // The same descriptor provider is shared by every router.
                var discoveredRoutes = DiscoverConventionalRoutesMiddleware(actionDescriptorCollectionProvider, router);

                // Return the actual results that we discovered.
                foreach (var item in discoveredRoutes)
                {
                    yield return item;
                }
            }
        }
    }
}
