using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using Common.Logs.Metadata;
    using Common.Shims;
    using Common.Conventions;
    using Common;
    using Hosting;
    using Services;
    using Sensors.Assess;
    using Instrumentation.ConfigSources;
    using Instrumentation.Policy;
    using Product.Analysis.SpecialSource;

    /// <summary>
    /// Finds .aspx page routes under the given path, limited to the listed directories.
    /// </summary>
    public interface IAspxRouteDiscoverer
    {
        IEnumerable<DiscoveredRouteItem> Find(string path, IReadOnlyList<string> directories);
    }
}
