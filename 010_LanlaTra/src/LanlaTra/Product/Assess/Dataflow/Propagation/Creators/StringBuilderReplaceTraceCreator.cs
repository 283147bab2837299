/*
 * Handles a replace call on a tracked StringBuilder. The injected tag command computes the tags
 * the result should carry. If no tags remain and the builder was tracked, the builder is removed
 * from the thread's trace map so it stops being treated as tainted. Otherwise a method snapshot
 * and a propagator event are built, and a plan assigns the new trace to the target.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.TagCommands;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public class StringBuilderReplaceTraceCreator : BaseTraceCreator
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(StringBuilderReplaceTraceCreator));
        private readonly ITagCommand _tagCommand;
        private readonly IEventIdProvider _eventIdProvider;

        public StringBuilderReplaceTraceCreator(
            DataflowRule rule,
            ITagCommand tagCommand,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IConfiguration config,
            ISnapshotCreator snapshotCreator) : base(
                rule, threadDataContainer, config, snapshotCreator)
        {
            _tagCommand = tagCommand;
            _eventIdProvider = eventIdProvider;
        }

        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            // The tag command works out the new ranges from the call context and the tracking
            // state.
            TagRanges tagRanges = _tagCommand.Execute(ref context, tracking);
            if (tagRanges == null || !tagRanges.HasTags())
            {
                // Removal happens only for a tracked builder with a non-null instance and an
                // existing trace map; otherwise nothing changes and null is returned.
                if (tracking.IsThisTracked())
                {
                    if (context.ThisObject != null)
                    {
                        var traceMap = ThreadDataContainer.ThreadData.AssessContext?.TraceMap;
                        if (traceMap != null)
                        {
                            Logger.Trace(() => "StringBuilderReplace replace removed taint - removing object from trace");
                            traceMap.Remove(context.ThisObject);
                        }
                    }
                }
                return null;
            }

            var method = SnapshotCreator.CaptureMethodCall(
                ref context,
                Rule.SigInfo,
                ShouldCaptureStackTraces);
            // The tracking context is handed to the snapshot so its recorded objects reflect what
            // is currently tracked.
            method.UpdateTracked(tracking);
            var propagationEvent = AssessEventFactory.CreateForPropagator(Rule, method, tagRanges, tracking.PreviousTraces, _eventIdProvider);

            var trace = new AssessTrace(tracking.PreviousTraces, propagationEvent);
            // The plan binds the new trace, which extends the previous traces, to the call's
            // target object.
            return new TraceUpdatePlan(target, trace);
        }
    }
}
