/*
 * Handles a call that may validate tainted input when no policy rule describes it. It runs the
 * same signature, argument, source and tracking checks as the sanitizer path. It then tags the
 * tracked source parameter itself POTENTIAL_VALIDATED and builds one CONTROL event for it. No new
 * trace is made: that single event object is appended to every previous trace, and the call is
 * then reported as a VALIDATED potential control.
 */
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using NLog;
using System;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Control
{
    public class PotentialValidatorAction : BasePotentialControl
    {
        private readonly IAssessContext _assessContext;
        private readonly ITraceLookup _traceLookup;
        private readonly ISnapshotCreator _snapshotCreator;

        public PotentialValidatorAction(IAssessContext assessContext, IRequestContext requestContext, NormalTraceLookup traceLookup, ISnapshotCreator snapshotCreator): base(requestContext)
        {
            _assessContext = assessContext;
            _traceLookup = traceLookup;
            _snapshotCreator = snapshotCreator;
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

            // The return value is never inspected, so calls whose result is null or not a string
            // are still handled.
            var sources = GetSourcesForMethod(ref context);
            if (sources == null || sources.Length == 0) return;

            var tracking = _traceLookup.GetPreviousTraces(ref context, sources);
            if (tracking == null || !tracking.HasPreviousTraces) return;

            var sourceParameterIndex = GetIndexOfTrackedParameter(tracking, sources);   //key point, we use the tracked status to determine the payload location
            if (sourceParameterIndex == -1) return;

            var controlEvent = CreateControlEvent(methodSig, ref context, tracking, sources, sourceParameterIndex);
            if (controlEvent != null)
            {
                // The same event instance is added to all previous traces rather than copied per
                // trace.
                for (var index = 0; index < tracking.PreviousTraces.Count; index++)
                {
                    tracking.PreviousTraces[index].Events.Add(controlEvent);
                }

                // Reporting happens only after an event was added, so a call that yields no tag
                // ranges is not reported.
                ReportPotentialControl(methodSig, PotentialSecurityControlType.VALIDATED, sourceParameterIndex);
            }
        }

        private AssessEvent CreateControlEvent(string methodSig, ref DataflowContext context, TrackingContext tracking, DataPointer[] sources, int sourceParameterIndex)
        {
            // Maps the tracked parameter index back to its pointer; tagging then targets that
            // parameter rather than the return value.
            var source = GetTrackedSource(sources, sourceParameterIndex);
            if (source == null) return null;

            var tagRanges = ControlTagCommand.Execute(ref context, tracking, sources, source, "POTENTIAL_VALIDATED");
            if (tagRanges == null || !tagRanges.HasTags()) return null;

            var eventSource = GetEventSource(sourceParameterIndex);
            // The event target is the source pointer's string form, where the sanitizer path uses
            // "R" for the return value.
            var controlEvent = AssessEventFactory.CreateCustomEvent(
                _snapshotCreator.CaptureMethodCall(ref context),
                tracking.PreviousTraces, methodSig,
                SensorEventType.CONTROL,
                "TAG",
                eventSource,
                source.ToString(),
                _assessContext);
            controlEvent.TagRanges = tagRanges;
            return controlEvent;
        }

        /// <summary>
        /// Linear search for the pointer whose ParameterIndex equals the tracked index; since that
        /// index was read from this same array by GetIndexOfTrackedParameter, a match is found
        /// whenever the index came from there.
        /// </summary>
        private DataPointer GetTrackedSource(DataPointer[] sources, int sourceParameterIndex)
        {
            for (var index = 0; index < sources.Length; index++)
            {
                if (sources[index].ParameterIndex == sourceParameterIndex)
                {
                    return sources[index];
                }
            }

            return null;
        }
    }
}
