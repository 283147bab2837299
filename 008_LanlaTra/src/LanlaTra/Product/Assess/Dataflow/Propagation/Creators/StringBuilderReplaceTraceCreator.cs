namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    using System.Collections.Generic;
    using DalteNo.Logs;
    using DalteNo.Policy.Dataflow;
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Model;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
    using LanlaTra.Product.Assess.Dataflow.TagCommands;
    using LanlaTra.Product.Assess.Dataflow.Tracking;
    using NLog;

    /// <summary>
    /// Captures traces for operations that change one string into another and propagates trace
    /// info - this is intended specifically for string builder "replace" because it passes its
    /// trace to string creators
    /// </summary>
    public class StringBuilderReplaceTraceCreator : BaseTraceCreator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("StringBuilderReplaceTraceCreator");
        private readonly ITagCommand _tagCommand;
        private readonly IEventIdProvider _eventIdProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringBuilderReplaceTraceCreator" /> class.
        /// </summary>
        /// <param name="rule">The rule that requires this operation be tracked</param>
        /// <param name="tagCommand">Tag command to execute when propagating</param>
        /// <param name="threadDataContainer">Container for thread-local data</param>
        /// <param name="eventIdProvider">provider of unique event identifiers</param>
        /// <param name="config">agent configuration</param>
        /// <param name="snapshotCreator">creates object snapshots</param>
        public StringBuilderReplaceTraceCreator(
            DataflowRule rule,
            ITagCommand tagCommand,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            DalteNo.Configurations.IConfiguration config,
            ISnapshotCreator snapshotCreator)
            : base(rule, threadDataContainer, config, snapshotCreator)
        {
            this._tagCommand = tagCommand;
            this._eventIdProvider = eventIdProvider;
        }

        /// <summary>
        /// Creates a plan for how to propagate traces if a string builder operation sees a target
        /// that is tracked. In most cases, we just need to find the target in the trace map
        /// (as a string or as other objects we add to the trace map such as a string builder)
        /// and then add an event that indicates the propagation on the string builder operation
        /// This is intentionally sparse as we don't need any other information at this point.
        /// Any sources or sinks we need we will find later to reduce the amount of work we have
        /// to do when we create traces.
        /// </summary>
        /// <param name="context">The dataflow context</param>
        /// <param name="tracking">The tracking context</param>
        /// <param name="target">the instance that performed the operation</param>
        /// <returns>the plan for updating the trace</returns>
        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            // A null tag set and an empty one both skip propagation and fall to the removal
            // branch.
            var tags = this._tagCommand.Execute(ref context, tracking);
            if (tags?.HasTags() == true)
            {
                var method = this.SnapshotCreator.CaptureMethodCall(ref context, this.Rule.SigInfo, this.ShouldCaptureStackTraces);
                method.UpdateTracked(tracking);
                var evt = AssessEventFactory.CreateForPropagator(this.Rule, method, tags, tracking.PreviousTraces, this._eventIdProvider);
                var trace = new AssessTrace(tracking.PreviousTraces, evt);
                // The plan is keyed on target, so the builder after the replace carries the new
                // trace.
                return new TraceUpdatePlan(target, trace);
            }
            else if (tracking.IsThisTracked() && context.ThisObject != null)
            {
                // Without an assess context there is no map, and nothing is removed.
                var snapshot = this.ThreadDataContainer.ThreadData.AssessContext?.TraceMap;
                if (snapshot != null)
                {
                    Logger.Trace(() => "StringBuilderReplace replace removed taint - removing object from trace");
                    snapshot.Remove(context.ThisObject);
                }
            }

            // The plan is null both after a removal and when nothing was tracked.
            return null;
        }
    }
}
