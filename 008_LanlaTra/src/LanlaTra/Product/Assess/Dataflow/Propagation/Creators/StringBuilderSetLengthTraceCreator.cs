namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Model.EventCapture;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
    using LanlaTra.Product.Assess.Dataflow.TagCommands;
    using LanlaTra.Product.Assess.Dataflow.Tracking;

    /// <summary>
    /// Captures traces for operations that change one string into another and propagates trace
    /// info - this is intended specifically for string builder "setLength".
    /// </summary>
    public class StringBuilderSetLengthTraceCreator : BaseTraceCreator
    {
        private readonly ITagCommand _tagCommand;
        private readonly IEventIdProvider _eventIdProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringBuilderSetLengthTraceCreator" /> class.
        /// </summary>
        /// <param name="rule">The rule that requires this operation be tracked</param>
        /// <param name="tagCommand">Tag command to execute when propagating</param>
        /// <param name="threadDataContainer">Container for thread-local data</param>
        /// <param name="eventIdProvider">provider of unique event identifiers</param>
        /// <param name="config">agent configuration</param>
        /// <param name="snapshotCreator">creates object snapshots</param>
        public StringBuilderSetLengthTraceCreator(
            DataflowRule rule,
            ITagCommand tagCommand,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            DalteNo.Configurations.IConfiguration config,
            ISnapshotCreator snapshotCreator) : base(rule, threadDataContainer, config, snapshotCreator)
        {
            this._tagCommand = tagCommand;
            this._eventIdProvider = eventIdProvider;
        }

        /// <summary>
        /// Creates a plan for how to propagate traces. In this scenario set length will always
        /// clear existing ranges which may not be the expected scenario.
        /// </summary>
        /// <param name="context">The dataflow context</param>
        /// <param name="tracking">The tracking context</param>
        /// <param name="target">the instance that performed the operation</param>
        /// <returns>the plan for updating the trace</returns>
        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            var tags = this._tagCommand.Execute(ref context, tracking);
            // Unlike replace, an empty but non-null tag set still records an event here. Only a
            // null one clears the object.
            if (tags != null)
            {
                var method = this.SnapshotCreator.CaptureMethodCall(ref context, this.Rule.SigInfo, this.ShouldCaptureStackTraces);
                method.UpdateTracked(tracking);
                var evt = new AssessEvent(method, this._eventIdProvider.GetNewEventId(), tracking.PreviousTraces, this.Rule)
                {
                    TagRanges = tags,
                };
                evt.AddOperationProperty(this.Rule.Operation);

                // The event is added to the existing trace of this object in place, not put in a
                // new plan. If this has no trace, the event is built and then dropped.
                AssessTrace trace = tracking.GetTraceForThis();
                trace?.AddEvent(evt);
            }
            else if (context.ThisObject != null)
            {
                var snapshot = this.ThreadDataContainer.ThreadData.AssessContext?.TraceMap;
                snapshot?.Remove(context.ThisObject);
            }

            // Always null: every change is made in place or by removal.
            return null;
        }
    }
}
