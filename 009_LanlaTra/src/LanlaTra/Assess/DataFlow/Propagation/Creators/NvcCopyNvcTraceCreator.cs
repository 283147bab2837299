using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Stacktrace;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Trace Creator Type used for 'NameValueCollection'
    /// duplication and copy.
    ///
    /// Creates the most basic set of traces:
    ///       LookupSourceOrDest  ->   LookupSourceOrDest  ->   TagEvent
    ///
    /// Because the event is always added to the end of the list, this
    /// trace will also set the source type to the source of the event
    /// before it.
    /// </summary>
    public class NvcCopyNvcTraceCreator : SingleTargetTraceCreator
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">the triggering rule</param>
        /// <param name="tagCommand">the tag command to execute</param>
        /// <param name="traceBuilder">the basic event/trace instance builder</param>
        public NvcCopyNvcTraceCreator(PropagatorRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder) : base(rule, tagCommand, traceBuilder)
        {
        }


        /// <summary>
        /// Creates the standard traces that anchor every propagation.
        /// </summary>
        /// <seealso cref="LanlaTra.Assess.DataFlow.Propagation.Creators.SingleTargetTraceCreator.Create" />
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = this.TraceBuilder.Create(this.Rule, ref context, tracking, this.TagCommand);
            if (trace is null)
            {
                return null;
            }

            // Needs at least the new tag event and the one before it; a shorter trace gives no
            // plan.
            if (trace.Events.Count < 2)
            {
                return null;
            }

            // The previous event will have been the source of the new paths.
            var previousEvent = trace.Events[trace.Events.Count - 2];
            // Copies the origin type from the second-to-last event because the new event is always
            // appended last, so the copy keeps the source type of the collection it came from.
            trace.TopEvent.InputOriginSourceType = previousEvent.InputOriginSourceType;

            return new TraceUpdatePlan(target, trace);
        }
    }
}
