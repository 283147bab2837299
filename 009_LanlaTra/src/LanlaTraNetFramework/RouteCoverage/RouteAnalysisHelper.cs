/*
 * Registers a singleton route discoverer in the DryIoc container for each recognised technology
 * name from RetrieveTechnologies, and returns that same list.
 */
using System.Collections.Generic;
using LanlaTra.RouteCoverage;
using DryIoc;
using static LanlaTraNetFramework.SensorsGlobals;

namespace LanlaTraNetFramework.RouteCoverage
{
	public static class RouteAnalysisHelper
	{
		public static List<string> RegisterCommonRouteDiscoverers(IRegistrator container)
		{
			var technologies = RouteCoverageUtils.RetrieveTechnologies();

			foreach (var technology in technologies)
			{
				// Names that match no case are skipped here but still appear in the returned list;
				// "ASMX Web Service" is the same label AsmxRouteDiscoverer puts on its routes.
				switch (technology)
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

			return technologies;
		}
	}
}
