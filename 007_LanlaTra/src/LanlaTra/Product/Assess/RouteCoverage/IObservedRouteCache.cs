using System.Collections.Generic;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public interface IObservedRouteCache
    {
        bool AddRouteToCache(ObservedRouteCacheItem route);
        List<ObservedRouteCacheItem> GetCachedRoutes();
    }
}
