using LanlaTra.Model;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public interface IObservedRouteReporter
    {
        void RecordRouteCoverageEvent(string validCoverageUri, string routeSignature, string method, string sessionId, List<EventSourceDTO> eventSources);
    }
}
