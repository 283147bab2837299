using System;
using System.IO;
using System.Linq;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery;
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
    }
}
