/*
 * Holds the rule, tag command and trace builder that subclasses hand to the builder inside their
 * own Create. All three are set once by the constructor and exposed read-only, and how the trace
 * and plan are produced is left entirely to each subclass.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// The trace creator base for common creators that build a trace for the provided target.
    /// </summary>
    public abstract class SingleTargetTraceCreator : ITraceCreator
    {
        public DataFlowRule Rule { get; }
        public ITagCommand TagCommand { get; }
        public IPropagationTraceBuilder TraceBuilder { get; }

        protected SingleTargetTraceCreator(DataFlowRule rule, ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder)
        {
            Rule = rule;
            TagCommand = tagCommand;
            TraceBuilder = traceBuilder;
        }

        public abstract TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target);
    }
}
