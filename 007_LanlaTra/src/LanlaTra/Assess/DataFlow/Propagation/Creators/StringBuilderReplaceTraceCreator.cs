/*
 * Works out how a StringBuilder replace call changes taint. The call is skipped when the context
 * metadata is missing or already matches the builder's text. When the tag command leaves no tags,
 * a tracked builder is dropped from the trace map. Otherwise a new trace is built with one
 * propagation event that carries the resulting tag ranges, and the returned plan attaches it to
 * the target.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy;
using LanlaTra.Sensors.DataFlow;
using NLog;
using static DalteNo.Logs.NLogManager;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public class StringBuilderReplaceTraceCreator : BaseTraceCreator
    {
        private static readonly ILogger Logger = CreateLogger("StringBuilderReplaceTraceCreator");

        private readonly ITagCommand _tagCommand;

        public StringBuilderReplaceTraceCreator(DataFlowRule rule, ITagCommand tagCommand,
                                                IAssessContext assessContext, IConfiguration config,
                                                ISnapshotCreator snapshotCreator)
            : base(rule, assessContext, config, snapshotCreator)
        {
            _tagCommand = tagCommand;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // Metadata that is null or not a string gives nothing to compare, so no trace is
            // produced.
            string metadata = context.Metadata as string;
            if (metadata == null)
                return null;

            // An ordinal match between the metadata and the builder's current text returns before
            // the tag command runs, so any existing trace stays as it is.
            if (string.Equals(metadata, context.ThisObject.ToString(), StringComparison.Ordinal))
                return null;

            TagRanges tagRanges = _tagCommand.Execute(ref context, tracking);
            // Both a null result and an empty one count as the replacement having removed all
            // tagged text.
            if (tagRanges == null || !tagRanges.HasTags())
            {
                //Look for tagged target and remove it then.
                if (tracking.IsThisTracked())
                {
                    Logger.Trace(() => "StringBuilderReplace replace removed taint - removing object from trace");
                    AssessContext.TraceMap.Remove(context.ThisObject);
                }
                return null;
            }

            AssessTrace trace;
            AssessEvent assessEvent;
            // The snapshot is marked with the tracking state before the event is built, and the
            // new trace chains the previous traces from the tracking context.
            MethodSnapshot method = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, _shouldCaptureStackTraces);
            method.UpdateTracked(tracking);

            assessEvent = AssessEventFactory.CreateForPropagator(Rule, method, tagRanges, tracking.PreviousTraces, AssessContext);
            trace = new AssessTrace(tracking.PreviousTraces, assessEvent);

            return new TraceUpdatePlan(target, trace);
        }
    }
}
