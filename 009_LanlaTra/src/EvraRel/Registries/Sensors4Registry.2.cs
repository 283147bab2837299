/*
 * Registers route discoverers. The shared helper adds the common ones and yields framework names,
 * and two of those names also get a framework-specific singleton discoverer.
 */
using LanlaTra.RouteCoverage;
using DalteNo.DryIoc.Extensions;
using EvraRel.RouteCoverage;
using LanlaTraNetFramework.RouteCoverage;
using DryIoc;

namespace EvraRel.Registries
{
    public partial class Sensors4Registry : IContainerRegistry
    {
        private static void AddRouteDiscoverers(DryIoc.IRegistrator container)
        {
            foreach (var framework in RouteAnalysisHelper.RegisterCommonRouteDiscoverers(container))
            {
                // Any name other than these two matches no case and adds nothing here.
                switch (framework)
                {
                    case "ASP.NET MVC":
                        container.Register<IRouteDiscoverer, MvcRouteDiscoverer>(Reuse.Singleton);
                        break;
                    case "ASP.NET Web Api":
                        container.Register<IRouteDiscoverer, WebApiRouteDiscoverer>(Reuse.Singleton);
                        break;
                }
            }
        }
    }
}
