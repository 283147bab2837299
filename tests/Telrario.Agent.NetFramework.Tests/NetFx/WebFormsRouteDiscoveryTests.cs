using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Services;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Wrappers;
using LanlaTra.AspNet;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTraNetFramework.Framework;
using Telrario.Agent.NetFramework.Tests.AspNet;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.NetFx
{
    /// <summary>
    /// Web Forms route discovery over .aspx files written to a temporary application folder.
    /// </summary>
    public class WebFormsRouteDiscoveryTests : IDisposable
    {
        private readonly string _app = Path.Combine(Path.GetTempPath(), "netfx-routes-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public WebFormsRouteDiscoveryTests() => Directory.CreateDirectory(_app);

        public void Dispose() => Directory.Delete(_app, true);

        [Fact]
        public void AspxPagesBecomeGetRoutesNamedByTheirClass()
        {
            File.WriteAllText(Path.Combine(_app, "Default.aspx"), "<%@ Page Language=\"C#\" Inherits=\"Site.DefaultPage\" %>\n<html></html>");
            File.WriteAllText(Path.Combine(_app, "Other.aspx"), "<%@ Page Language=\"C#\" %>\n<html></html>");
            File.WriteAllText(Path.Combine(_app, "notes.txt"), "not a page");

            var fileWrap = new FileWrap();
            var discoverer = new AspxRouteDiscoverer(new FileRepository(fileWrap, null), new AspNetDirectiveReader(fileWrap, new KeyValueParser()),
                new AspxDirectiveParser(new KeyValueParser()), new RouteUrlBuilder());

            var routes = discoverer.Find(_app, null).OrderBy(r => r.Url).ToList();

            Assert.Equal(new[] { "/Default.aspx", "/Other.aspx" }, routes.Select(r => r.Url));
            Assert.Equal(new[] { "Site.DefaultPage", "ASP.other_aspx" }, routes.Select(r => r.Signature));
            Assert.All(routes, r => Assert.Equal("GET", r.Verb));
        }

        /// <summary>The host's application folder, which System.Web gives only inside a hosted site.</summary>
        private sealed class SiteRuntime : IHttpRuntime
        {
            public SiteRuntime(string path) => AppDomainAppPath = path;
            public string AppDomainAppPath { get; }
            public string AppDomainAppVirtualPath => "/";
            public bool UsingIntegratedPipeline => true;
            public Version TargetFramework => new Version(4, 8);
            public Version IISVersion => null;
        }

        [Fact]
        public void AsmxFileOfTheSiteYieldsARouteForEachWebMethodOfItsService()
        {
            File.WriteAllText(Path.Combine(_app, "Calc.asmx"), $"<%@ WebService Language=\"C#\" Class=\"{typeof(CalcService).FullName}\" %>");

            // The container as TelrarioHostBuilder builds it for the module.
            var builder = new ContainerBuilder().WithTelrarioConventions();
            new HttpModuleRegistrations().ConfigureContainer(builder);
            builder.RegisterInstance<IHttpRuntime>(new SiteRuntime(_app));
            using (var container = builder.Build())
            {
                container.Resolve<IEnumerable<IDiscoverRoutesTask>>().OfType<WebFormsDiscoverRoutesTask>().Single().Init();

                // UnlistedService has no .asmx file and CalcService.Twice is no [WebMethod].
                var route = Assert.Single(container.Resolve<IDiscoveredRouteRepository>().GetUnreportedRoutes());
                Assert.Equal(typeof(CalcService).FullName + ".Add(System.Int32 a, System.Int32 b)", route.Signature);
                Assert.Equal(("ASMX Web Service", "POST", "/Calc.asmx"), (route.Framework, route.Verb, route.Url));
            }
        }

        [Fact]
        public void AspxPageWhoseTitleHoldsAnApostropheKeepsItsClass()
        {
            File.WriteAllText(Path.Combine(_app, "Default.aspx"), "<%@ Page Language=\"C#\" Title=\"Bob's page\" Inherits=\"Site.DefaultPage\" %>\n<html></html>");

            var fileWrap = new FileWrap();
            var discoverer = new AspxRouteDiscoverer(new FileRepository(fileWrap, null), new AspNetDirectiveReader(fileWrap, new KeyValueParser()),
                new AspxDirectiveParser(new KeyValueParser()), new RouteUrlBuilder());

            Assert.Equal("Site.DefaultPage", Assert.Single(discoverer.Find(_app, null)).Signature);
        }
    }

    [WebService]
    public class CalcService : WebService
    {
        [WebMethod]
        public int Add(int a, int b) => a + b;

        public int Twice(int a) => 2 * a;
    }

    [WebService]
    public class UnlistedService : WebService
    {
        [WebMethod]
        public void Ping()
        {
        }
    }
}
