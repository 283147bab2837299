/*
 * Runs one data-flow rule as a pipeline. It picks the target, checks the before-lookup conditions,
 * finds previous traces for the rule's sources, checks the before-create conditions, creates the
 * new traces and records them in the trace map. Each stage is a pluggable object passed to the
 * constructor. Any stage can stop the run, and then no later stage runs.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow.Propagator.Creators;
using LanlaTra.Sensors.DataFlow.Propagator.Lookups;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
      /// Handles tracing inputs to outputs
      /// </summary>
  public class PropagatorAction : IDataFlowAction
  {
    private readonly IAssessContext _assessContext;
    private readonly DataFlowRule _rule;
    private readonly SelectTargetDelegate _selectTargetDelegate;
    private readonly IBeforeTraceLookupCondition _beforeLookupPropagation;
    private readonly ITraceLookup _traceLookup;
    private readonly IBeforeCreateTraceCondition _beforeCreateTrace;
    private readonly ITraceCreator _traceCreator;
    private readonly IPropagatorTraceMapUpdater _traceMapUpdater;

    public PropagatorAction(DataFlowRule rule,
      IAssessContext assessContext,
      SelectTargetDelegate selectTarget,
      IBeforeTraceLookupCondition beforeCondition,
      ITraceLookup traceLookup,
      IBeforeCreateTraceCondition beforeCreateTrace,
      ITraceCreator traceCreator,
      IPropagatorTraceMapUpdater traceMapUpdater)
    {
      _assessContext = assessContext;
      _rule = rule;
      _selectTargetDelegate = selectTarget;
      _beforeLookupPropagation = beforeCondition;
      _traceLookup = traceLookup;
      _beforeCreateTrace = beforeCreateTrace;
      _traceCreator = traceCreator;
      _traceMapUpdater = traceMapUpdater;
    }

    public void Execute(ref DataFlowContext context)
    {
      // The target is chosen first, so both condition stages see the same object that the trace
      // map is later keyed by.
      object target = _selectTargetDelegate(ref context);

      TrackingContext tracking;

      if (_beforeLookupPropagation.ShouldCancelPropagation(ref context, target, _rule.Sources))
        return;

      tracking = default;

      if (_traceLookup.GetPreviousTraces(_rule.Sources, ref context, ref tracking, _assessContext))
      {
        // PreviousTraces is non-null here because the lookup returned true; create conditions that
        // read previousTraces[0] depend on this.
        if (_beforeCreateTrace.ShouldCancelPropagation(ref context, target, tracking.PreviousTraces))
          return;

        // The trace map is updated only when the creator reports success.
        if (_traceCreator.CreateTraces(ref context, ref tracking, _rule, target, _assessContext))
          _traceMapUpdater.UpdateTraceMap(ref tracking, target, _assessContext);
      }
    }
  }
}
