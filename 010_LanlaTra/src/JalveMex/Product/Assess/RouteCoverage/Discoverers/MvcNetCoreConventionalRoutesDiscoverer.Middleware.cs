using System.Collections.Generic;
using System.Linq;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    public partial class MvcNetCoreConventionalRoutesDiscoverer
    {
        /// <summary>
        /// The routes of one router middleware (UseMvc): each of its routes that hands requests to
        /// MVC's route handler is a conventional route, and every controller action without an
        /// attribute route is reported under the conventional routes it matches.
        /// </summary>
        private IEnumerable<DiscoveredRouteItem> DiscoverConventionalRoutesMiddleware(IActionDescriptorCollectionProvider actionDescriptorCollectionProvider, IMiddlewareAccessor routerMiddlewareAccessor)
        {
            var routeCollection = routerMiddlewareAccessor.Args?.OfType<RouteCollection>().FirstOrDefault();
            if (routeCollection == null)
            {
                yield break;
            }

            var routeMatchers = new List<IMvcNetCoreConventionalRouteMatcher>();
            for (var i = 0; i < routeCollection.Count; i++)
            {
                if (routeCollection[i] is Route route &&
                    _routeTargetAccessorFactory.Create(route) is { IsFullyBound: true } target &&
                    target.Target?.GetType().Name == "MvcRouteHandler")
                {
                    routeMatchers.Add(new MvcNetCoreConventionalRouteMatcher(route, _mvcTemplateMatcherWrapperFactory, _mvcRouteTemplateNormalizer));
                }
            }

            if (routeMatchers.Count == 0)
            {
                yield break;
            }

            foreach (var actionDescriptor in actionDescriptorCollectionProvider.ActionDescriptors.Items.OfType<ControllerActionDescriptor>().Where(ad => ad.AttributeRouteInfo == null))
            {
                foreach (var discoveredRouteItem in _descriptionToRouteMapper.MapActionDescriptorToConventionalRoutes(actionDescriptor, routeMatchers))
                {
                    yield return discoveredRouteItem;
                }
            }
        }
    }
}
