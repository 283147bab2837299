using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Diagnostics;
using LanlaTra.Model;
using System.Collections.Generic;

namespace LanlaTra.Tray
{
    /// <summary>
    /// Decorator for extending the functionality of <see cref="IObservedRouteReporter"/> implementations used in the agent explorer scenario
    /// </summary>
    internal class AgentExplorerObservedRouteReporterDecorator : IObservedRouteReporter
    {
        private readonly IObservedRouteReporter _reporter;
        private readonly AgentExplorerStatistics _agentExplorerStatistics;
        
        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="reporter">The <see cref="IObservedRouteReporter"/> being decorated</param>
        /// <param name="agentExplorerStatistics">The statistics object used to track agent explorer metrics</param>
        public AgentExplorerObservedRouteReporterDecorator(IObservedRouteReporter reporter, AgentExplorerStatistics agentExplorerStatistics)
        {
            _reporter = reporter;
            _agentExplorerStatistics = agentExplorerStatistics;
        }


        /// <summary>
        ///  Records a valid, coverable resource hit to the Telrario Application ID
        /// </summary>
        /// <param name="validCoverageUri"></param>
        /// Validated Uri representing a valid coverable resource
        /// <returns></returns>
        public void RecordRouteCoverageEvent(string validCoverageUri, string routeSignature, string method, string sessionId, List<EventSourceDTO> eventSources)
        {
            // The statistics update sits in a finally block, so a route is counted for the
            // explorer even when the wrapped reporter throws; the exception still propagates to
            // the caller afterwards.
            try
            {
                // Forward every argument unchanged so the decorated reporter behaves as if called
                // directly.
                _reporter.RecordRouteCoverageEvent(validCoverageUri, routeSignature, method, sessionId, eventSources);
            }
            finally
            {

                // Only the URI and method are counted; the route signature, session and event
                // sources are not passed to the statistics.
                _agentExplorerStatistics.Assess.RouteObserved(validCoverageUri, method);
            }

        }
    }
}
