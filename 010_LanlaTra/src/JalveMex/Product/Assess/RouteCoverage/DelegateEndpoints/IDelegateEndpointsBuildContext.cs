/*
 * Declares a DelegateEndpointsBuilt event carrying DelegateEndpointsContextEventArgs, plus a
 * parameterless SignalDelegateEndpointsBuilt method for implementers.
 */
using System;

namespace JalveMex.Product.Assess.RouteCoverage.DelegateEndpoints
{
    public interface IDelegateEndpointsBuildContext
    {
        event EventHandler<DelegateEndpointsContextEventArgs> DelegateEndpointsBuilt;

        void SignalDelegateEndpointsBuilt();
    }
}
