/*
 * Finds routes registered through ASP.NET Core's RouterMiddleware and records them for route
 * coverage. ProcessApplication gets the router middleware accessors from the build context,
 * flattens the per-middleware route lists, and passes them to the repository, logging and
 * swallowing any exception. Each middleware is examined only when its first argument is a
 * RouteCollection, and only Route entries whose target is a RouteHandler are kept. Each kept route
 * is stored with a normalized template that has a leading slash, its first allowed HTTP method
 * (GET by default), and a source location when the handler's delegate can be reached.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Framework;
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

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    public class MiddlewareRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(MiddlewareRoutesDiscoverer));

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IRouteTargetAccessorFactory _routeTargetAccessorFactory;
        private readonly IRouteHandlerRequestDelegateAccessorFactory _routeHandlerRequestDelegateAccessorFactory;
        private readonly IMvcRouteTemplateNormalizer _mvcRouteTemplateNormalizer;

        public int Order => 0;

        public MiddlewareRoutesDiscoverer(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IRouteTargetAccessorFactory routeTargetAccessorFactory,
            IRouteHandlerRequestDelegateAccessorFactory routeHandlerRequestDelegateAccessorFactory,
            IMvcRouteTemplateNormalizer mvcRouteTemplateNormalizer)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _routeTargetAccessorFactory = routeTargetAccessorFactory;
            _routeHandlerRequestDelegateAccessorFactory = routeHandlerRequestDelegateAccessorFactory;
            _mvcRouteTemplateNormalizer = mvcRouteTemplateNormalizer;
        }

        public Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            Logger.Debug($"Discovering middleware routes.");

            try
            {
                var discoveredRoutes = GetMiddlewareRoutes(context);

                _discoveredRouteRepository.AddRoutes(discoveredRoutes);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Coverage - Error getting middleware routes");
            }

            return Task.CompletedTask;
        }

        public IEnumerable<DiscoveredRouteItem> GetMiddlewareRoutes(IApplicationBuildContext buildContext)
        {
            var middlewareAccessors = buildContext.GetRouterMiddleware();

            // SelectMany is lazy, so ProcessRouterMiddleware runs only as the returned sequence is
            // enumerated, not when this method returns.
            return middlewareAccessors.SelectMany(ProcessRouterMiddleware);
        }

        private List<DiscoveredRouteItem> ProcessRouterMiddleware(IMiddlewareAccessor routerMiddlewareAccessor)
        {
            var routeList = new List<DiscoveredRouteItem>();

            // A null accessor contributes an empty list rather than failing the whole SelectMany.
            if (routerMiddlewareAccessor == null)
            {
                return routeList;
            }

            var middlewareType = routerMiddlewareAccessor.Type;

            // The middleware type is matched by namespace and name strings rather than by a type
            // reference; any other middleware yields no routes.
            if (middlewareType == null ||
                middlewareType.Namespace != "Microsoft.AspNetCore.Builder" ||
                middlewareType.Name != "RouterMiddleware" ||
                routerMiddlewareAccessor.Args == null)
            {
                return routeList;
            }

            if (routerMiddlewareAccessor.Args.Length < 1 ||
                !(routerMiddlewareAccessor.Args[0] is RouteCollection mvcRouteCollection))
            {
                return routeList;
            }

            // Routes are walked by index through Count and the indexer.
            for (var i = 0; i < mvcRouteCollection.Count; i++)
            {
                // Each route has its own try block, so one failing route is logged and skipped
                // while the rest are still collected.
                try
                {
                    // Entries in the collection that are not Route instances, such as other
                    // IRouter kinds, are skipped.
                    if (!(mvcRouteCollection[i] is Route route))
                    {
                        continue;
                    }

                    var routeTargetAccessor = _routeTargetAccessorFactory.Create(route);
                    if (!routeTargetAccessor.IsFullyBound)
                    {
                        continue;
                    }

                    var target = routeTargetAccessor.Target;

                    var targetType = target?.GetType();
                    // A null target gives a null type, whose namespace cannot equal the expected
                    // string, so such a route is skipped here.
                    if (targetType?.Namespace != "Microsoft.AspNetCore.Routing" ||
                        targetType?.Name != "RouteHandler")
                    {
                        continue;
                    }

                    // A null RouteTemplate is parsed as an empty template instead of being passed
                    // to TemplateParser as null.
                    var routeTemplate = route.RouteTemplate ?? string.Empty;

                    var parsedRouteTemplate = TemplateParser.Parse(routeTemplate);
                    var normalizedTemplate = _mvcRouteTemplateNormalizer.Normalize(parsedRouteTemplate);

                    // The normalized template has no leading slash, so one is added; for example,
                    // a normalizer result of "api/items" becomes "/api/items".
                    var normalizedInputTemplate = $"/{normalizedTemplate}";

                    var httpMethodConstraint = route.Constraints.Values.OfType<HttpMethodRouteConstraint>().FirstOrDefault();

                    // Only the first HttpMethodRouteConstraint and its first allowed method are
                    // used, so a constraint allowing POST and PUT records just POST. A route with
                    // no such constraint is recorded as GET.
                    var httpMethod = httpMethodConstraint?.AllowedMethods.FirstOrDefault() ?? "GET";
                    var locationInfo = "Unknown";

                    // The location stays "Unknown" unless the handler's request delegate accessor
                    // is fully bound.
                    var requestDelegateAccessor = _routeHandlerRequestDelegateAccessorFactory.Create(target);
                    if (requestDelegateAccessor.IsFullyBound)
                    {
                        locationInfo = RequestDelegateHelper.GetLocationInformation(requestDelegateAccessor.Target);
                    }

                    // The display name combines location and template, for example "Middleware in
                    // Unknown: /api/items"; the same template is also stored as the route's path.
                    routeList.Add(new DiscoveredRouteItem($"Middleware in {locationInfo}: {normalizedInputTemplate}", "ASP.NET Core MVC", httpMethod, normalizedInputTemplate));
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Coverage - Skipping discovered route due to unexpected error");
                }
            }

            return routeList;
        }
    }
}
