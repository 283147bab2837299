/*
 * Handles calls to methods flagged as potential security controls: it tags the tainted data they
 * touch and records the call on that data's traces. Both actions pass through the same gate, which
 * needs a non-empty method signature, a parameter array, sources from BasePotentialControl,
 * previous traces for those sources and a tracked parameter index other than -1. Any failed step
 * returns without recording or reporting. PotentialSanitizerAction works on a non-empty string
 * return value, builds a new trace for it and hands the plan to the trace map updater.
 * PotentialValidatorAction tags the tracked parameter itself and appends one event to each
 * existing trace in place. A potential control is reported only after its event has been applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Control
{
    public class PotentialSanitizerAction : BasePotentialControl
    {
        /// <summary>
        /// A single static return-value pointer, reused by every call as the tag target, since the
        /// sanitizer only ever tags what the method returns.
        /// </summary>
        private static readonly DataPointer Target = new DataPointer("target", DataPointerType.Return);

        private readonly IAssessContext assessContext;

        private readonly ITraceLookup traceLookup;

        private readonly ISnapshotCreator snapshotCreator;

        private readonly IPropagatorTraceMapUpdater traceMapUpdater;

        /// <summary>
        /// Takes the concrete NormalTraceLookup and SanitizerTraceMapUpdater types, so a container
        /// has to supply exactly those implementations. They are then held through their
        /// interfaces.
        /// </summary>
        public PotentialSanitizerAction(
            IAssessContext assessContext,
            IRequestContext requestContext,
            NormalTraceLookup traceLookup,
            ISnapshotCreator snapshotCreator,
            SanitizerTraceMapUpdater traceMapUpdater
        ) : base(requestContext)
        {
            this.assessContext = assessContext;
            this.traceLookup = traceLookup;
            this.snapshotCreator = snapshotCreator;
            this.traceMapUpdater = traceMapUpdater;
        }

        public override void Execute(string methodSig, ref DataFlowContext context)
        {
            // Each early exit below skips both the trace map update and the report.
            if (string.IsNullOrEmpty(methodSig))
            {
                Logging.LogVerbose(() => "Potential security control received null method sig from profiler. Stack:" + Environment.StackTrace);
                return;
            }

            if (context.ParamArray is null)
            {
                Logging.LogVerbose(() => "Potential security control does not have parameters. Stack:" + Environment.StackTrace);
                return;
            }

            // Only attempt to update if the return is a string.
            if (context.ReturnObject is string returnString && !string.IsNullOrEmpty(returnString))
            {
                var sources = GetSourcesForMethod(ref context);
                if (sources is null || sources.Length == 0)
                {
                    return;
                }

                var trackingContext = traceLookup.GetPreviousTraces(ref context, sources);
                if (trackingContext is null || !trackingContext.HasPreviousTraces)
                {
                    return;
                }

                // A value of -1 ends processing. Any other value names the parameter that is
                // reported and used to derive the event source.
                int indexOfTrackedParameter = GetIndexOfTrackedParameter(trackingContext, sources);
                if (indexOfTrackedParameter == -1)
                {
                    return;
                }

                var updatePlan = CreateUpdatePlan(methodSig, ref context, trackingContext, sources, returnString, indexOfTrackedParameter);
                // A null plan, or one without an update, means no tags were produced, so neither
                // the trace map nor the report changes.
                if (updatePlan != null && updatePlan.HasUpdate)
                {
                    traceMapUpdater.UpdateTraceMap(updatePlan);
                    ReportPotentialControl(methodSig, PotentialSecurityControlType.SANITIZER, indexOfTrackedParameter);
                }
            }
        }

        private TraceUpdatePlan CreateUpdatePlan(
            string methodSig,
            ref DataFlowContext context,
            TrackingContext trackingContext,
            DataPointer[] sources,
            string returnString,
            int indexOfTrackedParameter
        )
        {
            // Tags the return value with POTENTIAL_SANITIZED ranges, drawn from the tracked
            // sources and their previous traces.
            var ranges = Assess.DataFlow.TagCommands.ControlTagCommand.Execute(ref context, trackingContext, sources, Target, "POTENTIAL_SANITIZED");
            if (ranges is null || !ranges.HasTags())
            {
                return null; // no tags like {1,1} were found so there is nothing to do
            }

            var source = GetEventSource(indexOfTrackedParameter);
            // The event's target is the fixed "R" for the return value, and its source comes from
            // GetEventSource for the tracked index.
            var newEvent = AssessEventFactory.CreateCustomEvent(
                snapshotCreator.CaptureMethodCall(ref context),
                trackingContext.PreviousTraces,
                methodSig,
                SensorEventType.TAG,
                "TAG",
                source,
                "R",
                assessContext
            );
            newEvent.TagRanges = ranges;

            // The plan pairs the returned string with a trace built from the previous traces plus
            // this tag event, so the result carries the history of its inputs.
            AssessTrace updatedTrace = new AssessTrace(trackingContext.PreviousTraces, newEvent);
            return new TraceUpdatePlan(returnString, updatedTrace);
        }
    }

    public class PotentialValidatorAction : BasePotentialControl
    {
        private readonly IAssessContext assessContext;

        private readonly ITraceLookup traceLookup;

        private readonly ISnapshotCreator snapshotCreator;

        public PotentialValidatorAction(
            IAssessContext assessContext,
            IRequestContext requestContext,
            NormalTraceLookup traceLookup,
            ISnapshotCreator snapshotCreator
        ) : base(requestContext)
        {
            this.assessContext = assessContext;
            this.traceLookup = traceLookup;
            this.snapshotCreator = snapshotCreator;
        }

        public override void Execute(string methodSig, ref DataFlowContext context)
        {
            if (string.IsNullOrEmpty(methodSig))
            {
                Logging.LogVerbose(() => "Potential security control received null method sig from profiler. Stack:" + Environment.StackTrace);
                return;
            }

            if (context.ParamArray is null)
            {
                Logging.LogVerbose(() => "Potential security control does not have parameters. Stack:" + Environment.StackTrace);
                return;
            }

            // The return value is not inspected here, because the tag goes onto the tracked
            // parameter rather than onto what the method returns.
            var sources = GetSourcesForMethod(ref context);
            if (sources is null || sources.Length == 0)
            {
                return;
            }

            var trackingContext = traceLookup.GetPreviousTraces(ref context, sources);
            if (trackingContext is null || !trackingContext.HasPreviousTraces)
            {
                return;
            }

            int indexOfTrackedParameter = GetIndexOfTrackedParameter(trackingContext, sources);
            if (indexOfTrackedParameter == -1)
            {
                return;
            }

            AssessEvent potentialControlEvent = CreatePotentialControlEvent(methodSig, ref context, trackingContext, sources, indexOfTrackedParameter);
            if (potentialControlEvent != null)
            {
                // The same event instance is appended to every previous trace, so each one records
                // the validation without a new trace being built.
                for (int i = 0; i < trackingContext.PreviousTraces.Count; i++)
                {
                    trackingContext.PreviousTraces[i].Events.Add(potentialControlEvent);
                }
                ReportPotentialControl(methodSig, PotentialSecurityControlType.VALIDATOR, indexOfTrackedParameter);
            }
        }

        private AssessEvent CreatePotentialControlEvent(
            string methodSig,
            ref DataFlowContext context,
            TrackingContext trackingContext,
            DataPointer[] sources,
            int indexOfTrackedParameter
        )
        {
            // Finds the data pointer for the tracked parameter, so the tag lands on that argument
            // rather than on every source.
            var correctSource = GetCorrectSource(sources, indexOfTrackedParameter);
            if (correctSource is null)
            {
                return null;
            }
            // Tags the tracked parameter with POTENTIAL_VALIDATED ranges.
            var ranges = Assess.DataFlow.TagCommands.ControlTagCommand.Execute(ref context, trackingContext, sources, correctSource, "POTENTIAL_VALIDATED");
            if (ranges is null || !ranges.HasTags())
            {
                return null; // no tags like {1,1} were found so there is nothing to do
            }

            var source = GetEventSource(indexOfTrackedParameter);
            // The event's target is the tracked source's own text form, unlike the sanitizer's
            // fixed "R".
            var newEvent = AssessEventFactory.CreateCustomEvent(
                snapshotCreator.CaptureMethodCall(ref context),
                trackingContext.PreviousTraces,
                methodSig,
                SensorEventType.TAG,
                "TAG",
                source,
                correctSource.ToString(),
                assessContext
            );
            newEvent.TagRanges = ranges;

            return newEvent;
        }

        /// <summary>
        /// Linear scan that returns the first source whose ParameterIndex equals the tracked index.
        /// With sources on parameters 0 and 2, index 2 returns the second entry, while index 1
        /// returns null, which stops event creation.
        /// </summary>
        private DataPointer GetCorrectSource(DataPointer[] sources, int indexOfTrackedParameter)
        {
            for (int i = 0; i < sources.Length; ++i)
            {
                if (sources[i].ParameterIndex == indexOfTrackedParameter)
                {
                    return sources[i];
                }
            }
            return null;
        }
    }
}
