/*
 * Sets up an ASP.NET validator data-flow action. It stores the control rule together with the
 * reflector, trace lookup, tag command, trace builder and logging helpers it receives. The
 * constructor also classifies the rule: only an exact match of the rule's method signature against
 * CompareValidator.EvaluateIsValid marks it as a compare validator.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Utilities;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Control.AspNet
{
    /// <summary>
    /// ControlRule action for capturing ASP.Net validator dataflow.
    /// </summary>
    public class ControlAspValidator : IDataFlowAction
    {

        private readonly ControlRule rule;

        /// <summary>
        /// True only for the CompareValidator rule. It is fixed at construction because it depends
        /// solely on the rule's signature.
        /// </summary>
        private readonly bool isCompareValidator;

        private readonly ILoggingExtensions loggingExtensions;
        private readonly ITraceLookup traceLookup;
        private readonly ITagCommand tagCommand;
        private readonly IPropagationTraceBuilder traceBuilder;
        private readonly IAspNetValidatorReflector reflector;

        /// <summary>
        /// Setup tracking for ASP.Net validators.
        /// </summary>
        /// <param name="rule">Control rule for this action</param>
        public ControlAspValidator(ControlRule rule,
                                   IAspNetValidatorReflector reflector,
                                   ITraceLookup traceLookup,
                                   ITagCommand tagCommand,
                                   IPropagationTraceBuilder traceBuilder,
                                   ILoggingExtensions loggingExtensions)
        {
            this.rule = rule;
            this.reflector = reflector;
            this.loggingExtensions = loggingExtensions;
            this.traceLookup = traceLookup;
            this.tagCommand = tagCommand;
            this.traceBuilder = traceBuilder;
            // This is plain ordinal string equality. Any other validator's EvaluateIsValid, or the
            // same signature written with different spacing, leaves the flag false.
            if (rule.MethodSignature == "System.Boolean System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()")
            {
                isCompareValidator = true;
            }
        }
    }
}
