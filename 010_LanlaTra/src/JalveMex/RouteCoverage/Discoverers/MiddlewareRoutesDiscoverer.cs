/*
 * Finds routes registered through RouterMiddleware and records them as "ASP.NET Core MVC" routes.
 * GetMiddlewareRoutes gets middleware accessors for the application builder and flattens what
 * ProcessRouterMiddleware extracts from each one. Only RouterMiddleware holding a RouteCollection
 * is used, and within it only Route entries whose target is a RouteHandler. Each item is built
 * from the normalized template, the first allowed HTTP method and the handler's location. Errors
 * are caught per route and again around the whole discovery.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Constraints;
using Microsoft.AspNetCore.Routing.Template;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.RouteCoverage.Discoverers
{
    public class MiddlewareRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(MiddlewareRoutesDiscoverer));

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IRouterMiddlewareProvider _routerMiddlewareProvider;
        private readonly IRouteTargetAccessorFactory _routeTargetAccessorFactory;
        private readonly IRouteHandlerRequestDelegateAccessorFactory _routeHandlerRequestDelegateAccessorFactory;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;

        public int Order => 0;

        public MiddlewareRoutesDiscoverer(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IRouterMiddlewareProvider routerMiddlewareProvider,
            IRouteTargetAccessorFactory routeTargetAccessorFactory,
            IRouteHandlerRequestDelegateAccessorFactory routeHandlerRequestDelegateAccessorFactory,
            IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _routerMiddlewareProvider = routerMiddlewareProvider;
            _routeTargetAccessorFactory = routeTargetAccessorFactory;
            _routeHandlerRequestDelegateAccessorFactory = routeHandlerRequestDelegateAccessorFactory;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
        }

        public Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            Logger.Debug("Discovering middleware routes.");

            try
            {
                // GetMiddlewareRoutes returns a deferred SelectMany, so the per-middleware work
                // runs only when the sequence is enumerated. Because AddRoutes sits inside this
                // try, errors raised while AddRoutes enumerates the sequence are caught here as
                // well.
                var discoveredRoutes = GetMiddlewareRoutes(context);
                _discoveredRouteRepository.AddRoutes(discoveredRoutes);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Coverage - Error getting middleware routes");
            }

            return Task.CompletedTask;
        }

        public IEnumerable<DiscoveredRouteItem> GetMiddlewareRoutes(IApplicationBuildContext buildContext)
        {
            // Find all middleware.
            var routerMiddleware = _routerMiddlewareProvider.GetRouterMiddleware(buildContext.ApplicationBuilder);

            // Find those middleware which are RouterMiddleware.
            var discoveredRouterMiddlewareRoutesLookup = routerMiddleware
                .SelectMany(ProcessRouterMiddleware);

            return discoveredRouterMiddlewareRoutesLookup;
        }

        /// <summary>
        /// Returns an empty list, never null, for every case it does not recognize, so SelectMany
        /// can flatten the results without null checks.
        /// </summary>
        private List<DiscoveredRouteItem> ProcessRouterMiddleware(IMiddlewareAccessor routerMiddlewareAccessor)
        {
            var discoveredRouterMiddlewareRoutes = new List<DiscoveredRouteItem>();

            if (routerMiddlewareAccessor is null)
            {
                return discoveredRouterMiddlewareRoutes;
            }

            var type = routerMiddlewareAccessor.Type;
            // The middleware is matched by namespace and name strings rather than by type, so only
            // Microsoft.AspNetCore.Builder.RouterMiddleware passes.
            if (type is null ||
                type.Namespace != "Microsoft.AspNetCore.Builder" ||
                type.Name != "RouterMiddleware")
            {
                return discoveredRouterMiddlewareRoutes;
            }

            // The accessor's first argument must be a RouteCollection. A null value or any other
            // kind of argument yields no routes.
            if (!(routerMiddlewareAccessor.Args[0] is RouteCollection routeCollection))
            {
                return discoveredRouterMiddlewareRoutes;
            }

            for (int i = 0; i < routeCollection.Count; i++)
            {
                // Each route is handled in its own try, so a failing entry is logged as a warning
                // and skipped while later entries are still processed.
                try
                {
                    if (!(routeCollection[i] is Route route))
                    {
                        continue;
                    }

                    var routeTargetAccessor = _routeTargetAccessorFactory.Create(route);
                    if (!routeTargetAccessor.IsFullyBound)
                    {
                        continue;
                    }

                    var target = routeTargetAccessor.Target;
                    var routerType = target?.GetType();

                    // The target must be exactly Microsoft.AspNetCore.Routing.RouteHandler. Routes
                    // that point at other routers, or whose target is null, are skipped.
                    if (routerType is null ||
                        routerType.Namespace != "Microsoft.AspNetCore.Routing" ||
                        routerType.Name != "RouteHandler")
                    {
                        continue;
                    }

                    // A null template is replaced by an empty string. Parse then receives "", and
                    // the route is published as "/" followed by whatever the normalizer returns
                    // for an empty template.
                    var routeTemplateString = route.RouteTemplate;
                    if (routeTemplateString is null)
                    {
                        routeTemplateString = string.Empty;
                    }
                    var routeTemplate = TemplateParser.Parse(routeTemplateString);

                    var normalizedRoute = _mvcRouteTemplateNormalizer.Normalize(routeTemplate);
                    var publicFacingRoute = $"/{normalizedRoute}";

                    var constraint = route.Constraints.Values
                        .OfType<HttpMethodRouteConstraint>()
                        .FirstOrDefault();

                    // Only the first HttpMethodRouteConstraint counts, and only its first allowed
                    // method is used. A constraint allowing POST and PUT gives "POST", and a route
                    // with no such constraint defaults to "GET".
                    var httpMethod = constraint?.AllowedMethods.FirstOrDefault() ?? "GET";

                    // The handler stays "Unknown" when the RouteHandler's request delegate cannot
                    // be bound. Otherwise RequestDelegateHelper supplies its location text, which
                    // appears in the display name "Middleware in {handler}: {route}".
                    var handler = "Unknown";
                    var handlerRequestDelegateAccessor = _routeHandlerRequestDelegateAccessorFactory.Create(target);
                    if (handlerRequestDelegateAccessor.IsFullyBound)
                    {
                        handler = RequestDelegateHelper.GetLocationInformation(handlerRequestDelegateAccessor.Target);
                    }

                    discoveredRouterMiddlewareRoutes.Add(
                        new DiscoveredRouteItem(
                            $"Middleware in {handler}: {publicFacingRoute}",
                            "ASP.NET Core MVC",
                            httpMethod,
                            publicFacingRoute));
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Coverage - Skipping discovered route due to unexpected error");
                }
            }
            return discoveredRouterMiddlewareRoutes;
        }
    }
}
