using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage
{
    public partial class DiscoverWebApiRoutesJob
    {
        /// <summary>
        /// Explores the published Web API configuration with the derived ApiExplorer and turns each
        /// ApiDescription into a route; null when the explorer cannot be built or read.
        /// </summary>
        private List<DiscoveredRouteItem> DiscoverWebApiRoutes(object httpConfiguration, CancellationToken cancellationToken)
        {
            var systemWebHttpAsm = httpConfiguration.GetType().Assembly;
            Logger.Debug(() => "Coverage - Discovering WebApi routes with " + LogAssemblyDetails(systemWebHttpAsm));

            var explorerType = BuildDerivedApiExplorer(systemWebHttpAsm);
            if (explorerType == null)
            {
                return null;
            }

            var explorer = _objectAccessorFactory.Create<TelrarioApiExplorerAccessor>(Activator.CreateInstance(explorerType, httpConfiguration));
            var apiDescriptions = explorer?.ApiDescriptions;
            if (apiDescriptions == null)
            {
                return null;
            }

            var routes = new List<DiscoveredRouteItem>(apiDescriptions.Count);
            foreach (var route in apiDescriptions)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var controllerType = route?.ActionDescriptor?.ControllerDescriptor?.ControllerType;
                if (controllerType == null)
                {
                    continue;
                }

                // An action declared on a base controller is named for the derived controller.
                var signature = route.ActionDescriptor.MethodInfo?.Instance is MethodInfo methodInfo && methodInfo.DeclaringType == controllerType
                    ? _routeSignatureBuilder.CreateSignature(controllerType, methodInfo)
                    : GetSignatureFromBaseClass(controllerType, route);

                routes.Add(new DiscoveredRouteItem(signature, "ASP.NET Web Api", route.HttpMethod?.Method, CleanupRelativePath(route.RelativePath)));
            }

            return routes;
        }
    }
}
