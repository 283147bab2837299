using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// A trace creator that removes a target if the returned trace is not tainted
    /// </summary>
    public class RemoveUntaggedTargetTraceCreator : SingleTargetTraceCreator
    {
        /// <summary>
        /// Assess context
        /// </summary>
        private readonly IAssessContext AssessContext;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">Propagator rule</param>
        /// <param name="tagCommand">Command to execute to create the trace</param>
        /// <param name="traceBuilder">Trace builder</param>
        /// <param name="assessContext">Assess Context</param>
        public RemoveUntaggedTargetTraceCreator(
            PropagatorRule rule,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            IAssessContext assessContext) : base(rule, tagCommand, traceBuilder)
        {
            this.AssessContext = assessContext;
        }

        /// <summary>
        /// Create trace
        /// </summary>
        /// <param name="context">Data flow context</param>
        /// <param name="tracking">Tracking context</param>
        /// <param name="target">Target of the trace</param>
        /// <returns>Trace update plan</returns>
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // A null trace means the result carries no taint.
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);
            
            if (trace == null)
            {
                // The target is dropped from the trace map so that a stale trace does not stay
                // attached to a value that is no longer tainted.
                AssessContext.TraceMap.Remove(target);
                return null;
            }
            
            return new TraceUpdatePlan(target, trace);
        }
    }
}
