using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.RouteCoverage
{
	public class ObservedRouteCache : IObservedRouteCache
	{
		/// <summary>
		/// A cache of routes that were observed since the last stats reporting event.
		/// NOTE: We have to clear this after sending the observations to the service.
		/// </summary>
		private ConcurrentDictionary<ObservedRouteCacheItem, byte> _observedRouteCache = new ConcurrentDictionary<ObservedRouteCacheItem, byte>();

		/// <summary>
		/// Returns false when an equal route is already cached, so duplicates are counted once per
		/// reporting period.
		/// </summary>
		public bool AddRouteToCache(ObservedRouteCacheItem route)
		{
			return _observedRouteCache.TryAdd(route, 0);
		}

		public List<ObservedRouteCacheItem> GetCachedRoutes()
		{
			// Swapping in a fresh dictionary hands back the old batch; an add racing with the swap
			// may land in the old one after Keys is read and be lost.
			var result = _observedRouteCache;
			
			// Clear the dictionary
			_observedRouteCache = new ConcurrentDictionary<ObservedRouteCacheItem, byte>();

			return result.Keys.ToList();
		}
	}
}
