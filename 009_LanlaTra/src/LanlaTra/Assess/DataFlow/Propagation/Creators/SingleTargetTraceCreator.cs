using DalteNo.Policy;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Stacktrace;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// Trace creator that only operates on a single object.
    /// </summary>
    public abstract class SingleTargetTraceCreator : ITraceCreator
    {
        /// <summary>
        /// Set once in the constructor; subclasses reach them only through the read-only
        /// properties.
        /// </summary>
        private readonly DataFlowRule ruleInfo;
        private readonly ITagCommand tagCommand;
        private readonly IPropagationTraceBuilder propBuilder;

        /// <summary>
        /// Returns the Rule
        /// </summary>
        public DalteNo.Policy.DataFlowRule Rule
        {
            get
            {
                return this.ruleInfo;
            }
        }

        /// <summary>
        /// Returns the TagCommand instance
        /// </summary>
        public ITagCommand TagCommand
        {
            get
            {
                return this.tagCommand;
            }
        }

        /// <summary>
        /// Returns the builder for propagation traces
        /// </summary>
        public IPropagationTraceBuilder TraceBuilder
        {
            get
            {
                return this.propBuilder;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rule">the rule that generated this instance</param>
        /// <param name="tagCommand">the tag command to execute during propagation</param>
        /// <param name="traceBuilder">the component that will manage the propagation trace</param>
        protected SingleTargetTraceCreator(DataFlowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder)
        {
            // Arguments are stored without checks; a null builder or command fails only when a
            // subclass's Create uses it.
            this.ruleInfo = rule;
            this.tagCommand = tagCommand;
            this.propBuilder = traceBuilder;
        }

        /// <summary>
        /// Will create a trace instance from the context object
        /// </summary>
        /// <param name="context">the context data for this call</param>
        /// <param name="tracking">Any tracking caches that were present before the operation</param>
        /// <param name="target">the target of this propagation</param>
        /// <returns>the update plan to execute if non-null</returns>
        public abstract TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target);
    }
}
