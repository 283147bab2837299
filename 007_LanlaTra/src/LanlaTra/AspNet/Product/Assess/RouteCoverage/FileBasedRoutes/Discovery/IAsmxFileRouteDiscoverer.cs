using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.Data.SqlTypes;
    using Common;
    using Common.Shims;
    using Common.Conventions;
    using Common.Logs.Metadata;
    using Hosting;
    using Sensors.Assess;
    using Instrumentation.ConfigSources;
    using Instrumentation.Policy;
    using Product.Analysis.SpecialSource;


    /// <summary>
    /// Finds .asmx routes from files on disk; the reflection-based search lives in
    /// IAsmxRouteDiscoverer.
    /// </summary>
    public interface IAsmxFileRouteDiscoverer
    {
        IEnumerable<DiscoveredRouteItem> Find(string path, IReadOnlyList<string> directories);
    }
}
