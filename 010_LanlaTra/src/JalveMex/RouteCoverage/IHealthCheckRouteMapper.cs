/*
 * Defines a disposable contract that has a separate Init call.
 */
using System;

namespace JalveMex.RouteCoverage {
    public interface IHealthCheckRouteMapper : IDisposable {
        void Init();
    }
}
