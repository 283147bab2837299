using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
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
    using Sensors.Assess;
    using Instrumentation.ConfigSources;
    using Instrumentation.Policy;
    using Product.Analysis.SpecialSource;

    /// <summary>
    /// Finds .ashx handler routes under the given path, limited to the listed directories.
    /// </summary>
    public interface IAshxRouteDiscoverer
    {
        IEnumerable<DiscoveredRouteItem> Find(string path, IReadOnlyList<string> directories);
    }
}
