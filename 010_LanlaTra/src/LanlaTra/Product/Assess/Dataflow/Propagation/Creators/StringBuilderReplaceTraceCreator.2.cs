/*
 * Propagates taint through a StringBuilder Replace call. The tag command computes the builder's
 * tags after the replacement. If no tags remain, a tracked builder is removed from the thread's
 * trace map and no plan is returned. Otherwise the call is captured as a propagation event, and
 * the returned plan assigns the target a new trace built on the previous traces.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class StringBuilderReplaceTraceCreator : BaseTraceCreator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(StringBuilderReplaceTraceCreator));

        private readonly ITagCommand _tagCommand;
        private readonly IEventIdProvider _eventIdProvider;

        public StringBuilderReplaceTraceCreator(DataFlowRule rule, ITagCommand tagCommand,
            IThreadDataContainer threadDataContainer, IEventIdProvider eventIdProvider,
            IConfiguration config, ISnapshotCreator snapshotCreator)
            : base(rule, threadDataContainer, config, snapshotCreator)
        {
            _tagCommand = tagCommand;
            _eventIdProvider = eventIdProvider;
        }

        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // Handle the cases where the object needs to lose its tags

            var tags = _tagCommand.Execute(ref context, tracking);
            // A null result and an empty tag set are treated the same way: the replacement removed
            // all taint.
            if (tags == null || !tags.HasTags())
            {
                // An untracked builder has nothing in the map to remove.
                if (!tracking.IsThisTracked())
                {
                    return null;
                } 
                
                if (context.ThisObject != null)
                {
                    // If there is no assess context or trace map on this thread, nothing is
                    // removed.
                    ITraceMap assessTraceMap = ThreadDataContainer.ThreadData.AssessContext?.TraceMap;
                    if (assessTraceMap != null)
                    {
                        Logger.Trace(() => "StringBuilderReplace replace removed taint - removing object from trace");
                        assessTraceMap.Remove(context.ThisObject);
                    }
                }

                return null;
            }

            // Handle the normal case where the string builder gets new tag ranges
            MethodSnapshot updatedThis = SnapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, ShouldCaptureStackTraces, false);
            updatedThis.UpdateTracked(tracking);
            var newEvent = AssessEventFactory.CreateForPropagator(Rule, updatedThis, tags, tracking.PreviousTraces,
                _eventIdProvider);

            var newTrace = new AssessTrace(tracking.PreviousTraces, newEvent);
            // The plan is keyed by the target, not by ThisObject.
            return new TraceUpdatePlan(target, newTrace);
        }
    }
}
