using System.Collections.Generic;
using System.Reflection;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Utilities;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    public partial class AsmxRouteDiscoverer
    {
        /// <summary>
        /// One POST route for each public instance [WebMethod] of every [WebService] class deriving
        /// from WebService that an .asmx file of the site names; the route takes that file's URL.
        /// </summary>
        private List<DiscoveredRouteItem> DiscoverRoutes(Assembly assembly)
        {
            var routes = new List<DiscoveredRouteItem>();
            foreach (var type in assembly.GetLoadableTypes())
            {
                if (!type.IsSubclassOf(WebServiceType) ||
                    type.GetCustomAttributes(WebServiceAttributeType, true).Length == 0 ||
                    !_asmxWebServiceList.TryGetValue(type.FullName, out var url))
                {
                    continue;
                }

                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (method.GetCustomAttributes(WebMethodAttributeType, true).Length == 0)
                    {
                        continue;
                    }

                    var signature = _routeSignatureBuilder.CreateSignature(type, method);
                    routes.Add(new DiscoveredRouteItem(signature, "ASMX Web Service", "POST", url));
                }
            }

            return routes;
        }
    }
}
