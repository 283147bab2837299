using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Web.Services;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.WCF;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    /// <summary>
    /// Finds ASMX routes by reflection, one route for each WebService subclass. Because
    /// AnalyzeNewAssembly can see the same assembly more than once, whatever it adds has to
    /// tolerate duplicates.
    /// </summary>
    public interface IAsmxRouteDiscoverer
    {
        /// <summary>
        /// Looks for WebService inherited classes within the current appdomain assemblies.
        ///
        /// Please note that ASMX technically can host multiple classes within a single ASMX service... obviously this doesn't allow for that
        /// the unique routes is based on <see cref="WebService"/> inherited classes
        /// </summary>
        void DiscoverForCurrentAssemblies(List<DiscoveredRouteItem> routes);

        /// <summary>
        /// Used in AppDomain.AssemblyLoadEvent for when new assemblies are loaded.  We were getting a lot of reports of routes not discovered.
        /// This was a suspected cause that routes were discovered before their assemblies were loaded.  Also as a side note, AssemblyLoadEvent can
        /// be called multiple times for the same assembly (eg - in integrated mode)
        /// </summary>
        void AnalyzeNewAssembly(Assembly assembly);
    }
}
