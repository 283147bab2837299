using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Routing;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc;
using LanlaTra.AspNet.RouteCoverage;
using LanlaTra.Instrumentation.Tests;
using LanlaTra.Product.Assess.RouteCoverage;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.RouteCoverage
{
    /// <summary>
    /// MVC route discovery of the ASP.NET agent: the System.Web route table's templates become the
    /// URLs of the controllers' actions.
    /// </summary>
    public class MvcRouteDiscoveryTests
    {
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
}
