/*
 * Registers route discoverers in a DryIoc container according to the technology names returned by
 * RouteCoverageUtils.RetrieveTechnologies, and returns that same list to the caller.
 */
using System.Collections.Generic;

using DalteNo.Logs;
using LanlaTra.DependenyInjection;
using LanlaTra.RouteCoverage;
using DryIoc;

#pragma warning disable SA1600 // Elements should be documented

namespace LanlaTraNetFramework.RouteCoverage
{
    public static class RouteAnalysisHelper
    {
        public static List<string> RegisterCommonRouteDiscoverers(IRegistrator container)
        {
            var technologies = RouteCoverageUtils.RetrieveTechnologies();

            foreach (var technology in technologies)
            {
                // Names are matched exactly and case-sensitively; unmatched names register nothing
                // but are still returned. Each match adds a singleton IRouteDiscoverer
                // registration.
                switch (technology)
                {
                    case "WCF Service":
                        container.Register<IRouteDiscoverer, WcfRouteDiscoverer>(Reuse.Singleton);
                        break;
                    case "ASP.NET Web Forms":
                        container.Register<IRouteDiscoverer, WebFormsRouteDiscoverer>(Reuse.Singleton);
                        break;
                    // The same label AsmxRouteDiscoverer writes as the framework of its entries.
                    case "ASMX Web Service":
                        container.Register<IRouteDiscoverer, AsmxRouteDiscoverer>(Reuse.Singleton);
                        break;
                }
            }

            return technologies;
        }
    }
}
