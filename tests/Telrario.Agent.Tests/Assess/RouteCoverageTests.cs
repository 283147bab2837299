using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Product.Assess.RouteCoverage;
using static Telrario.TeamServer.Services.Commands.SendObservedRoute;
using Xunit;

namespace LanlaTra.Product.Assess.Tests
{
    /// <summary>
    /// Routes as the route coverage keeps them: one per signature, handed out for reporting once.
    /// </summary>
    [Collection("environment")]
    public class RouteCoverageTests
    {
        [Fact]
        public void DiscoveredRouteIsKeptAndReportedOncePerSignature()
        {
            var repository = new DiscoveredRouteRepository(AssessTestConfig.Create());

            repository.AddRoutes(new[] { new DiscoveredRouteItem("Shop.Cart.Add(System.Int32 id)", "ASP.NET Core MVC", "POST", "/cart/add") });
            repository.AddRoutes(new[] { new DiscoveredRouteItem("shop.cart.add(System.Int32 id)", "ASP.NET Core MVC", "POST", "/cart/add") });

            Assert.Equal(1, repository.GetRouteCount());
            Assert.Single(repository.GetUnreportedRoutes());
            Assert.Empty(repository.GetUnreportedRoutes());
        }

        /// <summary>
        /// The reporter the request end calls keeps each observed route once until the sending job
        /// takes the period's routes.
        /// </summary>
        [Fact]
        public void ObservedRouteIsCountedOncePerReportingPeriod()
        {
            var cache = new ObservedRouteCache();
            var reporter = new ObservedRouteReporter(cache);
            void Observe(string session) => reporter.RecordRouteCoverageEvent("/cart/add", "Shop.Cart.Add(System.Int32 id)", "POST", session,
                new List<EventSourceDTO> { new EventSourceDTO { SourceType = EventSourceType.Querystring, SourceName = "id" }, null });

            Observe("a");
            Observe("b");

            var route = Assert.Single(cache.GetCachedRoutes());
            Assert.Equal(new[] { new Source("id", "QUERYSTRING") }, route.EventSources);
            Observe("c");
            Assert.Single(cache.GetCachedRoutes());
        }
    }
}
