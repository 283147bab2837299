/*
 * Constructs an ASP.NET validator dataflow action from a control rule, the validator reflector and
 * the trace, tag and logging services, storing each one for later use. The only logic in the
 * constructor is a check of the rule's method signature.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Utilities;
using NLog;
using System;

namespace LanlaTra.Product.Assess.Dataflow.Control.AspNet
{
    /// <summary>
    /// Propagator for ASP.NET controls validating data with a particular Rule
    /// </summary>
    public class ControlAspValidator : IDataflowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ControlAspValidator));

        private readonly ControlRule _rule;
        /// <summary>
        /// This is true only for the CompareValidator.EvaluateIsValid signature checked in the
        /// constructor. For every other rule it keeps its default value of false.
        /// </summary>
        private readonly bool _doesNotValidateStringType;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly ITraceLookup _traceLookup;
        private readonly ITagCommand _tagCommand;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly IAspNetValidatorReflector _reflector;

        public ControlAspValidator(
            ControlRule rule,
            IAspNetValidatorReflector reflector,
            ITraceLookup traceLookup,
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            ILoggingExtensions loggingExtensions)
        {
            _rule = rule;
            _reflector = reflector;
            _traceBuilder = traceBuilder;
            _tagCommand = tagCommand;
            _traceLookup = traceLookup;
            // The comparison is an exact, case-sensitive string match on the full signature, so
            // any difference in spacing or namespace leaves the flag false.
            if (rule.MethodSignature == "System.Boolean System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()") 
            { 
                _doesNotValidateStringType = true; 
            } 
            _loggingExtensions = loggingExtensions;
        }
    }
}
