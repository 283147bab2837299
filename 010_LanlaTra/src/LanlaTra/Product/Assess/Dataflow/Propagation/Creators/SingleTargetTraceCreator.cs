/*
 * Shared base for trace creators that hold a rule, a tag command and a trace builder fixed at
 * construction; derived Create methods use them to build the trace and pair it with a single
 * target.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    /// <summary>
    /// Base class for trace creators, the most specialized.
    /// </summary>
    public abstract class SingleTargetTraceCreator : ITraceCreator
    {
        /// <inheritdoc />
        public DataflowRule Rule { get; }

        /// <inheritdoc />
        public ITagCommand TagCommand { get; }

        /// <inheritdoc />
        public IPropagationTraceBuilder TraceBuilder { get;  }

        /// <summary>
        /// Constructor.
        /// </summary>
        protected SingleTargetTraceCreator(DataflowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
        {
            // The properties are get-only, so these three values cannot change after construction.
            Rule = rule;
            TagCommand = tagCommand;
            TraceBuilder = traceBuilder;
        }

        /// <inheritdoc />       
        public abstract TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target);
    }
}
