/*
 * Collects conventional MVC controller routes and stores them in the discovered-route repository.
 * ProcessApplication does nothing under Azure Functions. Otherwise it builds a lazy sequence of
 * routes and passes it to the repository, logging and swallowing any exception. The sequence needs
 * the action descriptor collection provider from the build context and is empty without it. With
 * the provider, each router middleware accessor is passed to DiscoverConventionalRoutesMiddleware
 * along with the provider, and the results are yielded in middleware order.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Framework;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    public partial class MvcNetCoreConventionalRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(MvcNetCoreConventionalRoutesDiscoverer));

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IMvcNetCoreRouteMapper _descriptionToRouteMapper;
        private readonly IRouteTargetAccessorFactory _routeTargetAccessorFactory;
        private readonly IMvcTemplateMatcherWrapperFactory _mvcTemplateMatcherWrapperFactory;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        public int Order => 0;

        public MvcNetCoreConventionalRoutesDiscoverer(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IMvcNetCoreRouteMapper descriptionToRouteMapper,
            IRouteTargetAccessorFactory routeTargetAccessorFactory,
            IMvcTemplateMatcherWrapperFactory mvcTemplateMatcherWrapperFactory,
            IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer,
            IAzureFunctionsEnvironment azureFunctionsEnvironment)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _descriptionToRouteMapper = descriptionToRouteMapper;
            _routeTargetAccessorFactory = routeTargetAccessorFactory;
            _mvcTemplateMatcherWrapperFactory = mvcTemplateMatcherWrapperFactory;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        public Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            Logger.Debug($"Discovering controller conventional routes.");

            // Under Azure Functions the method returns a completed task at once, without reading
            // the build context or calling the repository.
            if (_azureFunctionsEnvironment.IsAzureFunctions)
            {
                return Task.CompletedTask;
            }

            try
            {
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
        /// This is an iterator, so the provider lookup and everything after it run only when the
        /// repository enumerates the sequence, not when ProcessApplication calls this method.
        /// </summary>
        private IEnumerable<DiscoveredRouteItem> DiscoverConventionalRoutesForApplication(IApplicationBuildContext buildContext)
        {
            var actionDescriptorCollectionProvider = buildContext.GetActionDescriptorCollectionProvider();
            if (actionDescriptorCollectionProvider == null)
            {
                Logger.Debug($"Could not get the action descriptor provider. Conventional MVC routes will not be discovered.");

                // A missing provider ends the sequence with no items, so the repository receives
                // an empty set of routes.
                yield break;
            }

            var routerMiddlewares = buildContext.GetRouterMiddleware();

            // Each middleware's routes are yielded in full before the next middleware is handled,
            // which keeps the pipeline's order in the output.
            foreach (var routerMiddlewareAccessor in routerMiddlewares)
            {
                var discoveredRoutes = DiscoverConventionalRoutesMiddleware(actionDescriptorCollectionProvider, routerMiddlewareAccessor);

                foreach (var discoveredRouteItem in discoveredRoutes)
                {
                    yield return discoveredRouteItem;
                }
            }
        }
    }
}
