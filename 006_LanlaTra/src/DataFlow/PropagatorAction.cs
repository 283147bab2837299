/*
 * Runs one data-flow rule as a fixed pipeline of pluggable steps. It selects the target, checks a
 * pre-lookup cancel condition, fetches the traces of the rule's sources, checks a pre-creation
 * cancel condition, creates traces, and finally writes them into the trace map. A fresh
 * TrackingContext on each call carries the previous traces and any new trace from the lookup,
 * through creation, to the map update. Each step can end the pipeline early, and the map is
 * updated only when the trace creator reports success.
 */
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Model.TagCommands;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow
{
	public class PropagatorAction : IDataFlowAction
	{
		private readonly SensorsInitState _sensorState;
		private readonly IAssessContext _assessContext;
		private readonly DataFlowRule _rule;
		private readonly SelectTargetDelegate _selectTarget;
		private readonly ITraceCreator _traceCreator;
		private readonly IBeforeTraceLookupCondition _beforeLookupCondition;
		private readonly IBeforeCreateTraceCondition _createTraceCondition;
		private readonly IPropagatorTraceMapUpdater _traceMapUpdater;
		private readonly ITraceLookup _traceLookup;

		public PropagatorAction(DataFlowRule rule, IAssessContext assessContext, SensorsInitState sensorState,
			SelectTargetDelegate selectTarget,
			IBeforeTraceLookupCondition beforeCondition,
			ITraceLookup traceLookup,
			IBeforeCreateTraceCondition beforeCreateTrace,
			ITraceCreator traceCreator,
			IPropagatorTraceMapUpdater traceMapUpdater)
		{
			_sensorState = sensorState;
			_assessContext = assessContext;
			_rule = rule;

			_selectTarget = selectTarget;
			_beforeLookupCondition = beforeCondition;
			_traceLookup = traceLookup;
			_createTraceCondition = beforeCreateTrace;
			_traceCreator = traceCreator;
			_traceMapUpdater = traceMapUpdater;
		}

		public void Execute(ref DataFlowContext context)
		{
			var target = _selectTarget(ref context);

			if (_beforeLookupCondition.ShouldCancelPropagation(ref context, target, _rule.Sources))
				return;

			TrackingContext tracking = new TrackingContext();
			// A false result means no usable source traces were found, so nothing propagates.
			if (!_traceLookup.GetPreviousTraces(_rule.Sources, ref context, ref tracking, _assessContext))
				return;

			if (_createTraceCondition.ShouldCancelPropagation(ref context, target, tracking.PreviousTraces))
				return;

			if (_traceCreator.CreateTraces(ref context, ref tracking, _rule, target, _assessContext, _sensorState))
				_traceMapUpdater.UpdateTraceMap(ref tracking, target, _assessContext);
		}
	}
}
