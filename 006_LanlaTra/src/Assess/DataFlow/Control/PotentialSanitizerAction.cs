/*
 * Handles a call that may sanitize tainted input when no policy rule describes it. Execute checks
 * the signature and arguments and requires a non-empty string return value. It guesses string
 * parameters as sources and stops unless one of them is tracked. It then tags the return value
 * POTENTIAL_SANITIZED, builds a CONTROL event and a new trace that descends from the previous
 * traces, and stores that trace for the returned string. Only then is the call reported as a
 * SANITIZED potential control.
 */
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using NLog;
using System;

namespace LanlaTra.Assess.DataFlow.Control
{
    public class PotentialSanitizerAction : BasePotentialControl
    {
        /// <summary>
        /// The return value is the tag target; this one pointer is shared by every call.
        /// </summary>
        private static readonly DataPointer _target = new DataPointer("target", DataPointerType.RETURN);

        private readonly IAssessContext _assessContext;
        private readonly ITraceLookup _traceLookup;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IPropagatorTraceMapUpdater _traceMapUpdater;

        public PotentialSanitizerAction(
            IAssessContext assessContext,
            IRequestContext requestContext,
            NormalTraceLookup traceLookup,
            ISnapshotCreator snapshotCreator,
            SanitizerTraceMapUpdater traceMapUpdater) : base(requestContext)
        {
            _assessContext = assessContext;
            _traceLookup = traceLookup;
            _snapshotCreator = snapshotCreator;
            _traceMapUpdater = traceMapUpdater;
        }

        public override void Execute(string methodSig, ref DataflowContext context)
        {
            if (string.IsNullOrEmpty(methodSig))
            {
                Logging.LogVerbose(() => "Potential security control received null method sig from profiler. Stack:" + Environment.StackTrace);
                return;
            }
            if (context.ParamArray == null)
            {
                Logging.LogVerbose(() => "Potential security control does not have parameters. Stack:" + Environment.StackTrace);
                return;
            }

            //Certain data types may not implement tracked, such as boxed booleans
            var returnValue = context.ReturnObject as string;
            // Null, empty and non-string return values end the call here, so only a string result
            // can carry the new trace.
            if (string.IsNullOrEmpty(returnValue)) return;

            var sources = GetSourcesForMethod(ref context);    //Validators may specify more than 1 parameter, or write to a different parameter
            if (sources == null || sources.Length == 0) return;

            // Stops unless at least one guessed source already has previous traces.
            var tracking = _traceLookup.GetPreviousTraces(ref context, sources);
            if (tracking == null || !tracking.HasPreviousTraces) return;

            var sourceParameterIndex = GetIndexOfTrackedParameter(tracking, sources);   //key point, we use the tracked status to determine the payload location
            if (sourceParameterIndex == -1) return;

            var updatePlan = CreateTraceUpdatePlan(methodSig, ref context, tracking, sources, returnValue, sourceParameterIndex);
            // The map is updated and the control reported only when a plan exists and has an
            // update; a null plan, returned when no tags were produced, skips both.
            if (updatePlan != null && updatePlan.HasUpdate)
            {
                _traceMapUpdater.UpdateTraceMap(updatePlan);
                ReportPotentialControl(methodSig, PotentialSecurityControlType.SANITIZED, sourceParameterIndex);
            }
        }

        private TraceUpdatePlan CreateTraceUpdatePlan(string methodSig, ref DataflowContext context, TrackingContext tracking, DataPointer[] sources, string target, int sourceParameterIndex)
        {
            // Tagging comes before the event is built, because a call that yields no tag ranges
            // produces no event and no plan.
            var tagRanges = ControlTagCommand.Execute(ref context, tracking, sources, _target, "POTENTIAL_SANITIZED");
            if (tagRanges == null || !tagRanges.HasTags()) return null;

            // The event source names the tracked parameter, so index 1 gives "P1"; the event
            // target "R" stands for the return value.
            var eventSource = GetEventSource(sourceParameterIndex);
            var sanitizeEvent = AssessEventFactory.CreateCustomEvent(
                _snapshotCreator.CaptureMethodCall(ref context),
                tracking.PreviousTraces,
                methodSig,
                SensorEventType.CONTROL,
                "TAG",
                eventSource,
                "R",
                _assessContext);
            sanitizeEvent.TagRanges = tagRanges;

            var newTrace = new AssessTrace(tracking.PreviousTraces, sanitizeEvent);
            return new TraceUpdatePlan(target, newTrace);
        }
    }
}
