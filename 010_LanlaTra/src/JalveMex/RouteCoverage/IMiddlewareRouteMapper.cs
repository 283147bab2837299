/*
 * Contract for a disposable route mapper whose setup runs through Init.
 */
using System;

namespace JalveMex.RouteCoverage
{
	public interface IMiddlewareRouteMapper : IDisposable
	{
		void Init();
	}
}
