using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Routing;
using System.Web.Services;
using Autofac;
using DalteNo.Autofac;
using LanlaTra.AspNet;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc;
using LanlaTra.AspNet.RouteCoverage;
using LanlaTra.Instrumentation.Tests;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTraNetFramework.Framework;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.RouteCoverage
{
    /// <summary>
    /// Route discovery of the ASP.NET agent: ASMX services named by the site's .asmx files, and
    /// MVC actions through the System.Web route table.
    /// </summary>
    public class RouteCoverageTests : IDisposable
    {
        private readonly string _app = Path.Combine(Path.GetTempPath(), "routes-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public RouteCoverageTests() => Directory.CreateDirectory(_app);

        public void Dispose() => Directory.Delete(_app, true);

        private sealed class Module : TelrarioHttpModule
        {
            public void ConfigureContainer(ContainerBuilder builder) => Configure(builder);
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
            new Module().ConfigureContainer(builder);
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
        public void MvcRouteTemplatesBecomeTheUrlsOfTheControllersActions()
        {
            var conventional = new Route("{controller}/{action}", null);
            var direct = new Route("orders/{id}", null)
            {
                DataTokens = new RouteValueDictionary { { "MS_DirectRouteActions", new object[] { new ActionDescriptor(typeof(ShopController).GetMethod("Order")) } } }
            };
            RouteTable.Routes.Add(conventional);
            RouteTable.Routes.Add(direct);
            try
            {
                var patterns = new SystemWebMvcRoutePatternParser(new TestConfiguration(new Dictionary<string, object>()))
                    .GetRoutePatterns(new Assembly[] { new MvcAssembly() });
                var routes = new MvcDiscoveredRouteParser(new RouteSignatureBuilder(), new MvcUrlPredictor())
                    .GetRoutes(new ShopControllers(), patterns);

                var shop = typeof(ShopController).FullName;
                Assert.Equal(
                    new[] { ($"{shop}.Index()", "GET", "/Shop/Index"), ($"{shop}.Order(System.Int32 id)", "GET", "/orders/{id}") },
                    routes.Select(r => (r.Signature, r.Verb, r.Url)).OrderBy(r => r.Signature));
            }
            finally
            {
                RouteTable.Routes.Remove(conventional);
                RouteTable.Routes.Remove(direct);
            }
        }

        private sealed class ShopControllers : IMvcControllerSelector
        {
            public IEnumerable<Type> GetControllerTypes() => new[] { typeof(ShopController) };
        }

        /// <summary>
        /// System.Web.Mvc 5 is not served (Mono ships MVC 3, which lacks IMethodInfoActionDescriptor):
        /// this stands in for the two System.Web.Mvc types the parser looks up by name.
        /// </summary>
        private sealed class MvcAssembly : Assembly
        {
            public override AssemblyName GetName() => new AssemblyName("System.Web.Mvc");

            public override AssemblyName GetName(bool copiedName) => GetName();

            public override Type GetType(string name) => GetType(name, false, false);

            public override Type GetType(string name, bool throwOnError, bool ignoreCase) =>
                name == "System.Web.Mvc.RouteCollectionExtensions+IgnoreRouteInternal" ? typeof(IgnoreRouteInternal)
                : name == "System.Web.Mvc.IMethodInfoActionDescriptor" ? typeof(IMethodInfoActionDescriptor)
                : null;
        }

        private sealed class IgnoreRouteInternal : Route
        {
            public IgnoreRouteInternal() : base("", null) { }
        }

        public interface IMethodInfoActionDescriptor
        {
            MethodInfo MethodInfo { get; }
        }

        private sealed class ActionDescriptor : IMethodInfoActionDescriptor
        {
            public ActionDescriptor(MethodInfo methodInfo) => MethodInfo = methodInfo;
            public MethodInfo MethodInfo { get; }
        }
    }

    public class ShopController
    {
        public string Index() => "shop";

        public string Order(int id) => "order " + id;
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
