using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// State maintained for the CAssess product for each thread.
    /// </summary>
    public interface IAssessContext
    {
        /// <summary>
        /// A tracepoint map that is used to aggregate finding JSON locally.
        ///
        /// There's no locking around this map due to the request being single
        /// threaded the vast majority of the time.
        ///
        /// However, when using the CAssess product the background threads which
        /// materialize and try to persist the instances to the Server, could
        /// cause the same instance to be modified (and persisted) at the same
        /// time. This is fine since each tracepoint captures it's position in
        /// the input and when that input is scanned again, we will overwrite
        /// the tracepoint in the map. This way, we can catch when there have
        /// been multiple vulns find in the same user input at the same time.
        ///
        /// This will have to be revisited once we start thinking about having
        /// multiple propagation events for the same instance.
        /// </summary>
        ITraceMap TraceMap { get; }

        /// <summary>
        /// Registry of input sources that are created during the service
        /// harvester stage. In particular, we're counting the usage of certain
        /// API's that the service supports in the target application so all
        /// uses of that API get tagged with source.
        /// </summary>
        ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; }

        /// <summary>
        /// Get a new unique event identifier.
        /// </summary>
        /// <returns>a unique event identifier</returns>
        long GetNewEventId();

        /// <summary>
        /// Indicates whether the current execution flow is inside an specific
        /// scope.
        /// </summary>
        /// <remarks>
        /// Leveraging multithreading nature of the agent in combination with
        /// the ability that the agent has to set this flag, to specific
        /// scopes, we are able to disable spawning threads while being inside
        /// these scopes. This was introduced specifically for handling
        /// sanitizers like
        /// <see cref="Utilities.Encoder.AntiXssEncoder.AntiXssEncoderHelper.EncodeStringAssessmentTask"/>
        /// where they are not multithread safe and could fail for concurrent usage.
        /// </remarks>
        bool IsInsidePropagatorScope { get; set; }
    }
}
