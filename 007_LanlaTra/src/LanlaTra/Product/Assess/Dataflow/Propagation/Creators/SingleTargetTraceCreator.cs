using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Base for creators that produce a trace for exactly one target. It holds the rule, tag
    /// command and builder that subclasses pass to TraceBuilder.Create.
    /// </summary>
    public abstract class SingleTargetTraceCreator : ITraceCreator
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">The DataFlow rule to pass to the trace builder</param>
        /// <param name="tagCommand">The Tag Command to pass to the trace builder</param>
        /// <param name="traceBuilder">The trace builder instance</param>
        protected SingleTargetTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
        {
            Rule = rule;
            TagCommand = tagCommand;
            TraceBuilder = traceBuilder;
        }

        /// <summary>
        /// Creates a new trace to prepare for the adding a propagation event.
        /// </summary>
        /// <param name="context">The DataFlow context</param>
        /// <param name="tracking">The trace tracking info to pass to the trace builder</param>
        /// <param name="target">The target to pass to the trace builder</param>
        /// <returns>A trace update plan with the new trace</returns>
        public abstract TraceUpdatePlan Create(
            ref DataFlowContext context, TrackingContext tracking, object target);

        /// <summary>
        /// These are set once in the constructor and never change afterwards, so one instance can
        /// be reused across calls.
        /// </summary>
        public LanlaTra.Instrumentation.Policy.DataFlowRule Rule { get; }
        public ITagCommand TagCommand { get; }
        public IPropagationTraceBuilder TraceBuilder { get; }
    }
}
