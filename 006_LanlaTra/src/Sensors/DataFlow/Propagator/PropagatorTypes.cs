/*
 * Defines the propagator's extension points: a delegate that selects the target, a trace-map
 * update hook, and two cancellation checks.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
    public delegate object SelectTargetDelegate(ref DataFlowContext context);

    public interface IPropagatorTraceMapUpdater
    {
        void UpdateTraceMap(ref TrackingContext tracking, object target, IAssessContext assessContext);

    }

    /// <summary>
    /// Unlike IBeforeTraceLookupCondition, this check receives the list of previous traces rather
    /// than the source pointers.
    /// </summary>
    public interface IBeforeCreateTraceCondition
    {
        bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces);
    }

    public interface IBeforeTraceLookupCondition
    {
        bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources);
    }
}
