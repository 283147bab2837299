using LanlaTra.Product.Assess.RouteCoverage;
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

        [Fact]
        public void ObservedRouteIsCountedOncePerReportingPeriod()
        {
            var cache = new ObservedRouteCache();

            Assert.True(cache.AddRouteToCache(new ObservedRouteCacheItem("/cart/add", "Shop.Cart.Add(System.Int32 id)", "POST", null)));
            Assert.False(cache.AddRouteToCache(new ObservedRouteCacheItem("/cart/add", "Shop.Cart.Add(System.Int32 id)", "POST", null)));

            Assert.Single(cache.GetCachedRoutes());
            Assert.True(cache.AddRouteToCache(new ObservedRouteCacheItem("/cart/add", "Shop.Cart.Add(System.Int32 id)", "POST", null)));
        }
    }
}
