/*
 * Abstract base for creators that build a plan for a single target. It holds the rule, the tag
 * command that decides tags and the builder that makes the trace; derived classes call
 * TraceBuilder.Create with these and wrap the result.
 */
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Provider.Microsoft.FrameworkSpecific;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    public abstract class SingleTargetTraceCreator : ITraceCreator
    {
        protected SingleTargetTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
        {
            Rule = rule;
            TagCommand = tagCommand;
            TraceBuilder = traceBuilder;
        }

        public DataFlowRule Rule { get; }
        public ITagCommand TagCommand { get; }
        public IPropagationTraceBuilder TraceBuilder { get; }

        /// <summary>
        /// Implementations return null when no trace should be recorded for the target.
        /// </summary>
        public abstract TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target);
    }
}
