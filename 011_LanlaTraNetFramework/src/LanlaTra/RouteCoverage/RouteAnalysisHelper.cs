/*
 * Registers one route discoverer per technology name from RouteCoverageUtils.RetrieveTechnologies
 * in the DryIoc container as a singleton, then returns that same list of names.
 */
using LanlaTra.Product.Assess.RouteCoverage;
using System.Collections.Generic;
using DryIoc;
using LanlaTra.RouteCoverage;

namespace LanlaTra.RouteCoverage
{
    public static class RouteAnalysisHelper
    {
        public static List<string> RegisterCommonRouteDiscoverers(IRegistrator container)
        {
            var supportedTechnologies = RouteCoverageUtils.RetrieveTechnologies();

            foreach (var tech in supportedTechnologies)
            {
                // Names must match exactly. Unknown names register nothing but are still returned,
                // and each match adds another implementation under the IRouteDiscoverer service
                // type.
                switch (tech)
                {
                    case "ASP.NET Web Forms":
                        container.Register<IRouteDiscoverer, WebFormsRouteDiscoverer>(Reuse.Singleton);
                        break;
                    case "WCF Service":
                        container.Register<IRouteDiscoverer, WcfRouteDiscoverer>(Reuse.Singleton);
                        break;
                    case "ASMX Web Service":
                        container.Register<IRouteDiscoverer, AsmxRouteDiscoverer>(Reuse.Singleton);
                        break;
                }
            }
            return supportedTechnologies;
        }
    }
}
